// Stand-in for Microsoft SQL Server, not the real server: starts the TDS listener on 127.0.0.1.
// Usage: dotnet run --project stubs/SqlServer -- --port 14330 --data <folder> [file.sql ...]
using SqlServer;

int port = 14330;
string data = "data";
var sqlFiles = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port")
        port = int.Parse(args[++i]);
    else if (args[i] == "--data")
        data = args[++i];
    else
        sqlFiles.Add(Path.GetFullPath(args[i]));
}

using var server = new TdsServer(data, sqlFiles.ToArray()).Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}, data in {Path.GetFullPath(data)}");
Thread.Sleep(Timeout.Infinite);
