using ALBELOR.Data2;
using SqlServer;

namespace Tests;

/// <summary>
/// The stand-in SQL Server in-process on a free port, with the archive schema and sample rows; each
/// database name gets its own fresh copy.
/// </summary>
public sealed class StandIn : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    readonly string _Folder = Path.Combine(Path.GetTempPath(), "stand-in-" + Guid.NewGuid().ToString("N"));
    readonly TdsServer _Server;

    public StandIn()
    {
        _Server = new TdsServer(_Folder, Path.Combine(Root, "stubs/SqlServer/pacs.sql"), Path.Combine(Root, "examples/PacsLookup/sample.sql")).Start();
    }

    public string Server => "127.0.0.1," + _Server.Port;

    public string Dsn(string database) => SqlDatabase.SqlDsn(Server, database, "sa", "x");

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "PACS.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    public void Dispose()
    {
        _Server.Dispose();
        Directory.Delete(_Folder, true);
    }
}
