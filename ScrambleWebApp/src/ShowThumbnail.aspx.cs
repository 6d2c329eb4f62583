/*
 * Streams a 100x100 JPEG thumbnail of a stored image for the grid on Default.aspx. It looks up the
 * image record by pic_id, opens the file named in that record from disk, scales the picture and
 * writes the JPEG bytes to the response. Any failure writes a minimal HTML page with the encoded
 * message instead. The finally block closes whichever streams are still open.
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
	///		Summary description for ShowThumbnail.
	/// </summary>
	public class ShowThumbnail : System.Web.UI.Page, IVersioned
	{
		protected ScWebUtil				scutil;
		protected Talrorel.Data.ConnectionUtil.ConnectionProperties prop;

		private void Page_Load(object sender, System.EventArgs e)
		{
			int						pic_id;
			SCDatabase				db;
			SCImageData				data;
			System.Drawing.Image	img;
			System.Drawing.Image	thumbnail;
			FileStream				fs = null;
			MemoryStream			mStream = null;

			try
			{
				this.scutil = new ScWebUtil( this.Request );
				this.prop = this.scutil.ConnectionProperties;
				// A missing pic_id gets its own message; a non-numeric one fails in int.Parse.
				if ( this.Request.Params[ "pic_id" ] == null )
					throw new ApplicationException( "No picture ID provided" );

				pic_id = int.Parse( this.Request.Params[ "pic_id" ] );
				db = new SCDatabase();
				db.ConnectionProperties = this.prop;
				data = db.ListImage( pic_id );
				// A record id of -1 means no image was found, the same check
				// Default.ProcessRequest uses.
				if ( data.id == -1 )
					throw new ApplicationException( "No image found with id " + pic_id );

				// FileShare.Read lets other requests read the same file at the same time.
				fs = new FileStream( data.filename, FileMode.Open, FileAccess.Read, FileShare.Read );
				img = new Bitmap( fs );

				// The image is stretched to 100x100 whatever its aspect ratio. The source bitmap
				// is disposed and the file closed once the copy exists. fs is set to null so the
				// finally block skips it.
				thumbnail = new Bitmap( img, new Size( 100, 100 ) );
				img.Dispose();
				fs.Close();
				fs = null;

				mStream = new MemoryStream();
				thumbnail.Save( mStream, ImageFormat.Jpeg );
				thumbnail.Dispose();
				this.Response.BinaryWrite( mStream.ToArray() );
			}
			catch( Exception ex )
			{
				this.Response.Write( "<html><body><p>\n" +
					HttpUtility.HtmlEncode( ex.Message ) + "\n</p></body></html>\n" );
			}
			finally
			{
				// mStream is not set to null on success, so this closes it on both the success and
				// error paths.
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
				if ( fs != null )
				{
					try
					{
						fs.Close();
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
				return ( "$Talrorel: cs/misc/Scramble/Scramble/ShowThumbnail.aspx.cs,v 1.2 2003/07/11 18:13:23 devuser Exp $" );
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
