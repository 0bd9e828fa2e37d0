using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using ALBELOR.Data2;
using Xunit;

namespace Tests;

/// <summary>
/// ALBELOR.Data2 through SqlDatabase against the stand-in; each test works in its own database.
/// </summary>
public class DatabaseTests : IClassFixture<StandIn>
{
    /// <summary>
    /// xUnit builds one StandIn for the whole class and hands the same instance to every test, so
    /// all tests share one server.
    /// </summary>
    readonly StandIn _StandIn;

    public DatabaseTests(StandIn standIn)
    {
        _StandIn = standIn;
    }

    /// <summary>
    /// CallerMemberName supplies the calling test's name, so Db() inside ServerFacts opens database
    /// "ServerFacts", which DisplayDSN and GetShortDbName are then checked against.
    /// </summary>
    SqlDatabase Db([CallerMemberName] string database = null) => new SqlDatabase(_StandIn.Dsn(database));

    static IDbDataParameter Param(Database db, int i, string type, object value)
    {
        var parameter = db.GetParameter(i, type, true);
        parameter.Value = value;
        return parameter;
    }

    [Fact]
    public void ExecutionAndConnectionPool()
    {
        using var db = Db();
        db.ExecSQL("create table t (id int, name nvarchar(20))");
        db.ExecSQL(new List<string> { "insert into t values (1, 'a')", "insert into t values (2, N'b')" });
        db.ExecSQL(db.IdentSQL("t", "insert into " + db.SQLPrefixTableName("t") + " values (3, 'c')"));
        // ExecSQL is expected to return the changed-row count: all three rows count as changed,
        // though the update leaves each value as it was.
        Assert.Equal(3, db.ExecSQL("update t set name = name", 5));
        var trans = db.BeginTransaction();
        db.ExecSQL(new[] { "delete from t where id = 3" }, 5, trans);
        db.CommitTransaction(trans);
        Assert.Equal(2, db.ExecSQLScalar("select count(*) from t"));
        // Every ExecSQL above, including the one inside the committed transaction, has handed its
        // connection back.
        Assert.Equal(0, db.ConnectionsInUse);

        var reader = db.GetReader("select name from t where id = @p0", out var command, Param(db, 0, FieldType.Int, 2));
        Assert.True(reader.Read());
        Assert.Equal("b", reader.GetString(0));
        // The open reader still holds its connection, so one is in use and ClearConnections is
        // expected to throw until the reader is disposed and its command released.
        Assert.Equal(1, db.ConnectionsInUse);
        Assert.Throws<Exception>(db.ClearConnections);
        reader.Dispose();
        db.ReleaseCommand(command);
        Assert.Equal(0, db.ConnectionsInUse);
        db.ClearConnections();

        // A failing statement carries its SQL and gives its connection back.
        Assert.Contains("insert into nothere values (1)", Assert.Throws<Database.DatabaseException>(() => db.ExecSQL("insert into nothere values (1)")).Message);
        Assert.Contains("select * from nothere", Assert.Throws<Database.DatabaseException>(() => db.ExecSQLScalar("select * from nothere")).Message);
        Assert.Contains("select id from nothere", Assert.Throws<Database.DatabaseException>(() => db.GetReader("select id from nothere", out _)).Message);
        Assert.Equal(0, db.ConnectionsInUse);
    }

    [Fact]
    public void TransactionsCommitOrRollBack()
    {
        using var db = Db();
        using var other = Db();
        db.ExecSQL("create table t (id int)");
        var trans = db.BeginTransaction();
        db.ExecSQL("insert into t values (1)", trans);
        db.RollbackTransaction(trans);
        trans = db.BeginTransaction();
        db.ExecSQL("insert into t values (2)", trans);
        db.CommitTransaction(trans);
        // A second SqlDatabase on the same database reads the result; a sum of 2 shows that only
        // the committed row arrived, where a kept rollback would give 1 + 2 = 3.
        Assert.Equal(2, other.ExecSQLScalar("select sum(id) from t"));
        Assert.Equal(0, db.ConnectionsInUse);
    }

    [Fact]
    public void PropertyTable()
    {
        using var db = Db();
        Assert.False(db.IsALBELORPrepared);
        db.ExecSQL(File.ReadAllText(Path.Combine(StandIn.Root, "src/ALBELOR/Data2/ALBELORProp.sql")));
        // IsALBELORPrepared is expected to turn true only after ALBELORProp.sql from the source
        // tree has run on this database.
        Assert.True(db.IsALBELORPrepared);

        Assert.Null(db.GetProp("name", null));
        // A quote in the short value and 5000 characters in the long one must both come back
        // unchanged; the long value is read with GetPropLong.
        db.SetProp("name", "O'Brien", new string('x', 5000), null);
        Assert.Equal("O'Brien", db.GetProp("name", null));
        Assert.Equal(new string('x', 5000), db.GetPropLong("name", null));
        // UpdateProp writes only when the stored value equals the expected one: "old" leaves it
        // and returns false, while the current "O'Brien" replaces it with "new" and returns true.
        Assert.False(db.UpdateProp("name", "new", "old", null));
        Assert.True(db.UpdateProp("name", "new", "O'Brien", null));
        Assert.Equal("new", db.GetProp("name", null));
        db.DeleteProp("name", null);
        Assert.Null(db.GetProp("name", null));

        var trans = db.BeginTransaction();
        db.SetProp("name", "x", null, trans);
        db.RollbackTransaction(trans);
        Assert.Null(db.GetProp("name", null));

        // Missing properties read as false through GetPropBool and as Database.PropIntNotFound
        // through GetPropInt.
        Assert.False(db.GetPropBool("flag", null));
        db.SetPropBool("flag", true, null);
        Assert.True(db.GetPropBool("flag", null));
        Assert.Equal(Database.PropIntNotFound, db.GetPropInt("number", null));
        db.SetPropInt("number", -5, null);
        Assert.Equal(-5, db.GetPropInt("number", null));
        // IncProp on a counter that doesn't exist yet yields 1, and each later call yields one
        // more.
        Assert.Equal(1, db.IncProp("counter", null));
        Assert.Equal(2, db.IncProp("counter", null));

        Assert.False(db.ForceModelUpdate);
        db.ForceModelUpdate = true;
        Assert.True(db.ForceModelUpdate);
        db.ForceModelUpdate = false;
        Assert.False(db.ForceModelUpdate);
    }

    [Fact]
    public void TypedReading()
    {
        using var db = Db();
        db.ExecSQL("create table typed (i int, b bigint, s smallint, t tinyint, f real, d float, m money, n decimal(10,4), " +
                "txt nvarchar(50), dt datetime, tm time, g uniqueidentifier, bin varbinary(100), bit bit)");
        var guid = Guid.NewGuid();
        object[] values = { -1, 5000000000L, (short)-1, (byte)200, 1.5f, 2.25, 12.3456m, -1.2345m, "text",
                new DateTime(2020, 3, 5, 14, 7, 9, 120), "10:30:15", guid, new byte[] { 1, 2 }, true };
        // Placeholders come from ParamNameSQL and names from ParamName, @p0 to @p13 for the 14
        // values; SqlParameter infers each SQL type from the .NET value, so "10:30:15" goes as
        // text into the time column.
        var command = db.GetCommand("insert into typed values (" + string.Join(", ", values.Select((v, i) => db.ParamNameSQL(i))) + ")");
        for (int i = 0; i < values.Length; i++)
            command.Parameters.Add(new SqlParameter(db.ParamName(i), values[i]));
        db.ExecAndReleaseCommand(command);
        // A second row is null in every column but i.
        db.ExecSQL("insert into typed (i) values (null)");
        command = db.GetCommand("insert into typed (i, bin) values (0, @p0)");
        // A third row differs from the second only by an empty byte array, read back as length "0"
        // rather than "null".
        command.Parameters.Add(new SqlParameter("@p0", new byte[0]));
        db.ExecAndReleaseCommand(command);

        // Rows are told apart by column i: -1 takes the first arm, and both the 0 row and the null
        // row take the second.
        var rows = DataImport.ImportList(db, "typed", import => import.GetInt("i") switch
        {
            -1 => (import.GetInt32(0), import.GetUInt32(0), import.GetInt64(1), import.GetInt16(2), import.GetShort(2), import.GetUInt16(2),
                    import.GetByte(3), import.GetSByte(3), import.GetFloat(4), import.GetSingle(4), import.GetDouble(5), import.GetDecimal(6),
                    import.GetDecimal(7), import.GetString(8), import.GetDateTime(9), import.GetTimeSpan(10), import.GetGuid(11),
                    import.GetBytes(12), import.GetBoolean(13)).ToString(),
            _ => (import.GetInt64(1), import.GetUInt16(2), import.GetSByte(3), import.GetSingle(4), import.GetDouble(5), import.GetDecimal(6),
                    import.GetString(8) ?? "null", import.GetDateTime(9) == Common.DateTimeNull, import.GetTimeSpan(10), import.GetGuid(11),
                    import.GetBytes(12)?.Length.ToString() ?? "null", import.GetBoolean(13)).ToString(),
        }).ToArray();
        // Reading reinterprets values: smallint -1 as ushort is 65535, tinyint 200 as sbyte is 200
        // - 256 = -56, and int -1 as uint is uint.MaxValue; nulls read as 0, false, TimeSpan.Zero,
        // Guid.Empty, Common.DateTimeNull and null strings.
        Assert.Equal(new[]
        {
            (-1, uint.MaxValue, 5000000000L, (short)-1, (short)-1, (ushort)65535, (byte)200, (sbyte)-56, 1.5f, 1.5f, 2.25, 12.3456m, -1.2345m,
                    "text", new DateTime(2020, 3, 5, 14, 7, 9, 120), new TimeSpan(10, 30, 15), guid, new byte[] { 1, 2 }, true).ToString(),
            (0L, (ushort)0, (sbyte)0, 0f, 0.0, 0m, "null", true, TimeSpan.Zero, Guid.Empty, "null", false).ToString(),
            (0L, (ushort)0, (sbyte)0, 0f, 0.0, 0m, "null", true, TimeSpan.Zero, Guid.Empty, "0", false).ToString(),
        }, rows);

        using (var structure = new DataImport(db, DataImport.Modes.TableStructure, "typed"))
        {
            // TableStructure mode yields no rows, only the columns: their names in table order and
            // the .NET type each maps to.
            Assert.False(structure.Read());
            var fields = structure.GetFields().Rows.Cast<DataRow>();
            Assert.Equal("i b s t f d m n txt dt tm g bin bit", string.Join(" ", fields.Select(f => f["ColumnName"])));
            Assert.Equal(new[] { typeof(int), typeof(long), typeof(short), typeof(byte), typeof(float), typeof(double), typeof(decimal), typeof(decimal),
                    typeof(string), typeof(DateTime), typeof(TimeSpan), typeof(Guid), typeof(byte[]), typeof(bool) }, fields.Select(f => f["DataType"]));
        }
        // The count(*) column is expected to read as int, not long.
        using (var structure = new DataImport(db, DataImport.Modes.SQLStructure, "select txt, count(*) as n from typed group by txt"))
            Assert.Equal(new object[] { typeof(string), typeof(int) }, structure.GetFields().Rows.Cast<DataRow>().Select(f => f["DataType"]));
        using (var import = new DataImport(db, DataImport.Modes.SQL, "select txt from typed where g = @p0", null, Param(db, 0, FieldType.Guid, guid)))
        {
            Assert.True(import.Read());
            Assert.Equal("text", import.GetString("txt"));
        }
        // Descending order puts "text" first, as nulls sort lowest in SQLite just as in SQL
        // Server.
        Assert.Equal("text", db.GetColumnContent("select txt from typed order by txt desc", "txt").First());
        Assert.Equal(0, db.ConnectionsInUse);
    }

    [Fact]
    public void GeneratedImportCode()
    {
        using var db = Db();
        db.ExecSQL("create table item (ID int, skip nvarchar(10), class nvarchar(50), price decimal(10,2), added datetime)");
        db.ExecSQL("create view itemview as select class, price from item");
        // Keeps only tables and views whose names start with "item", minus the column skip, so
        // other tables in the database, such as patients, stay out of the code.
        Func<string, string, bool> filter = (source, column) => source.StartsWith("item") && column != "skip";

        var code = DataImport.GenerateImportClassCode("Generated", db, filter, DataImport.GenerateMode.Tables | DataImport.GenerateMode.Views);
        Assert.Contains("namespace Generated", code);
        Assert.Contains("using ALBELOR.Data2;", code);
        Assert.DoesNotContain("skip", code);
        Assert.DoesNotContain("patients", code);
        // Column ID becomes property ID_ and class becomes the escaped identifier @class, while
        // the generated SQL and GetOrdinal calls keep the column names as they are.
        foreach (var line in new[] { "public partial record item{", "public Int32 ID_ { get; set; }", "public String @class { get; set; }",
                "public Decimal price { get; set; }", "public DateTime added { get; set; }", "ID_ = import.GetInt32(import.Reader.GetOrdinal(\"ID\"));",
                "@class = import.GetString(import.Reader.GetOrdinal(\"class\"));", "added = import.GetDateTime(import.Reader.GetOrdinal(\"added\"));",
                "public const string SQLSelect=\"SELECT [ID], [class], [price], [added] FROM [item]\";",
                "public item[] item;", "item = ALBELOR.Data2.DataImport.ImportList( db, \"item\", imp => new item(imp) ).ToArray();",
                "public partial record itemview{", "price = import.GetDecimal(import.Reader.GetOrdinal(\"price\"));", "public itemview[] itemview;" })
            Assert.Contains(line, code);

        // Persistable output adds the Workspace class and the constructors; without the Views
        // flag, the view is left out.
        var persistable = DataImport.GenerateImportClassCode("Generated", db, filter, DataImport.GenerateMode.Tables | DataImport.GenerateMode.Persistable);
        foreach (var line in new[] { "[Persistable]", "public partial class Workspace : ALBELOR.Persist.Workspace",
                "using ( DataImport import = new ALBELOR.Data2.DataImport( db, DataImport.Modes.Table, \"item\" ) )", "new item( this, import );",
                "public item( Workspace ws ) {}", "public item( Workspace ws, DataImport import ) : this( ws )" })
            Assert.Contains(line, persistable);
        Assert.DoesNotContain("itemview", persistable);

        using (var import = new DataImport(db, DataImport.Modes.SQLStructure, "select price from item"))
            Assert.Contains("SQLSelect=\"select price from item\";", import.GenerateClass("select price from item", "Prices", false, DataImport.Modes.SQLStructure));
        // A select passed in is emitted with its text as SQLSelect, here with no filter and no
        // generate flags.
        Assert.Contains("SQLSelect=\"select price from item\";", DataImport.GenerateImportClassCode("Generated", db, null, 0, new[] { "select price from item" }));
        Assert.Throws<Exception>(() => DataImport.GenerateImportClassCode("Generated", db, filter, DataImport.GenerateMode.Tables, new[] { "select 1" }));
    }

    [Fact]
    public void SchemaOperations()
    {
        using var db = Db();
        db.ExecSQL("create table one (id int)");
        db.ExecSQL("create view oneview as select id from one");
        // Four tables besides "one" exist already in the new database, and the view is listed
        // apart from them.
        Assert.Equal(new[] { "instances", "one", "patients", "series", "studies" }, db.TableList.Order());
        Assert.Equal(new[] { "oneview" }, db.ViewList);
        Assert.True(db.TableExists("one"));
        Assert.False(db.TableExists("oneview"));
        db.RenameTable("one", "two");
        Assert.True(db.TableExists("two"));
        Assert.False(db.TableExists("one"));
        db.DropTable("two");
        Assert.False(db.TableExists("two"));
        // Dropping a table that is already gone must not throw.
        db.DropTable("two");
        db.Clear();
        // Clear removes every table, including the four that came with the database.
        Assert.Empty(db.TableList);
        Assert.Equal(0, db.ConnectionsInUse);
    }

    [Fact]
    public void ServerFacts()
    {
        using var db = Db();
        Assert.InRange(db.GetCurrentDateTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        Assert.Equal(_StandIn.Server + "." + nameof(ServerFacts), db.GetShortDbName());
        Assert.Equal($"Server={_StandIn.Server};Database={nameof(ServerFacts)};Trusted_Connection=False;UID=sa", db.DisplayDSN);
        // From Password on, everything is dropped: Database=d, which comes after Password, is
        // missing from the result, while without Password it stays.
        Assert.Equal("Server=s", new SqlDatabase("Server=s;Password=x;Database=d").DisplayDSN);
        Assert.Equal("Server=s;Database=d", new SqlDatabase("Server=s;Database=d").DisplayDSN);
    }

    [Fact]
    public void SqlTextHelpers()
    {
        var db = new SqlDatabase("s", "d", null, null);
        Assert.Equal("Server=s;Database=d;Trusted_Connection=True;", db.DSN);
        Assert.Equal("Server=s;Database=d;Trusted_Connection=False;UID=u;PWD=p", SqlDatabase.SqlDsn("s", "d", "u", "p"));
        Assert.Equal("'O''Brien'", db.SQLString("O'Brien"));
        Assert.Equal("N'2020-03-05T14:07:09.123'", db.SQLDate(new DateTime(2020, 3, 5, 14, 7, 9, 123)));
        // Dates before 1900 come out as 1900-01-01, in both the full and the short form.
        Assert.Equal("N'1900-01-01T00:00:00.000'", db.SQLDate(new DateTime(1800, 1, 1)));
        Assert.Equal("N'1900-01-01'", db.SQLDateShort(new DateTime(1800, 1, 1)));
        Assert.Equal("N'2020-03-05'", db.SQLDateShort(new DateTime(2020, 3, 5, 14, 7, 9)));
        Assert.Equal("select * from [dbo].[t]", db.SQLSelectAll("t"));
        Assert.Equal("@p3", db.ParamNameSQL(3));
        var nl = Environment.NewLine;
        Assert.Equal($"set IDENTITY_INSERT [dbo].[t] ON;{nl}insert x;{nl}set IDENTITY_INSERT [dbo].[t] OFF;{nl}", db.IdentSQL("t", "insert x"));
    }

    [Fact]
    public void ParametersAndParameterHelper()
    {
        var db = new SqlDatabase("Server=s;Database=d");
        var types = new Dictionary<string, SqlDbType>
        {
            [FieldType.Bool] = SqlDbType.SmallInt, [FieldType.Id] = SqlDbType.Int, [FieldType.Auto] = SqlDbType.Int, [Database.ALBELORVersionType] = SqlDbType.Int,
            [FieldType.String] = SqlDbType.NVarChar, [FieldType.Short] = SqlDbType.SmallInt, [FieldType.Money] = SqlDbType.Money,
            [FieldType.Decimal] = SqlDbType.Decimal, [FieldType.Text] = SqlDbType.NText, [FieldType.Double] = SqlDbType.Float,
            [FieldType.Float] = SqlDbType.Real, [FieldType.DateTime] = SqlDbType.DateTime, [FieldType.Byte] = SqlDbType.TinyInt,
            [FieldType.Guid] = SqlDbType.UniqueIdentifier,
        };
        foreach (var (type, sqlType) in types)
        {
            var parameter = (SqlParameter)db.GetParameter(2, type, false);
            // Each FieldType maps to its SqlDbType, and every parameter at position 2 is named
            // "@p2" and expected to be nullable.
            Assert.Equal((sqlType, "@p2", true), (parameter.SqlDbType, parameter.ParameterName, parameter.IsNullable));
        }
        var dec = (SqlParameter)db.GetParameter(0, FieldType.Decimal, true);
        // A Decimal parameter gets precision 28 and scale 8.
        Assert.Equal((28, 8, false), (dec.Precision, dec.Scale, dec.IsNullable));
        // GetParameter is expected to throw DatabaseException for FieldType.Bytes.
        Assert.Throws<Database.DatabaseException>(() => db.GetParameter(0, FieldType.Bytes, true));

        var p = new SqlParameter();
        var early = new DateTime(1800, 1, 1);
        ParameterHelper.SetDatetime(p, early);
        // SetDatetime raises a date before MinDateTime to MinDateTime; SetDatetimeNull turns such
        // a date into DBNull but keeps MinDateTime itself.
        Assert.Equal(ParameterHelper.MinDateTime, p.Value);
        ParameterHelper.SetDatetimeNull(p, early);
        Assert.Equal(DBNull.Value, p.Value);
        ParameterHelper.SetDatetimeNull(p, ParameterHelper.MinDateTime);
        Assert.Equal(ParameterHelper.MinDateTime, p.Value);
        ParameterHelper.SetString(p, null);
        // Null strings become "" with SetString and DBNull with SetStringNull.
        Assert.Equal("", p.Value);
        ParameterHelper.SetStringNull(p, null);
        Assert.Equal(DBNull.Value, p.Value);
        ParameterHelper.SetObject(p, null);
        // SetObject turns null into 0, keeps an int and gives DBNull for a string; SetObjectNull
        // turns null into DBNull.
        Assert.Equal(0, p.Value);
        ParameterHelper.SetObject(p, 7);
        Assert.Equal(7, p.Value);
        ParameterHelper.SetObject(p, "x");
        Assert.Equal(DBNull.Value, p.Value);
        ParameterHelper.SetObjectNull(p, null);
        Assert.Equal(DBNull.Value, p.Value);
    }

    [Fact]
    public void DataSourceNames()
    {
        var dsn = new DataSourceName("Provider=X;Data Source=|DataDirectory|db.mdb;Flag");
        // Keys match regardless of case, and a missing key reads as null.
        Assert.Equal("|DataDirectory|db.mdb", dsn["DATA SOURCE"]);
        Assert.Equal("db.mdb", dsn.FilePath);
        Assert.Null(dsn["missing"]);
        dsn["Provider"] = "Y";
        // The rebuilt DSN has lower-case keys, keeps the values as given, and keeps the bare Flag
        // entry as "flag".
        Assert.Equal("provider=Y;data source=|DataDirectory|db.mdb;flag", dsn.DSN);
        var built = new DataSourceName();
        built["Server"] = "s";
        Assert.Equal("server=s", built.DSN);
        Assert.True(DataSourceName.IsDSN(dsn.DSN));
        Assert.False(DataSourceName.IsDSN("/data/db.mdb"));
        Assert.Equal("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=x.mdb;Jet OLEDB:Database Locking Mode=1", DataSourceName.JetDsn("x.mdb"));
    }

    /// <summary>
    /// Records the DSN of each Create call instead of creating a file, so the test can see which
    /// paths were created.
    /// </summary>
    class FileDatabase : SqlDatabase
    {
        public static readonly List<string> Created = new List<string>();

        public FileDatabase(string dsn) : base(dsn) { }

        public override void Create() => Created.Add(DSN);
    }

    [Fact]
    public void FileDatabasesOpenOrCreate()
    {
        // Database.FromPathOrDSN is replaced, so every opened database is a FileDatabase.
        Database.FromPathOrDSN = path => new FileDatabase(path);
        var existing = Path.GetTempFileName();
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        Assert.Equal(existing, Database.OpenOrCreateFileDatabase(existing).DSN);
        Database.OpenOrCreateFileDatabase("Data Source=|DataDirectory|" + existing);
        // An existing file, given either as a path or as a Data Source with |DataDirectory|, is
        // opened without Create.
        Assert.Empty(FileDatabase.Created);
        Database.OpenOrCreateFileDatabase(missing);
        Database.OpenOrCreateFileDatabase("Data Source=|DataDirectory|" + missing);
        // A missing file is created once for each form, and Created records the DSN as it was
        // passed in.
        Assert.Equal(new[] { missing, "Data Source=|DataDirectory|" + missing }, FileDatabase.Created);
        Assert.Throws<ArgumentNullException>(() => Database.OpenOrCreateFileDatabase(null));
        File.Delete(existing);
    }
}
