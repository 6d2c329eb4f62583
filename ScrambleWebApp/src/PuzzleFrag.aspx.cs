/*
 * Serves one puzzle tile as JPEG bytes for the img tags that Puzzle.aspx writes. It reads pzid, x
 * and y from the request and loads that tile through SCPuzzle.LoadFragmentImage. When a blank
 * parameter is present, it sends a new bitmap of the same size instead. Any failure is written as
 * a small HTML page instead of image bytes.
 */
namespace ScrambleWebApp
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Web;	
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	using Talrorel.Misc.VCS;
	using Talrorel.Drawing.Scramble;

	/// <summary>
	///		Summary description for PuzzleFrag.
	/// </summary>
	public class PuzzleFrag : System.Web.UI.Page, IVersioned
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
			ScWebUtil				scutil;
			Talrorel.Data.ConnectionUtil.ConnectionProperties prop;
			int						pzid;
			uint					x, y;
			SCPuzzle				pz;
			System.Drawing.Image	img;
			MemoryStream			mStream = null;

			try
			{
				scutil = new ScWebUtil( this.Request );
				prop = scutil.ConnectionProperties;
				pzid = int.Parse( this.Request.Params[ "pzid" ] );
				// uint.Parse throws on negative or non-numeric coordinates, which ends in the
				// error page.
				x    = uint.Parse( this.Request.Params[ "x" ] );
				y    = uint.Parse( this.Request.Params[ "y" ] );
				
				pz = new SCPuzzle();
				pz.ConnectionProperties = prop;
				img = pz.LoadFragmentImage( pzid, x, y );
				// Only the presence of blank is checked, not its value. The replacement has the
				// tile's width and height, so the empty cell keeps the grid's layout.
				if ( this.Request.Params[ "blank" ] != null )
				{
					System.Drawing.Image		blank;
					
					/* Return an empty image */
					blank = new Bitmap( img.Width, img.Height );
					img = blank;
				}
				mStream = new MemoryStream();
				img.Save( mStream, ImageFormat.Jpeg );
				this.Response.BinaryWrite( mStream.ToArray() );
				// mStream is set to null after it is closed, so the finally block closes it only
				// when an exception left it open.
				mStream.Close();
				mStream = null;
			}
			catch( Exception ex )
			{
				this.Response.Write( "<html><body><p>\nError: " +
					HttpUtility.HtmlEncode( ex.Message ) + "\n</p></body></html>\n" );
			}
			finally
			{
				if ( mStream != null )
				{
					try
					{
						mStream.Close();
					}
					catch( Exception )
					{
					}
				}
			}
		}

		public virtual string VCSTag
		{
			get
			{
				return ( "$Talrorel: cs/misc/Scramble/Scramble/PuzzleFrag.aspx.cs,v 1.2 2003/07/11 18:13:23 devuser Exp $" );
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit( EventArgs e )
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		///		Required method for Designer support - do not modify
		///		the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new System.EventHandler( this.Page_Load );
		}
		#endregion
	}
}
