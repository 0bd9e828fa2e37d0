// Stand-in for Microsoft SQL Server, not the real server: listens on 127.0.0.1 and serves each
// database name from one SQLite file in the data folder, created on first login with the SQL files
// given run on it.
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServer;

public class TdsServer : IDisposable
{
    readonly string _DataFolder;
    readonly string[] _SqlFiles;
    readonly List<TcpClient> _Clients = new List<TcpClient>();
    TcpListener _Listener;

    public TdsServer(string dataFolder, params string[] sqlFiles)
    {
        _DataFolder = dataFolder;
        _SqlFiles = sqlFiles;
    }

    /// <summary>
    /// Port 0 takes a free port; Port tells which one.
    /// </summary>
    public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

    public TdsServer Start(int port = 0)
    {
        Directory.CreateDirectory(_DataFolder);
        _Listener = new TcpListener(IPAddress.Loopback, port);
        _Listener.Start();
        Task.Run(Accept);
        return this;
    }

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _Listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return; // stopped
            }
            lock (_Clients)
                _Clients.Add(client);
            // A session blocks its own thread for as long as the client keeps the connection.
            new Thread(new TdsSession(this, client).Run) { IsBackground = true }.Start();
        }
    }

    internal SqliteConnection OpenDatabase(string name)
    {
        var path = Path.Combine(_DataFolder, name + ".db");
        lock (_Clients)
        {
            bool created = !File.Exists(path);
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
            connection.Open();
            raw.sqlite3_busy_timeout(connection.Handle, 30000);
            SqliteEngine.Run(connection, "PRAGMA journal_mode=WAL");
            connection.CreateFunction("like", (string pattern, string value) =>
                    pattern == null || value == null ? (bool?)null : SqliteEngine.Like(pattern, value));
            if (created)
                foreach (var file in _SqlFiles)
                    SqliteEngine.Run(connection, File.ReadAllText(file));
            return connection;
        }
    }

    public void Dispose()
    {
        _Listener?.Stop();
        lock (_Clients)
            foreach (var client in _Clients)
                client.Dispose();
    }
}
