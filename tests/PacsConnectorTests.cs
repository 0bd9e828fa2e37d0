/*
 * Checks PacsConnector's reads against a SQL Server fixture loaded with sample rows; each test
 * works on its own database, named after the test, so that inserted rows never leak into another
 * test. Connector() and _StandIn.Dsn(nameof(...)) both resolve to that per-test database. Tests
 * that change data insert through Insert or AddInstance and then query again with a connector
 * created before the insert, so each assertion also shows that later reads see the new rows.
 */
using System.Runtime.CompilerServices;
using ALBELOR.Data2;
using PACS.Connector;
using Xunit;

namespace Tests;

/// <summary>
/// PacsConnector against the stand-in with examples/PacsLookup/sample.sql; each test reads its own
/// copy of the sample database.
/// </summary>
public class PacsConnectorTests : IClassFixture<StandIn>
{
    const string Duplicate = "4711_0123456789abcdef0123456789abcdef";
    const string SecondaryCapture = "1.2.840.10008.5.1.4.1.1.7";
    const string Pdf = "1.2.840.10008.5.1.4.1.1.104.1";
    readonly StandIn _StandIn;

    public PacsConnectorTests(StandIn standIn)
    {
        _StandIn = standIn;
    }

    /// <summary>
    /// CallerMemberName fills database with the calling test's name, so calling Connector() from
    /// inside a test reaches that test's copy; called from a helper it would get the helper's name
    /// instead.
    /// </summary>
    PacsConnector Connector([CallerMemberName] string database = null) => new PacsConnector(_StandIn.Dsn(database));

    [Fact]
    public void BothConstructorsReachTheSameArchive()
    {
        var byDsn = Connector().ReadPatients(" where PatID = '0815'").Single();
        // CallerMemberName does not apply here, so the database name is passed explicitly as
        // nameof of the test; the two records compare equal field by field.
        var byParts = new PacsConnector(_StandIn.Server, nameof(BothConstructorsReachTheSameArchive), "sa", "x").ReadPatients(" where PatID = '0815'").Single();
        Assert.Equal("Musterfrau^Erika", byDsn.PatName);
        Assert.Equal(byDsn, byParts);
    }

    [Fact]
    public void ReadTablesTrimEachRowIntoItsRecord()
    {
        using (var db = new SqlDatabase(_StandIn.Dsn(nameof(ReadTablesTrimEachRowIntoItsRecord))))
            Insert(db, "patients", ("PatID", " 4712 "), ("PatName", "  Test^Tina "), ("PatBdt", new DateTime(1990, 2, 3)));
        var connector = Connector();
        var patient = connector.ReadPatients(" where PatName like '%tina%'").Single();
        // Padding is trimmed from each text column (" 4712 " becomes "4712"), and PatSex, which
        // was never inserted, reads as null.
        Assert.Equal(("4712", "Test^Tina", new DateTime(1990, 2, 3), null), (patient.PatID, patient.PatName, patient.PatBdt, patient.PatSex));
        var study = connector.ReadStudies(" where AccessionNo = 'A1001'").Single();
        Assert.Equal(("4711", "1.2.276.1.1", new DateTime(2024, 1, 10), "Histology", 3000), (study.PatID, study.StudyUID, study.StdDate, study.StudyDescr, study.SizeUncoded));
        var series = connector.ReadSeries(" where SeriesUID = '1.2.276.1.1.2'").Single();
        Assert.Equal(("DOC", "Report Document", "2"), (series.ModalityType, series.SeriesDescr, series.SeriesNo));
        var instance = connector.ReadInstances(" where SOPInstanceUID = '1.2.276.1.1.3.1'").Single();
        Assert.Equal(("order_scan.jpg", SecondaryCapture, 800, 600, new DateTime(2024, 1, 10, 9, 1, 0)),
                (instance.FileName, instance.SOPClassUID, instance.Rows, instance.Cols, instance.AppendDate));
    }

    [Fact]
    public void PatientDataFindsTheIdAndItsGuidDuplicates()
    {
        var connector = Connector();
        // The ID is trimmed before the lookup, and rows whose PatID is "4711" plus a GUID suffix
        // are included.
        var data = connector.GetPatientData(" 4711 ");
        Assert.Equal(new[] { "4711", Duplicate }, data.Patients.Select(p => p.PatID).Order());
        Assert.Equal((2, 5, 11), (data.Studies.Length, data.Series.Length, data.Instances.Length));
        // "47110" is not a duplicate of "4711"
        Assert.All(data.Studies.Select(s => s.PatID).Concat(data.Series.Select(s => s.PatID)).Concat(data.Instances.Select(i => i.PatID)),
                patID => Assert.Equal("4711", PacsConnector.GetBasePatID(patID)));

        // Without duplicates the counts drop from (2, 5, 11) to (1, 4, 9), so the GUID duplicate
        // holds 1 study, 1 series and 2 instances.
        var exact = connector.GetPatientData("4711", includeDuplicates: false);
        Assert.Equal((1, 1, 4, 9), (exact.Patients.Length, exact.Studies.Length, exact.Series.Length, exact.Instances.Length));
        Assert.All(exact.Instances, i => Assert.Equal("4711", i.PatID));

        // A blank ID gives empty arrays rather than null or an exception.
        var blank = connector.GetPatientData(" ");
        Assert.Equal((0, 0, 0, 0), (blank.Patients.Length, blank.Studies.Length, blank.Series.Length, blank.Instances.Length));
    }

    [Fact]
    public void StudyDataAndTreeOfAnAccessionNumber()
    {
        var connector = Connector();
        // The accession number is trimmed before matching.
        var data = connector.GetStudyData(" A1001 ");
        Assert.Equal("4711", data.Patients.Single().PatID);
        Assert.Equal("1.2.276.1.1", data.Studies.Single().StudyUID);
        Assert.Equal((4, 9), (data.Series.Length, data.Instances.Length));

        var tree = connector.GetStudyTree("A1001");
        var study = tree.Patients.Single().Studies.Single();
        Assert.Equal(data.Patients[0], tree.Patients[0].Patient);
        Assert.Equal(data.Studies[0], study.Study);
        // The per-series counts 3 + 3 + 2 + 1 add up to the 9 instances of the flat result.
        Assert.Equal(new[] { 3, 3, 2, 1 }, study.Series.OrderBy(s => s.Series.SeriesUID).Select(s => s.Instances.Count));
        Assert.All(study.Series, s => Assert.All(s.Instances, i => Assert.Equal(s.Series.SeriesUID, i.SeriesUID)));

        // An instance without SeriesUID and a study without PatID are left out of the tree.
        using (var db = new SqlDatabase(_StandIn.Dsn(nameof(StudyDataAndTreeOfAnAccessionNumber))))
        {
            Insert(db, "instances", ("PatID", "4711"), ("StudyUID", "1.2.276.1.1"), ("SOPInstanceUID", "1.2.276.1.1.9.1"));
            Insert(db, "studies", ("StudyUID", "1.2.276.1.9"), ("AccessionNo", "A1001"));
        }
        // The connector was created before the inserts and still sees them.
        tree = connector.GetStudyTree("A1001");
        Assert.Equal(data.Studies[0], tree.Patients.Single().Studies.Single().Study);
        // Still 9, because the inserted instance has no SeriesUID.
        Assert.Equal(9, tree.Patients[0].Studies[0].Series.Sum(s => s.Instances.Count));

        // Both an unknown and a blank accession number give empty flat data and an empty tree.
        foreach (var accessionNo in new[] { "X9", " " })
        {
            var none = connector.GetStudyData(accessionNo);
            Assert.Equal((0, 0, 0, 0), (none.Patients.Length, none.Studies.Length, none.Series.Length, none.Instances.Length));
            Assert.Empty(connector.GetStudyTree(accessionNo).Patients);
        }
    }

    [Fact]
    public void ReportDocumentIsTheNewestMatchWithAFile()
    {
        var connector = Connector();
        // The newer instance without a file and the newer one in the "Photo" series are not taken.
        Assert.Equal("report_v2.pdf", connector.GetReportDocument("4711", "A1001", "1")?.FileName);
        // A matching comment narrows the choice to the older report.
        Assert.Equal("report_v1.pdf", connector.GetReportDocument("4711", "A1001", "1", " vorbefund ")?.FileName);
        // A comment that matches nothing falls back to the newest report.
        Assert.Equal("report_v2.pdf", connector.GetReportDocument("4711", "A1001", "1", "no such comment")?.FileName);
        // Series number "2" holds no report, so the result is null.
        Assert.Null(connector.GetReportDocument("4711", "A1001", "2"));
        Assert.Null(connector.GetReportDocument("0815", "A1001", "1"));
        Assert.Null(connector.GetReportDocument("4711", " ", "1"));
    }

    [Fact]
    public void OrderDocumentFollowsThePreferenceOrder()
    {
        var connector = Connector();
        // A PDF ending in .pdf comes before a secondary capture that doesn't end so.
        Assert.Equal("order.pdf", connector.GetEinsendeschein("4711", "A1001")?.FileName);
        // A PDF outside an "Order Document" series is not taken.
        Assert.Null(connector.GetEinsendeschein("0815", "A1004"));
        Assert.Null(connector.GetEinsendeschein("4711", " "));

        // The connection stays open until the method ends, while the connector reads the same
        // database separately.
        using var db = new SqlDatabase(_StandIn.Dsn(nameof(OrderDocumentFollowsThePreferenceOrder)));
        // Only the oldest secondary capture counts; ending in .pdf, it comes first.
        AddInstance(db, "4711", "1.2.276.1.1", "1.2.276.1.1.1", SecondaryCapture, "late.pdf", new DateTime(2024, 2, 1));
        Assert.Equal("order.pdf", connector.GetEinsendeschein("4711", "A1001")?.FileName);
        // With the earlier date, early.pdf becomes the oldest secondary capture, and because it
        // ends in .pdf it ranks above order.pdf.
        AddInstance(db, "4711", "1.2.276.1.1", "1.2.276.1.1.1", SecondaryCapture, "early.pdf", new DateTime(2024, 1, 1));
        Assert.Equal("early.pdf", connector.GetEinsendeschein("4711", "A1001")?.FileName);

        // Then any PDF of an order series, and any secondary capture before that.
        Insert(db, "series", ("PatID", "0815"), ("StudyUID", "1.2.276.1.4"), ("SeriesUID", "1.2.276.1.4.2"), ("SeriesDescr", "Order Document"));
        // Once a series is described as "Order Document", a PDF instance in it is taken even
        // though its name ends in .tif.
        AddInstance(db, "0815", "1.2.276.1.4", "1.2.276.1.4.2", Pdf, "order.tif", new DateTime(2024, 3, 2));
        Assert.Equal("order.tif", connector.GetEinsendeschein("0815", "A1004")?.FileName);
        // A secondary capture in another series of the same study ranks above the order-series
        // PDF.
        AddInstance(db, "0815", "1.2.276.1.4", "1.2.276.1.4.1", SecondaryCapture, "scan.jpg", new DateTime(2024, 3, 3));
        Assert.Equal("scan.jpg", connector.GetEinsendeschein("0815", "A1004")?.FileName);
    }

    [Fact]
    public void CountInstancesPerAccessionNumber()
    {
        var connector = Connector();
        var accessionNos = new[] { "A1001", " A1002 ", "A1003", "A1004", "X9", "" };
        // With includeMissing, the unknown "X9" maps to -1 and " A1002 " is keyed trimmed; the
        // empty string gets no entry, and A1004 maps to 0 because it has no SM instances.
        var counts = connector.CountInstances(accessionNos, "SM", includeMissing: true);
        Assert.Equal(new Dictionary<string, int> { ["A1001"] = 3, ["A1002"] = 2, ["A1003"] = 1, ["A1004"] = 0, ["X9"] = -1 }, counts);
        // Keys are looked up without regard to case.
        Assert.Equal(3, counts["a1001"]);
        // Without includeMissing, unknown accession numbers are left out entirely.
        Assert.False(connector.CountInstances(accessionNos).ContainsKey("X9"));
        foreach (var modality in new[] { "SM", "DOC" })
            Assert.Equal(connector.CountInstances(accessionNos, modality, true), connector.CountInstances_OLDSTYLE(accessionNos, modality, true));

        // The single-number overload trims its argument; A1001 has 4 DOC instances.
        Assert.Equal(4, connector.CountInstances(" A1001 ", "DOC"));
        // With the default arguments an unknown number counts 0, and with includeMissing it counts
        // -1.
        Assert.Equal(0, connector.CountInstances("X9"));
        Assert.Equal(-1, connector.CountInstances("X9", "SM", true));
    }

    static void AddInstance(Database db, string patID, string studyUID, string seriesUID, string sopClassUID, string fileName, DateTime appendDate) =>
            Insert(db, "instances", ("PatID", patID), ("StudyUID", studyUID), ("SeriesUID", seriesUID), ("SOPInstanceUID", seriesUID + "." + fileName),
                    ("SOPClassUID", sopClassUID), ("FileName", fileName), ("AppendDate", appendDate));

    /// <summary>
    /// Column and table names are written into the SQL text, while the values go in as parameters
    /// named by ParamNameSQL(i) in column order. DateTime values are typed as DateTime and
    /// everything else as string. The command is run and released in one call.
    /// </summary>
    internal static void Insert(Database db, string table, params (string Column, object Value)[] values)
    {
        var command = db.GetCommand($"insert into {table} ({string.Join(", ", values.Select(v => v.Column))}) " +
                $"values ({string.Join(", ", values.Select((v, i) => db.ParamNameSQL(i)))})");
        for (int i = 0; i < values.Length; i++)
        {
            var parameter = db.GetParameter(i, values[i].Value is DateTime ? FieldType.DateTime : FieldType.String, true);
            parameter.Value = values[i].Value;
            command.Parameters.Add(parameter);
        }
        db.ExecAndReleaseCommand(command);
    }
}
