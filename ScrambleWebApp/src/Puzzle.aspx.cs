/*
 * Runs one sliding-tile game across requests. Page_Load either creates a puzzle, when the session
 * key newgame is true (set by Default.aspx), or applies a move from the query string on a plain
 * GET. It then always calls DisplayPuzzle to render the grid. The puzzle id is kept in the session
 * key pz, and SCPuzzle reloads the puzzle from the database on each request. Tiles next to the
 * blank square link back here with move=1, the id and a direction. A move that leaves the pieces
 * in order calls PuzzleSolved, which writes the sc_ session keys and redirects to HighScores.aspx.
 */
namespace ScrambleWebApp
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	using Talrorel.Misc.VCS;
	using Talrorel.Drawing.Scramble;

	/// <summary>
	///		Summary description for Puzzle.
	/// </summary>
	public class Puzzle : System.Web.UI.Page, IVersioned
	{
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.PlaceHolder plcTable;
		protected System.Web.UI.WebControls.Button btnQuit;
		protected System.Web.UI.WebControls.Label lblMoves;
		
		protected ScWebUtil				scutil;
		protected Talrorel.Data.ConnectionUtil.ConnectionProperties prop;
		/// <summary>
		/// pzid, pz and solved are reset at the start of every request. pz left null tells
		/// DisplayPuzzle to load the puzzle from session.
		/// </summary>
		protected int					pzid;
		protected SCPuzzle				pz;
		protected bool					solved;

		private void Page_Load(object sender, System.EventArgs e)
		{
			this.scutil = new ScWebUtil( this.Request );
			this.prop = this.scutil.ConnectionProperties;

			this.lblError.Text = "";
			this.pzid = -1;
			this.pz = null;
			this.solved = false;

			// A new game takes priority over a move. Moves are applied only when the request is
			// not a postback, so the Quit button's postback never moves a tile.
			if ( ( this.Session[ "newgame" ] != null ) && ( (bool) this.Session[ "newgame" ] ) )
				this.CreateNew();
			else if ( ( ! this.IsPostBack ) && ( this.Request.Params[ "move" ] != null ) )
				this.Move();

			this.DisplayPuzzle();
		}

		public virtual string VCSTag
		{
			get
			{
				return ( "$Talrorel: cs/misc/Scramble/Scramble/Puzzle.aspx.cs,v 1.2 2003/07/11 18:36:31 devuser Exp $" );
			}
		}

		protected void CreateNew()
		{
			try
			{
				int		pic_id;

				// The cast throws if pic_id is missing, and the catch shows the message and stack
				// trace in lblError.
				pic_id = (int) Session[ "pic_id" ];

				this.pz = new SCPuzzle();
				this.pz.ConnectionProperties = this.prop;
				this.pzid = this.pz.CreatePuzzle( pic_id, this.Session.SessionID );
				do
				{
					// The scramble count is three times the number of pieces plus one; for a 4x4
					// image that is 49. The loop scrambles again whenever the result is already in
					// order, so a game never starts solved.
					this.pz.Scramble( (int) ( this.pz.Image.Image.Rows * this.pz.Image.Image.Columns ) * 3 + 1 );
				}
				while ( this.pz.IsOrdered() );
				// Removing newgame stops a page refresh from creating yet another puzzle; pz now
				// points to the new one.
				Session.Remove( "newgame" );
				Session[ "pz" ] = pzid;
			}
			catch( Exception ex )
			{
				this.lblError.Text = "Error: " + ex.Message + "<br />\n" +
					ex.StackTrace.Replace( "\n", "<br />\n" );
			}
		}

		protected void DisplayPuzzle()
		{
			try
			{
				// pz is already set when CreateNew or Move ran in this request. Otherwise the id
				// is read from session, and a missing key throws into the catch.
				if ( this.pz == null )
				{
					this.pzid = (int) this.Session[ "pz" ];
					this.pz = new SCPuzzle();
					this.pz.ConnectionProperties = this.prop;
					this.pz.LoadPuzzle( this.pzid );
				}
				
				HtmlTable table = new HtmlTable();
				{
					/* Iterate over the pieces and generate table cells */
					HtmlTableRow row;
					HtmlTableCell cell;
					HtmlAnchor anchor;
					HtmlImage img;
					uint x;

					for ( uint y = 0; y < this.pz.Image.Image.Rows; y++ )
					{
						row = new HtmlTableRow();
						for ( x = 0; x < this.pz.Image.Image.Columns; x++ )
						{
							img = new HtmlImage();
							// The cell at the blank position (pz.X, pz.Y) gets blank=1, so
							// PuzzleFrag.aspx returns an empty tile; once solved is true, no cell
							// is marked blank.
							img.Src = string.Format( "PuzzleFrag.aspx?pzid={0}&x={1}&y={2}{3}",
								this.pzid, x, y,
								( ! this.solved && x == this.pz.X && y == this.pz.Y ) ?
									"&blank=1" :
									"" );
							img.Alt = string.Format( "Puzzle {0}, ({1},{2})", this.pzid, x, y );
							cell = new HtmlTableCell();

							anchor = new HtmlAnchor();
							// Only the four tiles sharing an edge with the blank get a link, and
							// dir gives the tile's side of the blank. For example, with the blank
							// at (2,2), tile (2,1) gives Up, (2,3) Down, (1,2) Left and (3,2)
							// Right. Every other cell gets a plain image.
							SCDir dir = SCDir.Up;

							if ( x == this.pz.X && y == this.pz.Y - 1 )
								dir = SCDir.Up;
							else if ( x == this.pz.X && y == this.pz.Y + 1 )
								dir = SCDir.Down;
							else if ( x == this.pz.X - 1 && y == this.pz.Y )
								dir = SCDir.Left;
							else if ( x == this.pz.X + 1 && y == this.pz.Y )
								dir = SCDir.Right;
							else
								anchor = null;

							if ( anchor != null && ! solved ) 
							{
								anchor.Attributes.Add( "href", string.Format( "Puzzle.aspx?move=1&pzid={0}&dir={1}",
									this.pzid, dir ) );
								anchor.Controls.Add( img );
								cell.Controls.Add( anchor );
							}
							else
								cell.Controls.Add( img );
							row.Cells.Add( cell );
						}
						table.Rows.Add( row );
					}
				}
				this.plcTable.Controls.Add( table );

				this.lblMoves.Text = string.Format( "Moves: {0}", this.pz.Moves );
			}
			catch( Exception ex )
			{
				this.lblError.Text = "Error: " + ex.Message + "<br />\n" +
					ex.StackTrace.Replace( "\n", "<br />\n" );
			}
		}

		protected void Move()
		{
			try
			{
				SCDir dir;

				// The id in the request must equal the session's pz, so a session can move only
				// its own current puzzle.
				this.pzid = Int32.Parse( this.Request.Params[ "pzid" ] );
				if ( ( this.Session[ "pz" ] == null ) || ( (int) this.Session[ "pz" ] != this.pzid ) )
					throw new ApplicationException( "Unknown puzzle id: " + this.pzid );
				// An unknown direction name makes Enum.Parse throw, and the catch reports it.
				dir = (SCDir) Enum.Parse( typeof( SCDir ),
					this.Request.Params[ "dir" ] );
				this.pz = new SCPuzzle();
				this.pz.ConnectionProperties = this.prop;
				this.pz.LoadPuzzle( this.pzid );

				// An illegal move only sets a message; the puzzle is not changed and is shown as
				// before.
				if ( ! this.pz.CanMove( dir ) )
				{
					this.lblError.Text = "Cannot move " + dir;
					return;
				}

				this.pz.Move( dir );
				this.pz.Moves++;

				// PuzzleSolved redirects, so a solving move does not render the grid again.
				if ( pz.IsOrdered() )
					this.PuzzleSolved();
			}
			catch( Exception ex )
			{
				this.lblError.Text = "Error: " + HttpUtility.HtmlEncode( ex.Message ) + "<br />\n" +
					ex.StackTrace.Replace( "\n", "<br />\n" );
			}
		}

		protected void PuzzleSolved()
		{
			// The values are stored as boxed int because HighScores.aspx reads them back with
			// (int) casts; sc_top sets a list of 10 entries.
			this.Session[ "sc_rows" ]     = (int) pz.Image.Image.Rows;
			this.Session[ "sc_cols" ]     = (int) pz.Image.Image.Columns;
			this.Session[ "sc_top" ]      = 10;
			this.Session[ "sc_picture" ]  = pz.Image.Image.Name;
			this.Session[ "sc_moves" ]    = pz.Moves;
			this.Session[ "sc_showpic" ]  = pz.Image.Image.FileName;
			// Removing sc_name makes the name entry form visible again on HighScores.aspx for this
			// new result.
			this.Session.Remove( "sc_name" );
			this.Response.Redirect( "HighScores.aspx" );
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
			this.btnQuit.Click += new System.EventHandler( this.btnQuit_Click );
			this.Load += new System.EventHandler( this.Page_Load );
		}
		#endregion

		private void btnQuit_Click(object sender, System.EventArgs e)
		{
			// With pz and newgame gone, the session no longer refers to this game.
			this.Session.Remove( "pz" );
			this.Session.Remove( "newgame" );
			this.Response.Redirect( "Default.aspx" );
		}
	}
}
