/*
 * Builds database connection settings from the application configuration keys conn_server,
 * conn_database, conn_username and conn_password. The pages and the web service create one of
 * these objects and read ConnectionProperties before any database access.
 */
namespace ScrambleWebApp
{
	using System.Configuration;
	using System.Web;

	using Talrorel.Misc.VCS;
	using Talrorel.Data.ConnectionUtil;

	/// <summary>
	///		Summary description for ScWebUtil.
	/// </summary>
	public class ScWebUtil : IVersioned
	{
		protected HttpRequest req;

		public ScWebUtil() : base()
		{
			this.req = null;
		}

		public ScWebUtil( HttpRequest nreq ) : this()
		{
			this.req = nreq;
		}

		public virtual string VCSTag
		{
			get
			{
				return ( "$Talrorel: cs/misc/Scramble/Scramble/ScWebUtil.cs,v 1.2 2003/07/11 18:13:23 devuser Exp $" );
			}
		}

		public ConnectionProperties ConnectionProperties
		{
			get
			{
				// Each read of the property returns a new object, so a caller can change its copy
				// without affecting other callers.
				ConnectionProperties	prop = new ConnectionProperties();
				
				// AppSettings returns null for a key that is missing from configuration, and that
				// null is copied as it is.
				prop.Server   = ConfigurationSettings.AppSettings[ "conn_server" ];
				prop.Database = ConfigurationSettings.AppSettings[ "conn_database" ];
				prop.Username = ConfigurationSettings.AppSettings[ "conn_username" ];
				prop.Password = ConfigurationSettings.AppSettings[ "conn_password" ];

				return ( prop );
			}
		}
	}
}
