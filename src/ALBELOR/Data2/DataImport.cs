/*
 * Wraps a data reader that Database opens for one table or SQL query, and offers typed getters
 * that turn database NULL into a default value. It also generates C# source for record types and a
 * loader from a database schema. The constructor opens the reader at once, so Read and the getters
 * work until Dispose hands the reader and its command back. GenerateImportClassCode opens a
 * structure-only instance per table, view or query and calls GenerateClass on it, which passes
 * each schema row through GenerateFieldForRow under the column filter. It then joins the records
 * with an ImportDatabase method that reads rows back at run time.
 */
namespace ALBELOR.Data2
{
using System.Collections; 
using System.Collections.Generic;
using System.Data;
using System.Text;
using System;
using System.Diagnostics;
using System.IO;

///<summary>sql import data access.</summary>
public class DataImport : IDisposable
{
    /// <summary>
    /// Database that opened the reader and must release it together with _Command.
    /// </summary>
    Database _Database;
    IDbCommand _Command;
    /// <summary>
    /// Null after Dispose; every getter dereferences it, so none may be called after disposal.
    /// </summary>
    IDataReader _Reader;

    public IDataReader Reader => _Reader;
    /// <summary>
    /// Predicate over (table or query, column name) that decides which columns GenerateFieldForRow
    /// emits.
    /// </summary>
    Func<string, string, bool> _Filter;

    /// <summary>
    /// Hands the reader and command back to the database once and clears both, so a second Dispose
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if ( _Reader != null )
        {
            _Database.ReleaseReader( _Reader, _Command );
            _Reader = null;
            _Command = null;
        }
    }

    public DataImport( Database database, Modes mode, string name, Func<string, string, bool> filter = null, params IDbDataParameter[] parameters )
    {
        _Database = database;

        // A null filter becomes an accept-all predicate, so later calls never have to null-check
        // it.
        if ( filter == null )
            filter = ( t, c ) => true;
        _Filter = filter;
        string sql = null;
        switch ( mode )
        {
            case Modes.Table:
                sql = database.SQLSelectAll( name );
                break;
            case Modes.TableStructure:
                // The always-false condition returns no rows, but the reader still carries the
                // column schema that GetFields reads.
                sql = database.SQLSelectAll( name ) + " where 1=0";
                break;
            case Modes.SQL:
                sql = name;
                break;
            // Opens the same way as SQL; GenerateClass checks for this mode to keep the query text
            // unchanged as its SQLSelect constant.
            case Modes.SQLStructure:
                sql = name;
                break;
        }
        // The command created for the reader comes back through out and is kept so Dispose can
        // release it.
        _Reader = database.GetReader( sql, out _Command, parameters );
    }

    /// <summary>
    /// Returns false after the last row; the getters read the current row, so this must be called
    /// before the first getter.
    /// </summary>
    public bool Read()
    {
        return _Reader.Read();
    }

    /// <summary>
    /// One row per result column, with ColumnName and DataType among its columns, as
    /// GenerateFieldForRow reads them.
    /// </summary>
    public DataTable GetFields()
    {
        return _Reader.GetSchemaTable();
    }

    /// <summary>
    /// Each name overload resolves the ordinal and defers to the int overload, which returns a
    /// default instead of throwing on NULL.
    /// </summary>
    public sbyte GetSByte( string field )
    {
        return GetSByte( _Reader.GetOrdinal( field ) );
    }

    public sbyte GetSByte( int idx )
    {
        // Reads an unsigned byte and casts it, so a stored 200 comes back as -56 in the default
        // unchecked context; NULL gives 0.
        return !_Reader.IsDBNull( idx )
            ? (sbyte)(_Reader.GetByte( idx ))
            : (sbyte)0;
    }

    public int GetInt( string field )
    {
        return GetInt( _Reader.GetOrdinal( field ) );
    }

    public int GetInt( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetInt32( idx )
            : 0;
    }

    public short GetInt16( string field )
    {
        return GetInt16( _Reader.GetOrdinal( field ) );
    }

    public short GetInt16( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetInt16( idx )
            : (short)(0);
    }

    public ushort GetUInt16( string field )
    {
        return GetUInt16( _Reader.GetOrdinal( field ) );
    }

    public ushort GetUInt16( int idx )
    {
        // The signed 16-bit value is cast, so -1 comes back as 65535 in the default unchecked
        // context.
        return !_Reader.IsDBNull( idx )
            ? (ushort)(_Reader.GetInt16( idx ))
            : (ushort)(0);
    }

    public int GetInt32( string field )
    {
        return GetInt32( _Reader.GetOrdinal( field ) );
    }

    public int GetInt32( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetInt32( idx )
            : 0;
    }

    public uint GetUInt32( string field )
    {
        return GetUInt32( _Reader.GetOrdinal( field ) );
    }

    public uint GetUInt32( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? (uint)(_Reader.GetInt32( idx ))
            : (uint)0;
    }

    public long GetInt64( string field )
    {
        return GetInt64( _Reader.GetOrdinal( field ) );
    }

    public long GetInt64( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetInt64( idx )
            : 0;
    }

    public decimal GetDecimal( string field )
    {
        return GetDecimal( _Reader.GetOrdinal( field ) );
    }

    public decimal GetDecimal( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetDecimal( idx )
            : 0M;
    }

    public float GetFloat( string field )
    {
        return GetFloat( _Reader.GetOrdinal( field ) );
    }

    public float GetFloat( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetFloat( idx )
            : 0f;
    }

    public float GetSingle( string field )
    {
        return GetSingle( _Reader.GetOrdinal( field ) );
    }

    /// <summary>
    /// GenerateFieldForRow builds getter names from the CLR type name, which for float is Single,
    /// so generated loaders call this one.
    /// </summary>
    public float GetSingle( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetFloat( idx )
            : 0f;
    }

    public double GetDouble( string field )
    {
        return GetDouble( _Reader.GetOrdinal( field ) );
    }

    public double GetDouble( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetDouble( idx )
            : 0.0;
    }

    public string GetString( string field )
    {
        return GetString( _Reader.GetOrdinal( field ) );
    }

    public string GetString( int idx )
    {
        // NULL yields null here, not an empty string.
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetString( idx )
            : null;
    }

    public byte GetByte( string field )
    {
        return GetByte( _Reader.GetOrdinal( field ) );
    }

    public byte GetByte( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetByte( idx )
            : (byte)0;
    }

    public short GetShort( string field )
    {
        return GetShort( _Reader.GetOrdinal( field ) );
    }

    public short GetShort( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetInt16( idx )
            : (short)0;
    }

    public bool GetBoolean( string field )
    {
        return GetBoolean( _Reader.GetOrdinal( field ) );
    }

    public bool GetBoolean( int idx )
    {
        // NULL reads as false; the short-circuit keeps GetBoolean from running on a NULL column.
        return 
            !_Reader.IsDBNull( idx )
            && _Reader.GetBoolean( idx );
    }

    public Guid GetGuid( string field )
    {
        return GetGuid( _Reader.GetOrdinal( field ) );
    }

    public Guid GetGuid( int idx )
    {
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetGuid( idx )
            : System.Guid.Empty;
    }

    public DateTime GetDateTime( string field )
    {
        return GetDateTime( _Reader.GetOrdinal( field ) );
    }

    public DateTime GetDateTime( int idx )
    {
        // NULL maps to the shared Common.DateTimeNull value.
        return !_Reader.IsDBNull( idx )
            ? _Reader.GetDateTime( idx )
            : Common.DateTimeNull;
    }

    public TimeSpan GetTimeSpan( int idx )
    {
        // Conversion is left to the Database subclass; SqlDatabase, for instance, reads through
        // SqlDataReader.GetTimeSpan. NULL gives a zero TimeSpan.
        return !_Reader.IsDBNull( idx )
            ? _Database.GetTimeSpan( _Reader, idx )
            : default(TimeSpan);
    }

    public byte[] GetBytes( int idx )
    {
        if ( _Reader.IsDBNull( idx ) )
            return null;
        // With a null buffer GetBytes returns the field length instead of copying, so the array is
        // sized first; e.g. a 16-byte value gives len 16 and one copy call.
        int len = (int)_Reader.GetBytes( idx, 0, null, 0, 0 );
        byte[] res = new byte[ len ];

        // A non-NULL empty value yields a zero-length array, which keeps it apart from the null
        // returned for NULL.
        if ( len > 0 )
            _Reader.GetBytes( idx, 0, res, 0, len );

        return res;
    }

    ///<summary>Imports each element of the db using the callback given. For each item in sql,
    /// the callback methid is called with the item's field being present.
    /// The results are retunred as a list of type T for the callbacks returned values</summary>
    public static IEnumerable<T> ImportList<T>( Database db, string tableName, Func<DataImport,T> loadFunc )
    {
        // The iterator opens the reader only when enumeration starts, and the using releases it
        // when enumeration ends or the enumerator is disposed, so results must be enumerated fully
        // or disposed.
        using ( var import = new DataImport( db, Modes.Table, tableName ) )
        {
            while ( import.Read() )
            {
                yield return loadFunc( import );
            }
        }
    }

    /// <summary>
    /// Suffix that Type.Name carries for arrays, e.g. Byte[].
    /// </summary>
    const string ArraySuffix = "[]";
    public static string GenerateImportClassCode( string nameSpace, Database db, Func<String, string, bool> filter, GenerateMode generateMode = GenerateMode.Tables | GenerateMode.Persistable, IEnumerable<string> selectSQL = null )
    {
        // code collects the records, loadCode the ImportDatabase body, classNonDef the array
        // fields that only non-persistable output declares.
        StringBuilder code = new StringBuilder();
        StringBuilder loadCode = new StringBuilder();
        StringBuilder classNonDef = new StringBuilder();
        loadCode.Append( @"
public void ImportDatabase( Database db, Func<Type, bool> filter = null )
{
    if ( filter == null )
        filter = ( Type type ) => true;
" );
        // Table-level checks call the filter with a null column name, so a custom filter must
        // accept null there.
        if ( filter == null )
            filter = ( string x, string y ) => true;
        Modes mode = Modes.TableStructure;
        List<string> tableNames = new List<string>();
        if ( generateMode.HasFlag( GenerateMode.Tables ) )
            tableNames.AddRange( db.TableList );
        if ( generateMode.HasFlag( GenerateMode.Views ) )
            tableNames.AddRange( db.ViewList );
        // Explicit queries replace the table and view lists; if Tables or Views has filled the
        // list this throws, and the default generateMode includes Tables.
        if ( selectSQL != null )
        {
            if ( tableNames.Count > 0 )
                throw new Exception( "cannot mix explicit sources and implicit generatemodes for tables/views" );
            tableNames.AddRange( selectSQL );
            mode = Modes.SQL;
        }
        // Persistable is independent of the source flags and switches both the record shape and
        // the Workspace template.
        bool persistable = ( generateMode & GenerateMode.Persistable ) != 0;
        foreach ( string sqlSource in tableNames )
        {

            if ( filter( sqlSource, null ) )
            {
                String importclass = null;
                // Dots become double underscores before the keyword check, e.g. dbo.Orders gives
                // dbo__Orders.
                var className = SafeCSharpName( sqlSource.Replace( ".", "__" ) );
                try
                {
                    // Table and view sources open in TableStructure mode, so no rows are fetched,
                    // while queries run as given; the filter is passed on so GenerateClass drops
                    // rejected columns.
                    using ( var import = new DataImport( db, mode, sqlSource, filter ) )
                    {
                        // mixin the tableschema import in the normal import
                        importclass = Environment.NewLine + import.GenerateClass( sqlSource, className, persistable, mode == Modes.SQL ? Modes.SQLStructure : Modes.Table );

                        // The leading newline lets this indent every generated line, the first
                        // included, one tab deeper inside the namespace.
                        importclass = importclass.Replace( Environment.NewLine, Environment.NewLine + "\t" );
                    }
                }
                catch ( Exception e )
                {
                    // A failing source is reported to the trace and as a comment in the output,
                    // and generation goes on; importclass stays null, so no loader is emitted for
                    // it.
                    var msg = "cannot generate import class for table " + sqlSource + ": " + e.Message;
                    Trace.WriteLine( msg );
                    code.AppendLine( $"/* {msg} */" );
                }
                if ( importclass != null )
                {
                    // Persistable loaders construct one record per row with the workspace, while
                    // the other template fills a public array field, declared through classNonDef,
                    // via ImportList.
                    string importcode
                    = persistable
                    ? @"#region __classname__
if ( filter( typeof( __classname__ ) ) )
{
    Trace.WriteLine(""import __tablename__"");
    using ( DataImport import = new ALBELOR.Data2.DataImport( db, DataImport.Modes.Table, ""__tablename__"" ) )
        while ( import.Read() )
            new __classname__( this, import );
}
#endregion
"
                    : @"#region __classname__
if ( filter( typeof( __classname__ ) ) )
{
    Trace.WriteLine(""import __tablename__"");
    __classname__ = ALBELOR.Data2.DataImport.ImportList( db, ""__tablename__"", imp => new __classname__(imp) ).ToArray();
}
#endregion
";
                    // Substitutes the source text and the class name into the chosen template.
                    loadCode.Append(
                        importcode
                        .Replace( "__tablename__", sqlSource )
                        .Replace( "__classname__", className )
                    );
                    if ( !persistable )
                        classNonDef.AppendLine( $"\tpublic {className}[] {className};" );
                    code.Append( importclass );
                }
            }
        }
        // Closes the namespace opened in classcode, since the records are appended after the
        // Workspace class.
        code.Append( "}\n" );
        loadCode.AppendLine( "}" );
        // Two tabs place the ImportDatabase body inside the Workspace class within the namespace.
        var loadcode = loadCode.ToString().Replace( Environment.NewLine, Environment.NewLine + "\t\t" );
        StringBuilder classcode = new StringBuilder();
        classcode.Append( @"namespace " + nameSpace + @"
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using ALBELOR.Data2;
" );
        // Persistable output derives Workspace from ALBELOR.Persist.Workspace, with a constructor
        // passing null as the middle base argument; otherwise Workspace is a plain partial class
        // holding the array fields.
        if ( persistable )
        {
            classcode.Append( @"
    using ALBELOR.Persist;

    public partial class Workspace : ALBELOR.Persist.Workspace
    {
        public Workspace( string file, bool readOnly )
            : base(file, null, readOnly)
        {
        }

        protected override void Init()
        {
            base.Init();
        }

" + loadcode + @"

    }
" );
        }
        else
        {
            classcode.Append( @"
    public partial class Workspace
    {
" + classNonDef.ToString() + loadcode + @"
    }
");
        }

        classcode.Append( code );
        return classcode.ToString();
    }

    /// <summary>
    /// Moves an existing file aside to the first unused numbered name, e.g. data.db becomes
    /// data.db.1.bak, or data.db.2.bak if that exists; a missing file is left alone.
    /// </summary>
    static void MakeBackup( string filename )
    {
        if ( File.Exists( filename ) )
        {
            int cnt = 0;
            string bak;
            do
            {
                bak = filename + "." + ( ++cnt ).ToString() + ".bak";
            } while ( File.Exists( bak ) );
            File.Move( filename, bak );
        }
    }

    /// <summary>
    /// Prefixes only the eleven listed words with @ so they can serve as identifiers; matching is
    /// case-sensitive, so Class passes unchanged.
    /// </summary>
    static string SafeCSharpName( string name )
    {
        switch ( name )
        {
            case "event":
            case "class":
            case "record":
            case "public":
            case "struct":
            case "protected":
            case "private":
            case "virtual":
            case "void":
            case "enum":
            case "override":
                return "@" + name;
            default:
                return name;
        }
    }

    /// <summary>
    /// Reads the columns from GetFields on this instance's open reader, so the reader must hold the
    /// result for sqlSource; a null className is derived the same way GenerateImportClassCode
    /// derives it.
    /// </summary>
    public string GenerateClass( string sqlSource, string className = null, bool persistable = true, Modes mode = Modes.Table )
    {
        if ( className == null )
            className = SafeCSharpName( sqlSource.Replace( ".", "__" ) );
        StringBuilder code = new StringBuilder();
        code.AppendLine( "#region " + className );
        // Persistable records take a Workspace in both constructors, and the import constructor
        // chains to the workspace one.
        if ( persistable )
            code.AppendLine( @"[Persistable]" );
        code.AppendLine( $"public partial record {className}{{" );
        StringBuilder loadCode = new StringBuilder();
        if ( persistable )
        {
            loadCode.AppendLine( $"\tpublic {className}( Workspace ws ) {{}}" );
            loadCode.AppendLine( $"\tpublic {className}( Workspace ws, DataImport import ) : this( ws ){Environment.NewLine}\t{{" );
        }
        else
        {
            loadCode.AppendLine( $"\tpublic {className}() {{}}" );
            loadCode.AppendLine( $"\tpublic {className}( DataImport import ){Environment.NewLine}\t{{" );
        }
        DataTable schema = GetFields();
        StringBuilder selectCode = new StringBuilder();
        // A column rejected by the filter is left out of the SELECT list; the loader reads each kept
        // column by name, so it fits both SQLSelect and the select * that ImportDatabase runs.
        foreach ( DataRow row in schema.Rows )
        {
            GenerateFieldForRow( sqlSource, className, code, loadCode, selectCode, row );
        }

        loadCode.AppendLine( "\t}" );
        string select = null;
        // For a query the constant holds the text as given; otherwise it lists the kept columns in
        // their SQLName form, comma-separated, followed by FROM and the source's SQLName.
        if ( mode == Modes.SQLStructure )
            select = sqlSource;
        else
            select = $"SELECT {selectCode} FROM {_Database.SQLName( sqlSource )}";
        code.AppendLine( $"public const string SQLSelect=\"{select}\";" );
        code.Append( loadCode.ToString() );
        code.AppendLine( @"}" );
        code.AppendLine( "#endregion" );
        return code.ToString();
    }

    bool GenerateFieldForRow( string sqlSource, string className, StringBuilder defCode, StringBuilder loadCode, StringBuilder selectCode, DataRow row )
    {
        // ColumnName and DataType are standard columns of the schema table.
        string colname = ( string )row[ "ColumnName" ];
        if ( !_Filter( sqlSource, colname ) )
            return false;
        // Only kept columns reach the select list, with a comma before each one after the first.
        if ( selectCode.Length > 0 )
            selectCode.Append( ", " );
        selectCode.Append( _Database.SQLName( colname ) );
        // A C# member can't share its enclosing type's name, so such a column gets a trailing
        // underscore, as does ID; e.g. column ID becomes property ID_.
        if ( colname == className || colname == "ID" )
            colname += "_";
        else
            colname = SafeCSharpName( colname );
        Type type = ( Type )row[ "DataType" ];
        var fullName = type.FullName;
        // The two MySQL provider types are mapped to CLR types, so that the property type and the
        // getter name exist on DataImport.
        if ( fullName == "MySql.Data.Types.MySqlDateTime" )
            type = typeof( DateTime );
        else if ( fullName == "MySql.Data.Types.MySqlDecimal" )
            type = typeof( decimal );

        string typestr = type.ToString();
        // e.g. System.Int32 becomes Int32 and System.Byte[] becomes Byte[]; types outside System
        // keep their full name.
        if ( typestr.StartsWith( "System." ) )
            typestr = typestr.Substring( "System.".Length );
        string typename = type.Name;
        // Array names become plural getter names: Byte[] gives Bytes, so the loader calls
        // GetBytes.
        if ( typename.EndsWith( ArraySuffix ) )
            typename = typename.Substring( 0, typename.Length - ArraySuffix.Length ) + "s";
        defCode.Append( $"\tpublic {typestr} {colname} {{ get; set; }}\n" );
        // The loader passes an ordinal looked up by the original column name, so it still reads
        // the right column when the property was renamed, and getters without a name overload,
        // such as GetBytes, still resolve.
        loadCode.Append( $"\t\t{colname} = import.Get{typename}(import.Reader.GetOrdinal(\"{row[ "ColumnName" ]}\"));\n" );
        return true;
    }

    /// <summary>
    /// Tables and Views choose the sources and Persistable the output style; they combine with |.
    /// </summary>
    [Flags]
    public enum GenerateMode
    {
        Tables = 1,
        Views = 2,
        Persistable = 4,
    }

    /// <summary>
    /// Table selects all rows and TableStructure the same select with no rows; SQL and SQLStructure
    /// both run the given text.
    /// </summary>
    public enum Modes
    {
        Table,
        SQL,
        TableStructure,
        SQLStructure
    }
}
}
