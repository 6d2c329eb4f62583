/*
 * Lists every stored image as a three-column grid of linked thumbnails, and starts a game when a
 * pic_id query parameter arrives. Page_Load first clears the pic_id and newgame session keys, then
 * runs ProcessRequest if a pic_id was sent, and finally builds the grid with DisplayPics. Each
 * thumbnail links back to this page with ?pic_id, so a click returns here and reaches
 * ProcessRequest on the next request. A valid id is stored in session with newgame set to true
 * before the redirect to Puzzle.aspx, which reads both keys.
 */
namespace ScrambleWebApp
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	using Talrorel.Misc.VCS;
	using Talrorel.Drawing.Scramble;

	/// <summary>
	///		Summary description for Default.
	/// </summary>
	public class Default : System.Web.UI.Page, IVersioned
	{
		protected System.Web.UI.WebControls.PlaceHolder plcTable;

		protected ScWebUtil				scutil;
		protected Talrorel.Data.ConnectionUtil.ConnectionProperties prop;
		protected SCDatabase			db;
		protected SCImageData[]			imgdata;

		public virtual string VCSTag
		{
			get
			{
				return ( "$Talrorel: cs/misc/Scramble/Scramble/Default.aspx.cs,v 1.3 2003/07/11 18:13:23 devuser Exp $" );
			}
		}

		private void Page_Load( object sender, System.EventArgs e )
		{
			this.scutil = new ScWebUtil( this.Request );
			this.prop = this.scutil.ConnectionProperties;

			// Clearing these keys first means that, after this request, session holds only a
			// pic_id that ProcessRequest checked in this same request.
			this.Session.Remove( "pic_id" );
			this.Session.Remove( "newgame" );
			if ( this.Request.Params[ "pic_id" ] != null )
				this.ProcessRequest();

			// DisplayPics also runs after ProcessRequest has written an error, so the grid still
			// appears below the message.
			this.DisplayPics();
		}

		protected void DisplayPics()
		{
			HtmlTable table;
			HtmlTableRow row;
			HtmlTableCell cell;
			HtmlImage img;
			HtmlAnchor  anchor;
			Literal lit;

			int count;

			try
			{
				// If the database call fails, the exception message is HTML-encoded and written,
				// and no table is added to the placeholder.
				this.db = new SCDatabase();
				this.db.ConnectionProperties = this.prop;
				this.imgdata = this.db.ListAllImages();
			}
			catch( Exception e )
			{
				this.Response.Write(  "<p>FIXME: an error occurred: " +
					HttpUtility.HtmlEncode( e.Message ) + "</p>\n" );
				return;
			}
			table = new HtmlTable();
			count = 0;
			row   = null;
			// count cycles through 0, 1 and 2: 0 opens a new row and 2 closes it. For example, 7
			// images give rows of 3, 3 and 1 cells.
			foreach( SCImageData data in this.imgdata )
			{
				if ( count == 0 )
					row = new HtmlTableRow();

				cell = new HtmlTableCell();
				img  = new HtmlImage();
				img.Src = "ShowThumbnail.aspx?pic_id=" + data.id;
				img.Alt = "Picture: " + data.name;
				anchor = new HtmlAnchor();
				// An href made only of a query string resolves to this same page.
				anchor.Attributes.Add( "href", "?pic_id=" + data.id );
				anchor.Controls.Add( img );
				cell.Controls.Add( anchor );

				lit = new Literal();
				lit.Text = string.Format( "<p>{0} ({1}x{2})</p>",
					data.name, data.cols, data.rows );
				cell.Controls.Add( lit );
				row.Cells.Add( cell );

				if ( count == 2 )
				{
					table.Rows.Add( row );
					row = null;
				}
				count = ( count + 1 ) % 3;
			}
			// This adds the last partial row. When the image count is a multiple of three, row is
			// already null; with zero images the table has no rows.
			if ( row != null )
				table.Rows.Add( row );

			this.plcTable.Controls.Add( table );
		}

		protected void ProcessRequest()
		{
			try
			{
				int			pic_id;
				SCDatabase	db;

				// int.Parse throws on a non-numeric value, and the catch below prints the message.
				pic_id = int.Parse( this.Request.Params[ "pic_id" ] );
				db = new SCDatabase();
				db.ConnectionProperties = this.prop;
				// An image record with id -1 is treated as "not found".
				if ( db.ListImage( pic_id ).id == -1 )
					throw new ApplicationException( "Unknown image id: " + pic_id );

				this.Session[ "pic_id" ] = pic_id;
				// newgame set to true makes Puzzle.aspx create a fresh puzzle for this picture
				// instead of continuing an old one.
				this.Session[ "newgame" ] = true;
				this.Response.Redirect( "Puzzle.aspx" );
			}
			catch( Exception e )
			{
				this.Response.Write( "<p>FIXME: Error: " + e.Message );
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
