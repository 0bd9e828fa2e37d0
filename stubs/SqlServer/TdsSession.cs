// Stand-in for Microsoft SQL Server, not the real server: one client connection, speaking the part
// of TDS 7.4 (MS-TDS) that System.Data.SqlClient uses for this project's calls, without encryption.
using System.Data.SqlTypes;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer;

/// <summary>
/// A result column as TDS describes it; Size is the byte length, or the scale for time.
/// </summary>
record Column(string Name, byte Type, byte Size, byte Precision = 0, byte Scale = 0);

class TdsWriter : BinaryWriter
{
    public TdsWriter() : base(new MemoryStream()) { }

    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

    public void Text(string s) => Write(Encoding.Unicode.GetBytes(s));

    public void BVarChar(string s)
    {
        Write((byte)s.Length);
        Text(s);
    }

    /// <summary>
    /// A token whose body is preceded by its length.
    /// </summary>
    public void Token(byte token, Action<TdsWriter> body)
    {
        var writer = new TdsWriter();
        body(writer);
        var data = writer.ToArray();
        Write(token);
        Write((ushort)data.Length);
        Write(data);
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
            Token(0xE3, b => { b.Write(type); b.BVarChar(newValue); b.BVarChar(oldValue); });

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
            Token(0xE3, b => { b.Write(type); b.Write((byte)newValue.Length); b.Write(newValue); b.Write((byte)oldValue.Length); b.Write(oldValue); });

    public void Error(string message) => Token(0xAA, b =>
    {
        // Every error carries number 50000, state 1 and class 16, whatever failed, unlike SQL
        // Server, which sends the error's own number, state and severity.
        b.Write(50000);
        b.Write((byte)1);
        b.Write((byte)16);
        b.Write((ushort)message.Length);
        b.Text(message);
        b.BVarChar("SqlServerStandIn");
        b.BVarChar("");
        b.Write(1);
    });

    public void Done(byte token, ushort status, ushort command, long count)
    {
        Write(token);
        Write(status);
        Write(command);
        Write(count);
    }
}

class TdsSession
{
    const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, MoneyN = 0x6E, DateTimeN = 0x6F,
            TimeN = 0x29, GuidType = 0x24, VarBinary = 0xA5, NVarChar = 0xE7, NText = 0x63;
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20, SelectCommand = 0xC1;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    readonly TdsServer _Server;
    readonly TcpClient _Client;
    NetworkStream _Stream;
    SqliteConnection _Db;
    int _PacketSize = 4096;
    long _Transaction;

    public TdsSession(TdsServer server, TcpClient client)
    {
        _Server = server;
        _Client = client;
    }

    public void Run()
    {
        try
        {
            using (_Client)
            {
                _Stream = _Client.GetStream();
                while (true)
                {
                    var message = Read(out byte type);
                    var w = new TdsWriter();
                    try
                    {
                        switch (type)
                        {
                            case 18: Prelogin(w); break;
                            case 16: Login(message, w); break;
                            // SQL batch: the text follows the ALL_HEADERS block, whose length comes first
                            case 1: Execute(Encoding.Unicode.GetString(message[BitConverter.ToInt32(message)..]), null, Done, Done, w); break;
                            case 3: Rpc(message, w); break;
                            case 14: Transaction(message, w); break;
                            // attention: results are always sent whole, so only the acknowledgement is left
                            case 6: w.Done(Done, DoneAttention, 0, 0); break;
                            default: throw new NotSupportedException($"TDS packet type {type}");
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing request answers with SQLite's message and leaves the session usable.
                        w = new TdsWriter();
                        w.Error(e.Message);
                        w.Done(Done, DoneError, 0, 0);
                    }
                    Send(w.ToArray());
                }
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
        }
        finally
        {
            _Db?.Dispose();
        }
    }

    byte[] Read(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            _Stream.ReadExactly(header);
            var payload = new byte[(header[2] << 8 | header[3]) - 8];
            _Stream.ReadExactly(payload);
            message.Write(payload);
        } while ((header[1] & 1) == 0);
        type = header[0];
        return message.ToArray();
    }

    void Send(byte[] data)
    {
        var packets = new MemoryStream();
        int pos = 0;
        byte packet = 1;
        do
        {
            int n = Math.Min(_PacketSize - 8, data.Length - pos);
            pos += n;
            // Every session's packets carry SPID 51, whereas SQL Server puts the session's own
            // SPID in each header.
            packets.Write(new byte[] { 4, (byte)(pos == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, packet++, 0 });
            packets.Write(data, pos - n, n);
        } while (pos < data.Length);
        _Stream.Write(packets.ToArray());
    }

    static void Prelogin(TdsWriter w)
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var option in options)
            w.Write(option);
    }

    void Login(byte[] m, TdsWriter w)
    {
        _PacketSize = BitConverter.ToInt32(m, 8);
        if ((m[25] & 0x80) != 0)
            throw new NotSupportedException("Login failed: the SQL Server stand-in takes SQL logins only, not integrated security.");
        // The user is taken without checking the password.
        string database = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        if (database.Length == 0)
            database = "master";
        _Db = _Server.OpenDatabase(database);
        w.EnvChange(1, database, "master");
        w.EnvChange(7, Collation, new byte[0]);
        w.EnvChange(4, _PacketSize.ToString(Invariant), "4096");
        w.Token(0xAD, b =>
        {
            b.Write((byte)1);
            b.Write(new byte[] { 0x74, 0, 0, 4 });
            b.BVarChar("SQL Server stand-in");
            b.Write(new byte[] { 16, 0, 0, 0 });
        });
        w.Done(Done, 0, 0, 0);
    }

    /// <summary>
    /// Only sp_executesql is sent: the statement, the parameter declarations, then the parameters.
    /// </summary>
    void Rpc(byte[] m, TdsWriter w)
    {
        var r = new BinaryReader(new MemoryStream(m));
        r.BaseStream.Position = r.ReadInt32();
        int nameLength = r.ReadUInt16();
        r.ReadBytes(nameLength == 0xFFFF ? 2 : nameLength * 2);
        r.ReadUInt16();
        var values = new List<(string Name, object Value)>();
        while (r.BaseStream.Position < m.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add((name, ReadValue(r)));
        }
        Execute((string)values[0].Value, values.Skip(2).ToDictionary(v => v.Name, v => v.Value), DoneInProc, DoneProc, w);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case NVarChar:
            case VarBinary:
                int max = r.ReadUInt16();
                r.ReadBytes(type == NVarChar ? 5 : 0);
                byte[] data = null;
                if (max != 0xFFFF)
                {
                    int length = r.ReadUInt16();
                    data = length == 0xFFFF ? null : r.ReadBytes(length);
                }
                else if (r.ReadUInt64() != ulong.MaxValue)
                {
                    // (max) values come in PLP chunks
                    var chunks = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) > 0;)
                        chunks.Write(r.ReadBytes(chunk));
                    data = chunks.ToArray();
                }
                return type == VarBinary || data == null ? data : Encoding.Unicode.GetString(data);
            case NText:
                r.ReadInt32();
                r.ReadBytes(5);
                int size = r.ReadInt32();
                return size == -1 ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
            case DecimalN:
            case NumericN:
                r.ReadBytes(2);
                int scale = r.ReadByte();
                int len = r.ReadByte();
                if (len == 0)
                    return null;
                bool positive = r.ReadByte() == 1;
                var value = (decimal)new BigInteger(r.ReadBytes(len - 1), isUnsigned: true) / (decimal)BigInteger.Pow(10, scale);
                return positive ? value : -value;
        }
        r.ReadByte();
        var b = r.ReadBytes(r.ReadByte());
        if (b.Length == 0)
            return null;
        return type switch
        {
            IntN or BitN => b.Length switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
            FltN => b.Length == 4 ? (double)BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
            MoneyN => ((long)BitConverter.ToInt32(b, 0) << 32 | BitConverter.ToUInt32(b, 4)) / 10000m,
            DateTimeN => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3)
                    .ToString("yyyy-MM-dd HH:mm:ss.fff", Invariant),
            GuidType => new Guid(b).ToString(),
            _ => throw new NotSupportedException($"parameter type 0x{type:X2}"),
        };
    }

    /// <summary>
    /// Transaction manager request: 5 begins, 7 commits, 8 rolls back, on the session's SQLite connection.
    /// </summary>
    void Transaction(byte[] m, TdsWriter w)
    {
        int request = BitConverter.ToUInt16(m, BitConverter.ToInt32(m));
        var descriptor = BitConverter.GetBytes(_Transaction);
        if (request == 5)
        {
            // The isolation level and name in the begin request are ignored, unlike SQL Server;
            // SQLite's write lock is taken at once instead.
            SqliteEngine.Run(_Db, "BEGIN IMMEDIATE");
            w.EnvChange(8, BitConverter.GetBytes(++_Transaction), new byte[0]);
        }
        else
        {
            SqliteEngine.Run(_Db, request == 7 ? "COMMIT" : "ROLLBACK");
            w.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
        }
        w.Done(Done, 0, 0, 0);
    }

    void Execute(string sql, IDictionary<string, object> parameters, byte doneToken, byte finalToken, TdsWriter w)
    {
        SqliteEngine.Run(_Db, sql, parameters, result =>
        {
            if (result.Names.Length > 0)
            {
                var columns = result.Names.Select((name, i) => ColumnFor(name, result.DeclaredTypes[i], result.Rows.Select(row => row[i]))).ToArray();
                WriteColumns(w, columns);
                foreach (var row in result.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < columns.Length; i++)
                        WriteValue(w, columns[i], row[i]);
                }
                w.Done(doneToken, DoneMore | DoneCount, SelectCommand, result.Rows.Count);
            }
            else if (result.Changed >= 0)
                w.Done(doneToken, DoneMore | DoneCount, 0, result.Changed);
        });
        w.Done(finalToken, 0, 0, 0);
    }

    /// <summary>
    /// The declared type decides; without one (expressions) the values do.
    /// </summary>
    static Column ColumnFor(string name, string declared, IEnumerable<object> values)
    {
        if (declared == null)
            return values.FirstOrDefault(v => v != null) switch
            {
                long => new Column(name, IntN, (byte)(values.All(v => v is not long l || l == (int)l) ? 4 : 8)),
                double => new Column(name, FltN, 8),
                string s when SqliteEngine.DateFormat.IsMatch(s) => new Column(name, DateTimeN, 8),
                byte[] => new Column(name, VarBinary, 0),
                _ => new Column(name, NVarChar, 0),
            };
        var m = Regex.Match(declared.ToLowerInvariant(), @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
        // date, smalldatetime and datetime2 are all described as an 8-byte datetime and text types
        // as nvarchar, unlike SQL Server, which sends each with its own TDS type.
        return m.Groups[1].Value switch
        {
            "int" or "integer" => new Column(name, IntN, 4),
            "bigint" => new Column(name, IntN, 8),
            "smallint" => new Column(name, IntN, 2),
            "tinyint" => new Column(name, IntN, 1),
            "bit" => new Column(name, BitN, 1),
            "real" => new Column(name, FltN, 4),
            "float" => new Column(name, FltN, 8),
            "decimal" or "numeric" => new Column(name, DecimalN, 17,
                    m.Groups[2].Success ? byte.Parse(m.Groups[2].Value) : (byte)18, m.Groups[3].Success ? byte.Parse(m.Groups[3].Value) : (byte)0),
            "money" => new Column(name, MoneyN, 8),
            "datetime" or "date" or "smalldatetime" or "datetime2" => new Column(name, DateTimeN, 8),
            "time" => new Column(name, TimeN, 7),
            "uniqueidentifier" => new Column(name, GuidType, 16),
            "varbinary" or "image" => new Column(name, VarBinary, 0),
            _ => new Column(name, NVarChar, 0),
        };
    }

    static void WriteColumns(TdsWriter w, Column[] columns)
    {
        w.Write((byte)0x81);
        w.Write((ushort)columns.Length);
        foreach (var c in columns)
        {
            w.Write(0);
            w.Write((ushort)1); // nullable
            w.Write(c.Type);
            // Every string and binary column is described as (max), unlike SQL Server, which
            // reports the declared length, such as 100 bytes for nvarchar(50).
            if (c.Type == VarBinary || c.Type == NVarChar)
                w.Write((ushort)0xFFFF); // (max), sent in PLP chunks
            else
                w.Write(c.Size);
            if (c.Type == DecimalN)
                w.Write(new byte[] { c.Precision, c.Scale });
            if (c.Type == NVarChar)
                w.Write(Collation);
            w.BVarChar(c.Name);
        }
    }

    static void WriteValue(TdsWriter w, Column c, object v)
    {
        if (c.Type == VarBinary || c.Type == NVarChar)
        {
            if (v == null)
            {
                w.Write(ulong.MaxValue);
                return;
            }
            var bytes = c.Type == NVarChar ? Encoding.Unicode.GetBytes(Convert.ToString(v, Invariant))
                    : v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Invariant));
            w.Write((ulong)bytes.Length);
            if (bytes.Length > 0)
            {
                w.Write(bytes.Length);
                w.Write(bytes);
            }
            w.Write(0);
            return;
        }
        if (v == null)
        {
            w.Write((byte)0);
            return;
        }
        switch (c.Type)
        {
            case IntN:
                w.Write(c.Size);
                w.Write(BitConverter.GetBytes(Convert.ToInt64(v, Invariant)), 0, c.Size);
                break;
            case BitN:
                w.Write(new byte[] { 1, (byte)(Convert.ToInt64(v, Invariant) != 0 ? 1 : 0) });
                break;
            case FltN:
                w.Write(c.Size);
                if (c.Size == 4)
                    w.Write(Convert.ToSingle(v, Invariant));
                else
                    w.Write(Convert.ToDouble(v, Invariant));
                break;
            case DecimalN:
                var d = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(v, Invariant)), c.Precision, c.Scale);
                w.Write((byte)17);
                w.Write((byte)(d.IsPositive ? 1 : 0));
                foreach (int part in d.Data)
                    w.Write(part);
                break;
            case MoneyN:
                long money = (long)Math.Round(Convert.ToDecimal(v, Invariant) * 10000);
                w.Write((byte)8);
                w.Write((int)(money >> 32));
                w.Write((uint)money);
                break;
            case DateTimeN:
                var dt = Convert.ToDateTime(v, Invariant);
                // days since 1900-01-01, then the time of day in 1/300 seconds
                int ticks = (int)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
                int days = (dt.Date - new DateTime(1900, 1, 1)).Days + ticks / 25920000;
                w.Write((byte)8);
                w.Write(days);
                w.Write(ticks % 25920000);
                break;
            case TimeN:
                long time = TimeSpan.Parse(Convert.ToString(v, Invariant), Invariant).Ticks;
                w.Write((byte)5);
                w.Write(BitConverter.GetBytes(time), 0, 5);
                break;
            case GuidType:
                w.Write((byte)16);
                w.Write((v is byte[] raw ? new Guid(raw) : Guid.Parse(Convert.ToString(v, Invariant))).ToByteArray());
                break;
        }
    }
}
