/*
 * Maps one row of the patients table: the DataImport constructor reads SQLSelect's eleven columns
 * by position and trims text values, so the query and the constructor must share one column order.
 */
using System;
using System.Text;
using ALBELOR.Data2;

namespace PACS.Connector;

public record Patient
{
    public const string SQLSelect = "SELECT [AppendDate], [PatID], [PatName], [PatNameF], [PatNameG], [PatNameM], [PatNameP], [PatNameS], [PatBdt], [PatSex], [PatComments] FROM [patients]";

    /// <summary>
    /// Unset dates stay at the default DateTime value.
    /// </summary>
    public DateTime AppendDate { get; set; } = new DateTime();

    public string PatID { get; set; }

    public string PatName { get; set; }

    public string PatNameF { get; set; }

    public string PatNameG { get; set; }

    public string PatNameM { get; set; }

    public string PatNameP { get; set; }

    public string PatNameS { get; set; }

    public DateTime PatBdt { get; set; } = new DateTime();

    public string PatSex { get; set; }

    public string PatComments { get; set; }

    public Patient()
    { }

    public Patient(DataImport import)
    {
        // Ordinal 0 is AppendDate and 10 is PatComments; adding a column mid-query shifts every
        // later index.
        AppendDate = import.GetDateTime(0);
        // The null-conditional leaves a null string null rather than calling Trim on it.
        PatID = import.GetString(1)?.Trim();
        PatName = import.GetString(2)?.Trim();
        PatNameF = import.GetString(3)?.Trim();
        PatNameG = import.GetString(4)?.Trim();
        PatNameM = import.GetString(5)?.Trim();
        PatNameP = import.GetString(6)?.Trim();
        PatNameS = import.GetString(7)?.Trim();
        PatBdt = import.GetDateTime(8);
        PatSex = import.GetString(9)?.Trim();
        PatComments = import.GetString(10)?.Trim();
    }
}
