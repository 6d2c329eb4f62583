/*
 * Holds the server, database, username and password of a database login as four plain settable
 * values, and reports a fixed version-control tag through IVersioned. Copy pushes all four values
 * onto another instance.
 */
using Talrorel.Misc.VCS;

namespace Talrorel.Data.ConnectionUtil
{
	/// <summary>
	/// The server, database and login that a Connection is built from.
	/// </summary>
	public class ConnectionProperties: IVersioned
	{
		protected string server;
		protected string database;
		protected string username;
		protected string password;
		
		public ConnectionProperties()
		{
			// All four values start null, and the class never checks them, so whatever a caller
			// sets or leaves unset is passed on as it is.
			server = database = username = password = null;
		}
		
		public virtual string VCSTag
		{
			get
			{
				return "$Talrorel: cs/misc/Scramble/ConnectionUtil/ConnectionProperties.cs $";
			}
		}
		
		public string Server
		{
			get
			{
				return server;
			}
			set
			{
				server = value;
			}
		}
		
		public string Database
		{
			get
			{
				return database;
			}
			set
			{
				database = value;
			}
		}
		
		public string Username
		{
			get
			{
				return username;
			}
			set
			{
				username = value;
			}
		}
		
		public string Password
		{
			get
			{
				return password;
			}
			set
			{
				password = value;
			}
		}
		
		/// <summary>
		/// Copies this object's values into <c>to</c>.
		/// </summary>
		public void Copy(ConnectionProperties to)
		{
			// The values are written through the target's setters; a null target throws
			// NullReferenceException at this first assignment, before anything is copied.
			to.Server = server;
			to.Database = database;
			to.Username = username;
			to.Password = password;
		}
	}
}
