/*
 * Application class for the site. Every lifecycle handler (application start and end, session
 * start and end, request begin and end, authentication, error) has an empty body. Its only
 * behaviour is the version tag it exposes through IVersioned.
 */
namespace ScrambleWebApp
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;

	using Talrorel.Misc.VCS;

	/// <summary>
	///		Summary description for Global.
	/// </summary>
	public class Global : System.Web.HttpApplication, IVersioned
	{
		/// <summary>
		/// The constructor only calls InitializeComponent, which has an empty body.
		/// </summary>
		public Global()
		{
			InitializeComponent();
		}	

		#region Contents

		public virtual string VCSTag
		{
			get
			{
				return ( "$Talrorel: cs/misc/Scramble/Scramble/Global.asax.cs,v 1.3 2003/07/11 18:13:23 devuser Exp $" );
			}
		}
	

		/// <summary>
		/// With these handlers empty, application, session and request events get only the default
		/// ASP.NET behaviour.
		/// </summary>
		protected void Application_Start(Object sender, EventArgs e)
		{
		
		}
 
		protected void Session_Start(Object sender, EventArgs e)
		{
		
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
	
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{

		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
		
		}

		protected void Application_Error(Object sender, EventArgs e)
		{
		
		}

		protected void Session_End(Object sender, EventArgs e)
		{
		
		}

		protected void Application_End(Object sender, EventArgs e)
		{
		
		}
		#endregion

		#region Component Designer generated code
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}
		#endregion
	}
}
