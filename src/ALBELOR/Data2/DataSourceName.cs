/*
 * Parses a connection string of name=value pairs separated by semicolons into a property
 * collection with lowercased keys, and rebuilds the string after properties change. The two forms
 * are kept lazily: the indexer parses _DSN once, writing a property clears _DSN, and the DSN
 * getter regenerates it from the collection, while setting DSN discards the collection.
 */
namespace ALBELOR.Data2
{
using System;
using System.Collections.Specialized;
using System.Text;

///<summary>
///DataSourceName contains the properties in a DSN string giving access to
///the properties in the DSN and can produce a DSN from the props.
///DSN strings MIGHT appear like this:
///  driver={Sql Server};Server=SERVER;Database=DATABASE;UID=USER;PWD=PASSWORD
///  Provider=Microsoft.Jet.OLEDB.4.0;Data Source=d:\path\test.mdb
///</summary>
public class DataSourceName
{
    const char PropSeparator = ';';
    const char NameValueSeparator = '=';

    NameValueCollection _Properties;
    string _DSN;

    public DataSourceName()
    {
    }

    public static bool IsDSN( string dsn )
    {
        // Any equals sign counts, so a plain file path without one returns false.
        return dsn.Contains( "=" );
    }

    /// <summary>
    /// Lowercased so FilePath can compare it against a lowercased path.
    /// </summary>
    static string _DataDirectoryPrefix = "|DataDirectory|".ToLower();

    /// <summary>Creates a DataSourceName from a dsn string</summary>
    public DataSourceName( string dsn )
    {
        _DSN = dsn;
    }

    /// <summary>Property DataSourceName.dsn</summary>
    public string DSN
    {
        get
        {
            // Regenerated with lowercased keys in collection order, and an empty value writes the
            // name alone, e.g. server=S;trusted.
            if ( _DSN == null && _Properties != null )
            {
                StringBuilder res = new StringBuilder();
                foreach ( string key in _Properties )
                {
                    string value = _Properties[ key ];
                    if ( res.Length > 0 )
                        res.Append( PropSeparator );
                    res.Append( key );
                    if ( value != null
                        && value != string.Empty )
                    {
                        res.Append( NameValueSeparator );
                        res.Append( value );
                    }
                }
                _DSN = res.ToString();
            }

            return _DSN;
        }
        set
        {
            _DSN = value;
            // Clearing the collection makes the next indexer access parse the new string.
            _Properties = null;
        }
    }

    ///<summary>indexed property DataSourceName.item(String)</summary>
    public string this[ string name ]
    {
        get
        {
            BuildProperties();
            // Keys are stored lowercased, so lookups ignore case; a missing name returns null.
            return _Properties[ name.ToLower() ];
        }
        set
        {
            BuildProperties();
            _Properties[ name.ToLower() ] = value;
            // Clears the cached string so DSN rebuilds it with this change.
            _DSN = null;
        }
    }

    public string FilePath
    {
        get
        {
            string path = this[ "Data Source" ];
            // The prefix is stripped whatever its case, e.g. |DataDirectory|\db.mdb gives \db.mdb.
            if ( path.ToLower().StartsWith( _DataDirectoryPrefix ) )
                path = path.Substring( _DataDirectoryPrefix.Length );
            return path;
        }
    }

    ///<summary>Method DataSourceName.buildProperties()</summary>
    void BuildProperties()
    {
        if ( _Properties != null )
            return;

        _Properties = new NameValueCollection();
        if ( _DSN == null )
            return;

        // Each part splits at its first '=' only, so PWD=a=b keeps a=b as the value; a part
        // without '=' gets an empty value.
        String[] props = _DSN.Split( PropSeparator );
        foreach ( string prop in props )
        {
            string name = prop;
            string value = string.Empty;
            int pos = prop.IndexOf( NameValueSeparator );
            if ( pos >= 0 )
            {
                name = prop.Substring( 0, pos );
                value = prop.Substring( pos + 1 );
            }
            // Add keeps duplicate names, and reading such a key returns its values joined by
            // commas.
            _Properties.Add( name.ToLower(), value );
        }
    }

    /// <summary>return a dsn for an access mdb file, with connection pooling enabled.</summary>
    public static string JetDsn( string mdb )
    {
        return JetDsn( mdb, true );
    }

    public static string JetDsn( string mdb, bool connpool )
    {
        return "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdb
        + ";Jet OLEDB:Database Locking Mode=1";
    }

}
}
