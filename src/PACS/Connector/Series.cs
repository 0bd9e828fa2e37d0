/*
 * Maps one row of the series table to a record. SQLSelect names thirteen columns, and the
 * DataImport constructor reads them by position 0 to 12. It trims strings and reads three DateTime
 * columns.
 */
namespace PACS.Connector;

public record Series
{
    /// <summary>
    /// The DataImport constructor's indices follow this column order, so any change here must be
    /// matched there.
    /// </summary>
    public const string SQLSelect = "SELECT [AppendDate], [PatID], [StudyUID], [SeriesUID], [SeriesNo], [SeriesDt], [SeriesTime], [ModalityType], [BodyPart], [SeriesDescr], [ReqProcID], [SchedProcStepID], [KeyDocuments] FROM [series]";

    public DateTime AppendDate { get; set; }
    public string? PatID { get; set; }
    public string? StudyUID { get; set; }
    public string? SeriesUID { get; set; }
    public string? SeriesNo { get; set; }
    public DateTime SeriesDt { get; set; }
    public DateTime SeriesTime { get; set; }
    public string? ModalityType { get; set; }
    public string? BodyPart { get; set; }
    public string? SeriesDescr { get; set; }
    public string? ReqProcID { get; set; }
    public string? SchedProcStepID { get; set; }
    public string? KeyDocuments { get; set; }

    public Series()
    {
    }

    /// <summary>
    /// A null string from GetString is kept as null rather than trimmed.
    /// </summary>
    public Series(ALBELOR.Data2.DataImport import)
    {
        AppendDate = import.GetDateTime(0);
        PatID = import.GetString(1)?.Trim();
        StudyUID = import.GetString(2)?.Trim();
        SeriesUID = import.GetString(3)?.Trim();
        SeriesNo = import.GetString(4)?.Trim();
        SeriesDt = import.GetDateTime(5);
        // SeriesTime is read as a full DateTime at position 6, separate from SeriesDt at position
        // 5; the code does not combine them.
        SeriesTime = import.GetDateTime(6);
        ModalityType = import.GetString(7)?.Trim();
        BodyPart = import.GetString(8)?.Trim();
        SeriesDescr = import.GetString(9)?.Trim();
        ReqProcID = import.GetString(10)?.Trim();
        SchedProcStepID = import.GetString(11)?.Trim();
        KeyDocuments = import.GetString(12)?.Trim();
    }
}
