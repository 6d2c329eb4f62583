/*
 * Builds a SQL Server connection from a private ConnectionProperties copy and holds it, creating
 * it lazily when Open or StateOpen needs one. StateOpen records the prior state and opens;
 * StateRestore later returns to closed or open, as LastInsertID does around its identity query.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Talrorel.Misc.VCS;

namespace Talrorel.Data.ConnectionUtil
{
	public class Connection: IVersioned
	{
		protected ConnectionProperties prop;
		protected IDbConnection	conn;
		
		public Connection()
		{
			prop = null;
			conn = null;
		}
		
		public Connection(ConnectionProperties nprop)
		{
			prop = new ConnectionProperties();
			nprop.Copy(prop);
			conn = null;
		}
		
		public virtual string VCSTag
		{
			get
			{
				return "$Talrorel: cs/misc/Scramble/ConnectionUtil/Connection.cs,v 1.5 2003/07/09 08:37:15 devuser Exp $";
			}
		}
		
		public IDbConnection Create()
		{
			StringBuilder builder;
			
			builder = new StringBuilder();
			builder.AppendFormat("Server={0}; Database={1}; "+
				"User ID={2}; Password={3}",
				prop.Server, prop.Database,
				prop.Username, prop.Password);
			conn = new SqlConnection(builder.ToString());
			return conn;
		}
		
		public IDbConnection Create(ConnectionProperties nprop)
		{
			nprop.Copy(prop);
			return Create();
		}
		
		public bool Test()
		{
			IDbConnection conn, old;
			
			// Restores the held connection afterwards, so the probe never replaces it; an open
			// failure surfaces as an exception, leaving true the only return.
			old = this.conn;
			conn = Create();
			this.conn = old;
			conn.Open();
			conn.Close();
			return true;
		}
		
		public void Open()
		{
			if (conn != null &&
			    conn.State == ConnectionState.Open)
				return;
			if (conn == null)
				Create();
			conn.Open();
		}
		
		public void Close()
		{
			if (conn == null)
				return;
			conn.Close();
		}
		
		public ConnectionState StateOpen()
		{
			ConnectionState state;
			
			if (conn == null)
				Create();
			state = conn.State;
			if (state != ConnectionState.Open)
				Open();
			// Returns the state from before opening, e.g. Closed, so a later StateRestore(Closed)
			// closes it again.
			return state;
		}
		
		public ConnectionState StateRestore(ConnectionState state)
		{
			ConnectionState cstate;
			
			if (conn == null)
			{
				if (state == ConnectionState.Closed)
					return state;
				Create();
			}
			cstate = conn.State;
			// Only closed versus not closed counts, so Open matches any other non-closed state and
			// nothing changes.
			if ((cstate == ConnectionState.Closed) ==
			    (state == ConnectionState.Closed))
				return cstate;
			if (state == ConnectionState.Closed)
				conn.Close();
			else
				conn.Open();
			return cstate;
		}

		public IDbConnection DBConnection
		{
			get
			{
				return conn;
			}
		}

		public IDbCommand CreateCommand()
		{
			return conn.CreateCommand();
		}
		
		public int LastInsertID()
		{
			ConnectionState state;
			IDbCommand cmd;
			int res;
			
			// Starts as Closed so that if CreateCommand throws before StateOpen, the finally block
			// still restores a closed connection.
			state = ConnectionState.Closed;
			res = 0;
			try
			{
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT @@Identity";
				state = StateOpen();
				// SQL Server returns @@Identity as numeric, read as decimal, then narrowed to int.
				res = decimal.ToInt32(
					(decimal) cmd.ExecuteScalar());
			}
			finally
			{
				StateRestore(state);
			}
			return res;
		}
	}
}
