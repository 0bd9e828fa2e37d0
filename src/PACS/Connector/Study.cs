/*
 * Maps one row of the studies table onto a plain .NET object. The SQLSelect constant and the
 * import constructor are a pair: the query fixes the column order, and the constructor reads each
 * column back by that position. A row is turned into a Study only by calling the constructor on an
 * import positioned on a row of that query. Text columns are trimmed as they are read; date and
 * numeric columns are taken as the import returns them.
 */
using System;

namespace PACS.Connector
{
    /// <summary>
    /// As a record, two Study instances are equal when all 38 properties hold equal values, not
    /// when they are the same object.
    /// </summary>
    public record Study
    {
        /// <summary>
        /// Columns are listed in exactly the order of the ordinals 0 to 37 used by the import
        /// constructor, so adding, removing or moving a column here means renumbering every later
        /// read there.
        /// </summary>
        public const string SQLSelect = "SELECT [AppendDate], [LastAccess], [LastUpdate], [SizeUncoded], [SizeCoded], [PatID], [StudyUID], [StudyDir], [StudyID], [StdDate], [StdTime], [AccessionNo], [ModsInStudy], [AEsInStudy], [RefPhysName], [RefPhysNameF], [RefPhysNameG], [RefPhysNameM], [RefPhysNameP], [RefPhysNameS], [ReqPhysName], [ReqPhysNameF], [ReqPhysNameG], [ReqPhysNameM], [ReqPhysNameP], [ReqPhysNameS], [StudyDescr], [AdmitDiag], [PatAge], [PatSize], [PatWeight], [PatHistory], [SLMStatus], [SLMTimeStamp], [SLMText], [SLMSource], [SLMLastStatus], [SLMTaskUID] FROM [studies]";

        public DateTime AppendDate { get; set; }
        public DateTime LastAccess { get; set; }
        public DateTime LastUpdate { get; set; }
        public int SizeUncoded { get; set; }
        public int SizeCoded { get; set; }
        public string? PatID { get; set; }
        public string? StudyUID { get; set; }
        public string? StudyDir { get; set; }
        public string? StudyID { get; set; }
        public DateTime StdDate { get; set; }
        public DateTime StdTime { get; set; }
        public string? AccessionNo { get; set; }
        public string? ModsInStudy { get; set; }
        public string? AEsInStudy { get; set; }
        public string? RefPhysName { get; set; }
        public string? RefPhysNameF { get; set; }
        public string? RefPhysNameG { get; set; }
        public string? RefPhysNameM { get; set; }
        public string? RefPhysNameP { get; set; }
        public string? RefPhysNameS { get; set; }
        public string? ReqPhysName { get; set; }
        public string? ReqPhysNameF { get; set; }
        public string? ReqPhysNameG { get; set; }
        public string? ReqPhysNameM { get; set; }
        public string? ReqPhysNameP { get; set; }
        public string? ReqPhysNameS { get; set; }
        public string? StudyDescr { get; set; }
        public string? AdmitDiag { get; set; }
        public string? PatAge { get; set; }
        public string? PatSize { get; set; }
        public string? PatWeight { get; set; }
        public string? PatHistory { get; set; }
        public string? SLMStatus { get; set; }
        public DateTime SLMTimeStamp { get; set; }
        public string? SLMText { get; set; }
        public string? SLMSource { get; set; }
        public string? SLMLastStatus { get; set; }
        public string? SLMTaskUID { get; set; }

        /// <summary>
        /// Leaves every property at its default: DateTime.MinValue for dates, 0 for sizes and null
        /// for text.
        /// </summary>
        public Study()
        {
        }

        /// <summary>
        /// Expects the import to be on a row produced by SQLSelect, since each column is fetched by
        /// position and not by name.
        /// </summary>
        public Study(ALBELOR.Data2.DataImport import)
        {
            AppendDate = import.GetDateTime(0);
            LastAccess = import.GetDateTime(1);
            LastUpdate = import.GetDateTime(2);
            SizeUncoded = import.GetInt32(3);
            SizeCoded = import.GetInt32(4);
            // The null-conditional Trim keeps a null column null, while padded text such as "  123
            // " becomes "123" and all-blank text becomes an empty string.
            PatID = import.GetString(5)?.Trim();
            StudyUID = import.GetString(6)?.Trim();
            StudyDir = import.GetString(7)?.Trim();
            StudyID = import.GetString(8)?.Trim();
            StdDate = import.GetDateTime(9);
            StdTime = import.GetDateTime(10);
            AccessionNo = import.GetString(11)?.Trim();
            ModsInStudy = import.GetString(12)?.Trim();
            AEsInStudy = import.GetString(13)?.Trim();
            RefPhysName = import.GetString(14)?.Trim();
            RefPhysNameF = import.GetString(15)?.Trim();
            RefPhysNameG = import.GetString(16)?.Trim();
            RefPhysNameM = import.GetString(17)?.Trim();
            RefPhysNameP = import.GetString(18)?.Trim();
            RefPhysNameS = import.GetString(19)?.Trim();
            ReqPhysName = import.GetString(20)?.Trim();
            ReqPhysNameF = import.GetString(21)?.Trim();
            ReqPhysNameG = import.GetString(22)?.Trim();
            ReqPhysNameM = import.GetString(23)?.Trim();
            ReqPhysNameP = import.GetString(24)?.Trim();
            ReqPhysNameS = import.GetString(25)?.Trim();
            StudyDescr = import.GetString(26)?.Trim();
            AdmitDiag = import.GetString(27)?.Trim();
            PatAge = import.GetString(28)?.Trim();
            PatSize = import.GetString(29)?.Trim();
            PatWeight = import.GetString(30)?.Trim();
            PatHistory = import.GetString(31)?.Trim();
            SLMStatus = import.GetString(32)?.Trim();
            // Ordinal 33 is the one date column among the SLM text columns, so it is read with
            // GetDateTime rather than GetString.
            SLMTimeStamp = import.GetDateTime(33);
            SLMText = import.GetString(34)?.Trim();
            SLMSource = import.GetString(35)?.Trim();
            SLMLastStatus = import.GetString(36)?.Trim();
            SLMTaskUID = import.GetString(37)?.Trim();
        }
    }
}
