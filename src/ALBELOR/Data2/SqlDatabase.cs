/*
 * Implements the Database operations for SQL Server through SqlClient: connection strings,
 * connections, commands and typed parameters, plus T-SQL for renames, drops, existence checks and
 * identity inserts. A command either opens on a connection from GetConnection or joins a given
 * transaction and its connection. Clear reads table names through a DataImport and drops each
 * through DropTable.
 */
namespace ALBELOR.Data2 {
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

/// SQL DB class
public class SqlDatabase : Database {
    public const string InsertProcPrefix = "Insert_";

    /// <summary>
    /// Sets the SQL suffix that selects the identity generated in the current scope, and the dbo
    /// schema prefix for object names.
    /// </summary>
    void Init() {
        InsideIdentity = "; select SCOPE_IDENTITY()";
        ObjectPrefix = "[dbo].";
    }

    ///<summary>Constructs a new sql database from a datasource name</summary>
    public SqlDatabase( string dsn ) {
        Init();
        DSN = dsn;
    }

    ///<summary>Constructs a new sql database from a datasource name</summary>
    public SqlDatabase( string server, string dbname, string user, string pwd ) {
        Init();
        DSN = SqlDsn( server, dbname, user, pwd );
    }

    protected override bool IsDatabaseException( Exception ex ) {
        return ex is SqlException || base.IsDatabaseException( ex );
    }

    ///<summary>returns a connection string for the sql database for the specified server, db, username and password</summary>
    public static string SqlDsn( string server, string database, string user, string pwd ) {
        // A null user selects Windows authentication, e.g.
        // Server=S;Database=D;Trusted_Connection=True; otherwise UID and PWD follow
        // Trusted_Connection=False.
        string dsn = "Server=" + server
        + ";Database=" + database
        + ";Trusted_Connection=";
        if ( user == null )
            dsn += "True;";
        else
            dsn += "False;UID=" + user + ";PWD=" + pwd;
        return dsn;
    }

    /// <summary>
    /// Throws InvalidCastException for a reader that is not a SqlDataReader.
    /// </summary>
    public override TimeSpan GetTimeSpan( IDataReader reader, int index ) {
        // A SQL Server time column comes back from SqlClient as a TimeSpan.
        return ( ( SqlDataReader ) reader ).GetTimeSpan( index );
    }

    public override DateTime GetCurrentDateTime() {
        // Uses the server's clock, not the local one, and unboxes the result directly as DateTime.
        return ( DateTime ) ExecSQLScalar( "select GETDATE() as [CurrentDateTime]" );
    }

    protected override IDbConnection NewConnection() {
        return new SqlConnection( DSN );
    }

    public override IDbCommand GetCommand( string sql, IDbTransaction trans ) {
        // A null statement returns null without counting an open command.
        if ( sql == null )
            return null;
        ++OpenCommandCount;
        SqlCommand comm = new SqlCommand( sql );
        // Without a transaction the command takes a connection from GetConnection; with one it
        // uses the transaction's connection and is enlisted, which SqlClient requires on a
        // connection with a pending transaction.
        if ( trans == null )
            comm.Connection = ( SqlConnection ) GetConnection();
        else {
            comm.Connection = ( SqlConnection ) trans.Connection;
            comm.Transaction = ( SqlTransaction ) trans;
        }
        return comm;
    }

    public override IDbDataParameter GetParameter( int i, string datatype, bool required ) {
        SqlDbType st;
        // Bool and Short both map to SmallInt, Id and Auto to Int, Double to Float and Float to
        // Real; an unlisted type throws DatabaseException.
        switch ( datatype ) {
            case FieldType.Bool:
                st = SqlDbType.SmallInt;
                break;
            case FieldType.Id:
            case FieldType.Auto:
            case ALBELORVersionType:
                st = SqlDbType.Int;
                break;
            case FieldType.String:
                st = SqlDbType.NVarChar;
                break;
            case FieldType.Short:
                st = SqlDbType.SmallInt;
                break;
            case FieldType.Money:
                st = SqlDbType.Money;
                break;
            case FieldType.Decimal:
                st = SqlDbType.Decimal;
                break;
            case FieldType.Text:
                st = SqlDbType.NText;
                break;
            case FieldType.Double:
                st = SqlDbType.Float;
                break;
            case FieldType.Float:
                st = SqlDbType.Real;
                break;
            case FieldType.DateTime:
                st = SqlDbType.DateTime;
                break;
            case FieldType.Byte:
                st = SqlDbType.TinyInt;
                break;
            case FieldType.Guid:
                st = SqlDbType.UniqueIdentifier;
                break;
            default:
                throw new DatabaseException( "Unknown SQL param type: " + datatype );
        }
        SqlParameter par = new SqlParameter( ParamName( i ), st );
        par.IsNullable = !required;
        // Decimal parameters get precision 28 and scale 8 from Field, allowing up to 20 digits
        // before the point.
        if ( st == SqlDbType.Decimal ) {
            par.Precision = Field.DefaultPrecision;
            par.Scale = Field.DefaultScale;
        }
        return par;
    }

    public override void RenameTable( string oldname, string name ) {
        // Single quotes are doubled inside the literals, e.g. a'b becomes a''b.
        ExecSQL( "exec sp_rename '" + oldname.Replace( "'", "''" ) + "' , '" + name.Replace( "'", "''" ) + "'" );
    }

    string SetIdInsertSQL( string table, bool on ) {
        string set = on ? " ON" : " OFF";
        return "set IDENTITY_INSERT " + SQLPrefixTableName( table ) + set + ";" + Environment.NewLine;
    }

    /// <summary>
    /// Wraps sql so explicit values can be written to an identity column: the ON statement, sql,
    /// then the OFF statement, each ending its own line.
    /// </summary>
    public override string IdentSQL( string table, string sql ) {
        return SetIdInsertSQL( table, true ) + sql + ";" + Environment.NewLine + SetIdInsertSQL( table, false );
    }

    public override void DropTable( string name ) {
        string fullname = SQLPrefixTableName( name );
        // Drops only when the prefixed name resolves to a user table, so a missing table raises no
        // error.
        ExecSQL( "if exists (select * from sysobjects where id = object_id(N'" + fullname.Replace( "'", "''" ) + "') and OBJECTPROPERTY(id, N'IsUserTable') = 1) drop table " + fullname );
    }

    public override bool TableExists( string tab ) {
        object ret = ExecSQLScalar( "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME='" + tab.Replace( "'", "''" ) + "'" );
        // Matches TABLE_NAME in any schema; COUNT(*) comes back as a boxed int.
        return ret != null && ( int ) ret != 0;
    }

    public override void Clear() {
        // Drops every base table listed in INFORMATION_SCHEMA, calling DropTable for each row
        // while the reader is still open.
        using ( DataImport import = new DataImport( this, DataImport.Modes.SQL, "select TABLE_NAME from INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'" ) ) {
            while ( import.Read() ) {
                string table = import.GetString( 0 );
                DropTable( table );
            }
        }
    }

    public override string GetShortDbName() {
        DataSourceName dsn = new DataSourceName( DSN );
        // DataSourceName lowercases keys, so these match Server= and Database= in any case; e.g.
        // Server=S;Database=D gives S.D.
        string server = dsn[ "server" ];
        string db = dsn[ "database" ];
        return server + "." + db;
    }

    ///<summary>Enums the procmode.</summary>
    enum ProcModes {
        Param,
        Name,
        Value
    }
}
}
