/*
 * Abstract base for a database provider. It pools open connections, runs SQL through commands and
 * stores named settings in a property table. GetConnection and ReleaseConnection share
 * _ConnectionList, which holds every connection opened, and _ConnectionPool, which holds the idle
 * ones. ReleaseCommand returns a command's connection to the pool only when the command has no
 * transaction. A transaction's connection goes back on CommitTransaction or RollbackTransaction.
 * Subclasses supply connections, commands, parameters and dialect details, and the static
 * FromPathOrDSN factory must be assigned before OpenOrCreateFileDatabase runs.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Security;
using System.Linq;

namespace ALBELOR.Data2
{
	public abstract class Database : IDisposable
	{
		public bool TableNameWithSchema = false;
		/// <summary>
		/// Isolation level that BeginTransaction uses for every transaction it starts.
		/// </summary>
		public IsolationLevel WriteIsolationLevel = IsolationLevel.Serializable;
		public bool SupportsCommandTimeout = true;
		/// <summary>
		/// -1 means no default, so SetTimeout leaves a command's own timeout alone unless this or
		/// the per-call value is non-negative.
		/// </summary>
		public int CommandTimeOut = -1;

		/// <summary>
		/// Every connection this instance has opened, idle or checked out; ConnectionsInUse and
		/// ClearConnections rely on it containing everything in the pool.
		/// </summary>
		private List<IDbConnection> _ConnectionList = new List<IDbConnection>();
		/// <summary>
		/// Idle open connections waiting for reuse; this queue is also the lock object for pool
		/// operations.
		/// </summary>
		private Queue<IDbConnection>    _ConnectionPool = new Queue<IDbConnection>();

		public string DSN;
		public string InsideIdentity;
		public string OutsideIdentity;
		public bool DoLog;

		public bool Positional;
		public bool WithPrimary;
		public bool BoxedJoin;

		public string ObjectPrefix;

		public bool FullHistory;

		/// <summary>
		/// Quoting applied by SQLName, so with these defaults table Foo becomes [Foo]; a dialect
		/// can change the prefix and suffix.
		/// </summary>
		public string SQLNamePrefix = "[";
		public string SQLNameSuffix = "]";
		public string ParamNamePrefix = "@";

		/// <summary>
		/// Static, so ExecCommand is serialized across all Database instances, not just this one.
		/// </summary>
		private static object _DbLock = new object();
		public static int OpenCommandCount = 0;

		public class DatabaseException : Exception
		{
			public DatabaseException(string msg) : base(msg) {}
		}

		protected virtual bool IsDatabaseException(Exception ex) { return ex is DatabaseException; }

		/// <summary>
		/// Remove the user password from the DSN
		/// </summary>
		public string DisplayDSN {
			// Cuts the DSN at the first ";password", or failing that ";pwd", found
			// case-insensitively, so "Server=x;Pwd=y" gives "Server=x"; without either the whole
			// DSN is returned.
			get {
				string lcp = DSN.ToLower();
				int pwdindex = lcp.IndexOf(";password");
				if (pwdindex < 0) {
					pwdindex = lcp.IndexOf(";pwd");
				}
				if (pwdindex < 0) {
					pwdindex = DSN.Length;
				}
				return DSN.Substring(0, pwdindex);
			}
		}

		/// <summary>
		/// Takes an idle connection from the pool and reopens it if it was closed, or, when the
		/// pool is empty, opens a new one and records it in _ConnectionList. The caller owns the
		/// result until ReleaseConnection; a connection that still is not open is only traced.
		/// </summary>
		public IDbConnection GetConnection()
		{
			lock( _ConnectionPool ) {
				IDbConnection conn;
				if (_ConnectionPool.Count == 0) {
					conn = NewConnection();
					conn.Open();
					_ConnectionList.Add( conn );

				} else {
					conn = _ConnectionPool.Dequeue();
					if (conn.State != ConnectionState.Open) conn.Open();
					if (conn.State != ConnectionState.Open)
						Trace.WriteLine("connection not open..");
				}

				if (conn.State != ConnectionState.Open)
					Trace.WriteLine("connection not open..");

				return conn;
			}}

		/// <summary>
		/// Queues the connection as idle even when it is closed or has no connection string, which
		/// are only traced; null is ignored.
		/// </summary>
		public void ReleaseConnection( IDbConnection conn )
		{
			if (conn == null) return;

			if (conn.State != ConnectionState.Open) {
				Trace.WriteLine("adding non open connection back to the pool");
			}
			if (conn.ConnectionString == string.Empty || conn.ConnectionString == null) {
				Trace.WriteLine("connectionstring empty in releaseconnection");
			}

			lock( _ConnectionPool ) {
				_ConnectionPool.Enqueue( conn );
			}
		}

		/// <summary>
		/// How many connections are open right now
		/// </summary>
		public int ConnectionsInUse
		{ get {
			// For example, 5 connections opened with 3 idle gives 2 in use.
			return _ConnectionList.Count - _ConnectionPool.Count;
		} }
		/// <summary>
		/// Allows database to clean up connections
		/// All connections have to be released
		/// </summary>
		public void ClearConnections()
		{ lock( _ConnectionPool ) {
			// Refuses while any connection is checked out so nothing is disposed under a caller;
			// otherwise disposes every known connection and empties both collections.
			if( ConnectionsInUse != 0)
				throw new Exception("all connections have to be released before pool can be cleared");
			foreach( IDbConnection conn in _ConnectionList )
				conn.Dispose();
			_ConnectionPool.Clear();
			_ConnectionList.Clear();
		}}

		/// <summary>
		/// The pooled connection stays checked out for the life of the transaction and is returned
		/// by CommitTransaction or RollbackTransaction.
		/// </summary>
		public IDbTransaction BeginTransaction()
		{
			return GetConnection().BeginTransaction( WriteIsolationLevel );
		}

		public void CommitTransaction( IDbTransaction trans)
		{ if (trans == null) return;
			// Captured before Commit so it can still be released afterwards; an ADO.NET
			// transaction may report a null Connection once completed.
			IDbConnection conn = trans.Connection;
			trans.Commit();
			ReleaseConnection( conn );
		}

		public void RollbackTransaction( IDbTransaction trans)
		{ if (trans == null) return;
			IDbConnection conn = trans.Connection;
			trans.Rollback();
			ReleaseConnection( conn );
		}

		public IDbCommand GetCommand(string sql) { return GetCommand(sql,null); }
		public abstract IDbCommand GetCommand(string sql, IDbTransaction trans);

		/// <summary>
		/// A command bound to a transaction leaves its connection checked out, because the
		/// transaction still uses it and CommitTransaction or RollbackTransaction releases it.
		/// </summary>
		public void ReleaseCommand( IDbCommand cmd )
		{ if (cmd == null) return;
			OpenCommandCount--;
			if(cmd.Transaction == null) ReleaseConnection( cmd.Connection );
			cmd.Dispose();
		}

		/// <summary>
		/// A DSN is resolved to its file path only to test whether the file exists; the original
		/// string still goes to FromPathOrDSN, and Create runs only when the file was missing
		/// beforehand.
		/// </summary>
		public static Database OpenOrCreateFileDatabase( string pathOrDsn )
		{
			if(pathOrDsn == null) throw new ArgumentNullException("path for database cannot be null");

			var path = pathOrDsn;
			if (DataSourceName.IsDSN(path)) {
				var dsn = new DataSourceName(path);
				path = dsn.FilePath;
			}

			var exists = System.IO.File.Exists( path );
			Database db = FromPathOrDSN(pathOrDsn);

			if(!exists) db.Create( );

			return db;
		}

		/// <summary>
		/// Factory hook that must be assigned before OpenOrCreateFileDatabase is called.
		/// </summary>
		public static Func<string, Database> FromPathOrDSN;

		public virtual void OpenDesignMode()
		{
		}

		public virtual void CloseDesignMode()
		{
		
		}

		protected abstract IDbConnection NewConnection();

		public void ExecSQL( IList sqllist ) { ExecSQL(sqllist,-1); }

		public void ExecSQL( IList sqllist, int timeout ) { ExecSQL(sqllist,timeout,null); }

		/// <summary>
		/// Runs the statements in list order through the single-statement overload; every item must
		/// be a string, and a failing statement throws so later ones do not run. A null list does
		/// nothing.
		/// </summary>
		public void ExecSQL( IList sqllist, int timeout, IDbTransaction trans )
		{
			if (sqllist == null) return;
			foreach(string sql in sqllist) {
				ExecSQL(sql,timeout,trans);
			}
		}

		public int ExecSQL( string sql ) {return ExecSQL(sql,-1,null);}
		public int ExecSQL( string sql, IDbTransaction trans ) { return ExecSQL(sql,-1,trans); }
		public int ExecSQL( string sql, int timeout ) { return ExecSQL(sql,timeout,null); }

		/// <summary>
		/// Returns the affected-row count from ExecuteNonQuery, or 0 for null SQL; a timeout of -1
		/// falls back to CommandTimeOut.
		/// </summary>
		public int ExecSQL( string sql, int timeout, IDbTransaction trans )
		{
			if ( sql == null ) return 0;
			if ( DoLog ) Log("execsql " + sql );
			IDbCommand cmd = GetCommand(sql,trans);
			SetTimeout(cmd, timeout);

			return ExecAndReleaseCommand(cmd);
		}

		/// <summary>
		/// For example, timeout -1 with CommandTimeOut 30 sets 30, while both at -1 keep the
		/// provider default; nothing is set when SupportsCommandTimeout is false.
		/// </summary>
		protected void SetTimeout(IDbCommand cmd, int timeout = -1) {
			if( SupportsCommandTimeout )
			{
				if( timeout < 0 ) timeout = CommandTimeOut;
				if( timeout >= 0 ) cmd.CommandTimeout = timeout;
			}
		}
		
		public object ExecSQLScalar( string sql ) { return ExecSQLScalar(sql,null); }

		/// <summary>
		/// Any failure except SecurityException is rethrown as a DatabaseException carrying the
		/// concrete type name, the SQL text and the original message.
		/// </summary>
		internal int ExecCommand( IDbCommand cmd ) {
			lock( _DbLock )
			{ try {
				return cmd.ExecuteNonQuery();
			}catch( Exception e) {
				if (e is System.Security.SecurityException) throw;
				throw new DatabaseException(this.GetType().ToString() + ".ExecCommand error: " + Environment.NewLine +
						cmd.CommandText + Environment.NewLine + e.Message);
			} }
		}

		public int ExecAndReleaseCommand( IDbCommand cmd ) {
			// Released even when the statement fails, as ExecSQLScalar does.
			try {
				return ExecCommand(cmd);
			} finally {
				ReleaseCommand(cmd);
			}
		}

		/// <summary>
		/// Returns ExecuteScalar's result, meaning the first column of the first row, with DBNull
		/// passed through unchanged; null SQL returns null. Errors are wrapped like ExecCommand's,
		/// and the command is released either way.
		/// </summary>
		public object ExecSQLScalar( string sql, IDbTransaction trans )
		{
			if ( sql == null ) return null;
			if ( DoLog ) Log("execscalar " + sql );
			IDbCommand cmd = GetCommand(sql, trans);
			object retobj = null;
			try {
				retobj = cmd.ExecuteScalar();
			} catch( Exception e) {
				if (e is System.Security.SecurityException) throw;
				throw new DatabaseException(this.GetType().ToString() +
					".ExecSQLScalar error: " + Environment.NewLine + sql + Environment.NewLine + e.Message);
			} finally {
				ReleaseCommand(cmd);
			}

			return retobj;
		}

		private void Log(string msg)
		{
				Trace.WriteLine( msg );
		}
	
		/// <summary>
		/// On success the caller owns both the reader and the command and must hand them to
		/// ReleaseReader, which also returns the connection. On failure both are released here,
		/// command is set to null and a DatabaseException is thrown. Null SQL returns null with a
		/// null command.
		/// </summary>
		public IDataReader GetReader(string sql, out IDbCommand command, params IDbDataParameter[] parameters) {
			command = null;
			if(sql == null) return null;
			IDataReader reader = null;
			try {
				command = GetCommand(sql);
				SetTimeout(command, -1);
				for (int i = 0; i < parameters.Length; i++)
					command.Parameters.Add( parameters[i] );
				if(DoLog) Log("reader " + sql );
				reader = command.ExecuteReader();
			} catch(Exception ex ) {
				ReleaseReader(reader, command);
				reader = null;
				command = null;
				throw new DatabaseException(GetType().ToString() + ".Reader error:" + Environment.NewLine + sql + Environment.NewLine + ex);
			}
			return reader;
		}
	
		public string SQLName(string s) { return this.SQLNamePrefix + s + SQLNameSuffix; }
		/// <summary>
		/// Dates before ParameterHelper.MinDateTime are raised to it, and the literal is N-quoted
		/// in yyyy-MM-ddTHH:mm:ss.fff form using the invariant culture.
		/// </summary>
		public virtual string SQLDate(DateTime dt) {
			if(dt < ParameterHelper.MinDateTime) dt = ParameterHelper.MinDateTime;
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'{0:yyyy-MM-dd\\THH:mm:ss.fff}'",dt);
		}

		public virtual string SQLDateShort(DateTime dt) {
			if(dt < ParameterHelper.MinDateTime) dt = ParameterHelper.MinDateTime;
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "N'{0:yyyy-MM-dd}'", dt);
		}

		/// <summary>
		/// Doubles every single quote and wraps the result in quotes, so it's becomes 'it''s'. A
		/// null argument throws, which is why callers pass name ?? string.Empty.
		/// </summary>
		public virtual string SQLString(string s)
		{
			if(s.IndexOf("'") >= 0) s = s.Replace("'", "''");
			return "'" + s + "'";
		}

		/// <summary>
		/// Quotes first and then prefixes, so with ObjectPrefix "dbo." table T gives dbo.[T].
		/// </summary>
		public string SQLPrefixTableName(string table) {
			return SQLPrefixName(SQLName(table));
		}

		public string SQLPrefixName(string name) {
			if(this.ObjectPrefix == null) return name;
			return this.ObjectPrefix + name;
		}
		public string ParamName(int i) { return this.ParamNamePrefix + "p" + i; }
		/// <summary>
		/// Placeholder written into SQL text, as SetProp does, while GetParameter receives the
		/// index; a subclass may return a different placeholder here.
		/// </summary>
		public virtual string ParamNameSQL(int i) { return ParamName(i); }

		public virtual string IdentSQL(string table, string sql) { return sql; }

		public abstract System.Data.IDbDataParameter GetParameter(int i, string datatype, bool required );

		public virtual void CheckAndRepair( CheckLevel repair ) {}

		public abstract TimeSpan GetTimeSpan(IDataReader reader, int index);
		public abstract DateTime GetCurrentDateTime();
		public abstract string GetShortDbName();

		/// <summary>
		/// automatically disposes and releases after the enumeration has been finished
		/// </summary>
		public IEnumerable<string> GetColumnContent(string sql, string column)
		{
			// The query only runs once enumeration starts, and the DataImport is disposed when
			// enumeration ends or the enumerator is disposed early.
			using(var rd = new DataImport(this, DataImport.Modes.SQL, sql)) {
				while(rd.Read())
					yield return rd.GetString(column);
			}
		}

		/// <summary>
		/// Closes and disposes the reader first, then releases the command and with it any
		/// non-transactional connection; either argument may be null.
		/// </summary>
		internal void ReleaseReader(IDataReader reader, IDbCommand cmd) {
			if(reader != null) {
				reader.Close();
				reader.Dispose();
			}
			ReleaseCommand( cmd );
		}

		/// <summary>
		/// True once the property table exists, as reported by the subclass's TableExists.
		/// </summary>
		public bool IsALBELORPrepared { get { return TableExists(ALBELORPropTab); } }

		#region Props

		private const string ALBELORPropTab = "ALBELORProp";
		private const string ALBELORVersionTab = "ALBELORVersion";

		public const string ALBELORUserType = "ALBELORUser";
		public const string ALBELORIdName = "Id";

		public const string ALBELORVersionType = "int";
		public const string ALBELORVersionName = "ALBELORVersion";

		public const string ALBELORValidType = "datetime";
		public const string ALBELORValidFrom = "ALBELORFrom";
		public const string ALBELORValidFromAlias = "GueltigVon";
		public const string ALBELORValidUntil = "ALBELORUntil";
		public const string ALBELORValidUntilAlias = "GueltigBis";

		public const string ALBELORLastDate = "ALBELORLastDate";
		public const string ALBELORLastDateType = "datetime";

		public const string ALBELORExpiryDate = "ALBELORExpiryDate";
		public const string ALBELORExpiryDateType = "datetime";

		public const string ALBELORLastUser = "ALBELORLastUser";

		/// <summary>
		/// Property names stored in the property table; forceupdatekey backs ForceModelUpdate.
		/// </summary>
		private const string modelkey = "model";
		private const string forceupdatekey = "forceupdate";

		public bool UpdateByMatchedDbNames = false;

		public virtual void Create()
		{
			throw new Exception("create not implemented");
		}

		public string GetProp(string name, IDbTransaction trans) { return GetProp(name, false, trans); }
		/// <summary>
		/// A missing property reads as false, and a stored value must parse with bool.Parse, which
		/// SetPropBool's ToString output does.
		/// </summary>
		public bool GetPropBool(string name, IDbTransaction trans) { string val = GetProp(name,false, trans); if (val == null) return false; else return bool.Parse(val); }
		public void SetPropBool(string name, bool val, IDbTransaction trans) { SetProp(name, val.ToString(), null, trans); }
		public const int PropIntNotFound = int.MinValue;
		/// <summary>
		/// PropIntNotFound is returned for a missing property, so a stored int.MinValue reads the
		/// same as an absent one.
		/// </summary>
		public int GetPropInt(string name, IDbTransaction trans) { string val = GetProp(name, false, trans); if (val == null) return PropIntNotFound; else return int.Parse(val); }
		public void SetPropInt(string name, int val, IDbTransaction trans) { SetProp(name, val.ToString(), null, trans); }
		public string GetPropLong(string name, IDbTransaction trans) { return GetProp(name, true, trans); }

		/// <summary>
		/// Selects the value column, or longvalue when getlval is true, from the row whose name
		/// matches; a missing row and a NULL column both give null. A null name is matched as the
		/// empty string.
		/// </summary>
		public string GetProp(string name, bool getlval, IDbTransaction trans)
		{
			if (DoLog) Log("getprop " + name + " lval:" + getlval);
			string propname = (getlval ? "longvalue" : "value");
			object val = this.ExecSQLScalar("select " + SQLName(propname) + " from " + SQLName(ALBELORPropTab) + " where " + SQLName("name")  + "=" + SQLString(name ?? string.Empty), trans);

			if( val != null && val != DBNull.Value) return (string) val;

			return null;
		}

		/// <summary>
		/// Deletes any existing row and then inserts a new one, as two commands that are atomic
		/// only inside a transaction. The name is inlined as a quoted literal, both values go
		/// through parameters 0 and 1, and null values are stored as DBNull.
		/// </summary>
		public void SetProp(string name, string sval, string lval, IDbTransaction trans)
		{
			this.DeleteProp(name, trans);
			string p1 = this.ParamNameSQL(0);
			string p2 = this.ParamNameSQL(1);
			string sql = "insert into " + SQLName(ALBELORPropTab) + " ( " + SQLName("name") +
				", " + SQLName("value") + ", " + SQLName("longvalue") + " ) values ( " + SQLString(name ?? string.Empty) + ", " + p1 + ", " + p2 + " )";
			var command = this.GetCommand(sql,trans);
			// String type for the short value and Text for longvalue, added in the same order as
			// placeholders p1 and p2.
			var param = this.GetParameter(0, FieldType.String, true );
			var lparam = this.GetParameter(1, FieldType.Text, true);
			command.Parameters.Add( param );
			command.Parameters.Add( lparam );
			param.Value = sval;
			if( sval == null ) param.Value = DBNull.Value;
			lparam.Value = lval;
			if( lval == null ) lparam.Value = DBNull.Value;
			this.ExecAndReleaseCommand( command );
		}

		public void DeleteProp(string name, IDbTransaction trans)
		{
			ExecSQL("delete from " + SQLName(ALBELORPropTab) + " where " + SQLName("name") + "=" + SQLString(name ?? string.Empty), trans);
		}

		/// <summary>
		/// Compare-and-set: value changes only if it still equals oldval, and the result says
		/// whether any row changed. Null val or oldval is treated as the empty string.
		/// </summary>
		public bool UpdateProp(string name, string val, string oldval, IDbTransaction trans)
		{
			string sql = ("update " + SQLName(ALBELORPropTab) + " set " + SQLName("value") + "=" + SQLString(val ?? string.Empty) + " where " + SQLName("name") + "=" +
				SQLString(name ?? string.Empty) + " and " + SQLName("value") + "=" + SQLString(oldval ?? string.Empty));
			var cmd = GetCommand(sql, trans);
			return ExecAndReleaseCommand(cmd)!=0;
		}
		static Random _Random = new Random();
		/// <summary>
		/// Sleeps 5 to 99 ms, since Random.Next's upper bound is exclusive, to spread out IncProp
		/// retries.
		/// </summary>
		public static void WaitRandomTime()
		{
				System.Threading.Thread.Sleep(_Random.Next(5,100));
		}

		/// <summary>
		/// Optimistic counter that returns the new value. If the property is missing it is first
		/// stored as "0", so the first call reads 0, updates "0" to "1" and returns 1. If another
		/// writer changed the value in between, UpdateProp matches no row and the loop retries
		/// after a random pause.
		/// </summary>
		public int IncProp(string name, IDbTransaction trans)
		{
			while (true)
			{
				string valstr = GetProp(name, trans);
				if (valstr == null)
				{
					valstr = "0";
					SetProp(name, valstr, null, trans);
				}

				int val = int.Parse(valstr);

				val++;

				string valnew = val.ToString();

				bool suc = UpdateProp(name, valnew, valstr, trans);

				if( suc ) return val;

				WaitRandomTime();
			}
		}
		#endregion

		#region maintenance
		/// <summary>
		/// Passed to CheckAndRepair, whose base version does nothing.
		/// </summary>
		public enum CheckLevel { Verify, Repair, RepairWithLoss };

		#endregion

		#region sqlleer

		public string SQLSelectAll( string table ) {
			return "select * from " + SQLPrefixTableName(table);
		}

		[Flags]
		public enum TableSQLModes { Table = 1, Indexes = 2, References = 4, All = 3, Constraints = 4 }

		public abstract void RenameTable(string oldname, string name);
		public abstract void DropTable(string name);
		public abstract void Clear();
		public abstract bool TableExists(string tab);
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Goes through ClearConnections, so disposing throws while any connection is still checked
		/// out.
		/// </summary>
		public void Dispose()
		{
			ClearConnections();
		}

		#endregion

		#region new and common

		internal void CheckProperties()
		{
		}
		#endregion

		/// <summary>
		/// TableList and ViewList read only table_name from these queries, lazily through
		/// GetColumnContent.
		/// </summary>
		protected virtual string ListTableSQL => "SELECT table_schema, table_name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'";
		public virtual IEnumerable<string> TableList => GetColumnContent(ListTableSQL, "table_name");

		protected virtual string ListViewSQL => "SELECT table_schema, table_name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='VIEW'";
		public virtual IEnumerable<string> ViewList => GetColumnContent(ListViewSQL, "table_name");

		#region IDb Members

		const string SchemaTablesSelect = "SELECT table_schema, table_name FROM INFORMATION_SCHEMA.TABLES";

		/// <summary>
		/// True whenever the forceupdate property exists, whatever its value. Setting false deletes
		/// it and setting true stores "true", both outside any transaction.
		/// </summary>
		public bool ForceModelUpdate {
			get {
				if (GetProp(forceupdatekey, null) != null) return true;
				return false;
			}
			set {
				if (!value) 
					this.DeleteProp(forceupdatekey, null);
				else 
					this.SetProp(forceupdatekey, "true", null, null);
			}
		}
		#endregion

	}
}
