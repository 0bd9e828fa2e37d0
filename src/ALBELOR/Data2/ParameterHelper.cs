/*
 * Stores .NET values into provider parameters, replacing null or pre-1900 dates with a fixed
 * default in the plain setters, or with DBNull in the Null variants.
 */
namespace ALBELOR.Data2 {
using System;
using System.Data;
using System.Diagnostics;

///<summary>Parameter helper methods to retreive from database implementations.</summary>
public class ParameterHelper {

    /// <summary>
    /// Lower bound for dates, e.g. DateTime.MinValue is written as 1900-01-01 by SetDatetime and as
    /// DBNull by SetDatetimeNull.
    /// </summary>
    public static DateTime MinDateTime = new DateTime( 1900, 1, 1 );

    ///<summary>set a nonnullable datetime parameter.</summary>
    public static void SetDatetime( IDataParameter par, DateTime val ) {
        if ( val < MinDateTime )
            par.Value = MinDateTime;
        else
            par.Value = val;
    }

    public static void SetDatetimeNull( IDataParameter par, DateTime val ) {
        if ( val < MinDateTime )
            par.Value = DBNull.Value;
        else
            par.Value = val;
    }

    public static void SetString( IDataParameter par, string val ) {
        par.Value = val ?? string.Empty;
    }

    public static void SetStringNull( IDataParameter par, string val ) {
        if ( val == null )
            par.Value = DBNull.Value;
        else
            par.Value = val;
    }

    /// <summary>
    /// Shared across all calls, so at most ten unsupported-object warnings reach the trace.
    /// </summary>
    static int objectwritewarnings = 10;

    public static void SetObject( IDataParameter par, object val ) {
        // A null writes 0, an int passes through, and any other value becomes DBNull.
        if ( val == null ) {
            par.Value = 0;
        } else if ( val is int ) {
            par.Value = val;
        } else {
            par.Value = DBNull.Value;
            if ( objectwritewarnings > 0 ) {
                --objectwritewarnings;
                Trace.WriteLine( "warning: object write not implemented for " + val );
            }
        }
    }

    public static void SetObjectNull( IDataParameter par, object val ) {
        if ( val == null ) {
            par.Value = DBNull.Value;
        } else
            SetObject( par, val );
    }
}
}
