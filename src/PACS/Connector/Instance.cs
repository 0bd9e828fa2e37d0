/*
 * Maps one row of the instances table to a record. SQLSelect names twenty-five columns, and the
 * DataImport constructor reads them back by position 0 to 24. It trims each string, reads the
 * append date as a DateTime, and reads the image geometry and bit-layout columns as integers.
 */
namespace PACS.Connector;

public record Instance
{
    /// <summary>
    /// The column order here is what the constructor's positional reads rely on; inserting or
    /// reordering a column shifts every later index.
    /// </summary>
    public const string SQLSelect = "SELECT [AppendDate], [PatID], [StudyUID], [SeriesUID], [SOPInstanceUID], [FileName], [DCMName], [TransferSyntaxUID], [ImplementationClassUID], [SOPClassUID], [ImgNo], [ImgType], [ImgComments], [PhotoInterpr], [Planes], [PlanarConfig], [Rows], [Cols], [BitsAllocated], [BitsStored], [HighBit], [PixelRep], [NumOfFrames], [LRows], [LCols] FROM [instances]";

    public DateTime AppendDate { get; set; }
    public string? PatID { get; set; }
    public string? StudyUID { get; set; }
    public string? SeriesUID { get; set; }
    public string? SOPInstanceUID { get; set; }
    public string? FileName { get; set; }
    public string? DCMName { get; set; }
    public string? TransferSyntaxUID { get; set; }
    public string? ImplementationClassUID { get; set; }
    public string? SOPClassUID { get; set; }
    public string? ImgNo { get; set; }
    public string? ImgType { get; set; }
    public string? ImgComments { get; set; }
    public string? PhotoInterpr { get; set; }
    public int Planes { get; set; }
    public int PlanarConfig { get; set; }
    public int Rows { get; set; }
    public int Cols { get; set; }
    public int BitsAllocated { get; set; }
    public int BitsStored { get; set; }
    public int HighBit { get; set; }
    public int PixelRep { get; set; }
    /// <summary>
    /// Unlike the neighbouring geometry fields, NumOfFrames is read with GetString and kept as
    /// text.
    /// </summary>
    public string? NumOfFrames { get; set; }
    public int LRows { get; set; }
    public int LCols { get; set; }

    /// <summary>
    /// Leaves strings null, integers zero and AppendDate at its default, for callers that set
    /// properties themselves.
    /// </summary>
    public Instance()
    {
    }

    /// <summary>
    /// Expects the reader to be on a row shaped by SQLSelect. Each string read uses ?. before Trim,
    /// so a null from GetString stays null instead of throwing.
    /// </summary>
    public Instance(ALBELOR.Data2.DataImport import)
    {
        AppendDate = import.GetDateTime(0);
        PatID = import.GetString(1)?.Trim();
        StudyUID = import.GetString(2)?.Trim();
        SeriesUID = import.GetString(3)?.Trim();
        SOPInstanceUID = import.GetString(4)?.Trim();
        FileName = import.GetString(5)?.Trim();
        DCMName = import.GetString(6)?.Trim();
        TransferSyntaxUID = import.GetString(7)?.Trim();
        ImplementationClassUID = import.GetString(8)?.Trim();
        SOPClassUID = import.GetString(9)?.Trim();
        ImgNo = import.GetString(10)?.Trim();
        ImgType = import.GetString(11)?.Trim();
        ImgComments = import.GetString(12)?.Trim();
        PhotoInterpr = import.GetString(13)?.Trim();
        // Positions 14 to 21 are read as integers, so those columns must hold values GetInt32
        // accepts.
        Planes = import.GetInt32(14);
        PlanarConfig = import.GetInt32(15);
        Rows = import.GetInt32(16);
        Cols = import.GetInt32(17);
        BitsAllocated = import.GetInt32(18);
        BitsStored = import.GetInt32(19);
        HighBit = import.GetInt32(20);
        PixelRep = import.GetInt32(21);
        NumOfFrames = import.GetString(22)?.Trim();
        LRows = import.GetInt32(23);
        LCols = import.GetInt32(24);
    }
}
