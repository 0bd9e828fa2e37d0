// Looks up an accession number, and optionally a patient, in the archive through PacsConnector.
// Usage: dotnet run --project examples/PacsLookup -- "<connection string>" <accessionNo> [<patID>]
using PACS.Connector;

// Both the connection string and the accession number are required; with fewer arguments only the
// usage line is printed and no connector is built.
if (args.Length < 2)
{
    Console.WriteLine("usage: PacsLookup \"<connection string>\" <accessionNo> [<patID>]");
    return;
}

var connector = new PacsConnector(args[0]);
string accessionNo = args[1];

// The tree nests four levels, patients, studies, series and instances, each walked below with two
// more spaces of indent per level.
var tree = connector.GetStudyTree(accessionNo);
Console.WriteLine($"Study tree of accession number '{accessionNo}': {tree.Patients.Count} patient(s)");
foreach (var patient in tree.Patients)
{
    Console.WriteLine($"  Patient {patient.Patient.PatID} {patient.Patient.PatName}");
    foreach (var study in patient.Studies)
    {
        Console.WriteLine($"    Study {study.Study.StudyUID} {study.Study.StudyDescr} ({study.Study.StdDate:yyyy-MM-dd})");
        foreach (var series in study.Series)
        {
            Console.WriteLine($"      Series {series.Series.SeriesUID} {series.Series.ModalityType} {series.Series.SeriesDescr}");
            foreach (var instance in series.Instances)
                Console.WriteLine($"        Instance {instance.SOPInstanceUID} {instance.FileName}");
        }
    }
}
// CountInstances is a separate call on the same accession number, made after the whole tree has
// printed.
Console.WriteLine($"SM instances of '{accessionNo}': {connector.CountInstances(accessionNo)}");

// Only a third argument, the patient ID, turns on the patient lookup and the two document lookups.
if (args.Length > 2)
{
    string patID = args[2];
    var data = connector.GetPatientData(patID);
    Console.WriteLine($"Patient '{patID}' with duplicates: {string.Join(", ", data.Patients.Select(p => p.PatID))}; " +
            $"{data.Studies.Length} studies, {data.Series.Length} series, {data.Instances.Length} instances");
    // The report document of image number 1.
    Console.WriteLine($"Report document: {Describe(connector.GetReportDocument(patID, accessionNo, "1"))}");
    Console.WriteLine($"Order document: {Describe(connector.GetEinsendeschein(patID, accessionNo))}");
}

// Prints "null" for a missing instance instead of throwing, since both document lookups are
// printed through it.
static string Describe(Instance instance) =>
        instance == null ? "null" : $"{instance.FileName} ({instance.SOPClassUID}, added {instance.AppendDate:yyyy-MM-dd HH:mm})";
