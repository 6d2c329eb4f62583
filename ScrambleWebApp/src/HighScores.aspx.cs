/*
 * Shows the best scores for one board size and lets a player who has just solved a puzzle add a
 * name. The board size and the number of entries come from the session keys sc_rows, sc_cols and
 * sc_top. Puzzle.PuzzleSolved sets these keys, and btnDisplay_Click sets them from the text boxes.
 * Page_Load reads the keys, copies them into the text boxes, loads the scores with GatherScores
 * and renders them with DisplayScores. The field sc is shared by GatherScores, DisplayScores and
 * btnAdd_Click, so GatherScores must run first. Adding a score sets sc_name and removes sc_moves,
 * which hides the name entry form from then on.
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
	///		Summary description for HighScores.
	/// </summary>
	public class HighScores : System.Web.UI.Page, IVersioned
	{
		protected System.Web.UI.WebControls.Label lblError;
		protected System.Web.UI.WebControls.PlaceHolder plcTable;
		protected System.Web.UI.WebControls.Label lblCongrats;
		protected System.Web.UI.WebControls.Label lblName;
		protected System.Web.UI.WebControls.TextBox txtName;
		protected System.Web.UI.WebControls.Button btnAdd;
		protected System.Web.UI.WebControls.Label lblRows;
		protected System.Web.UI.WebControls.TextBox txtRows;
		protected System.Web.UI.WebControls.Label lblCols;
		protected System.Web.UI.WebControls.TextBox txtColumns;
		protected System.Web.UI.WebControls.Button btnDisplay;
		protected System.Web.UI.WebControls.Label lblTop;
		protected System.Web.UI.WebControls.TextBox txtTop;
		
		protected ScWebUtil				scutil;
		protected Talrorel.Data.ConnectionUtil.ConnectionProperties prop;
		/// <summary>
		/// top, rows and cols hold -1 when the matching session value could not be read.
		/// </summary>
		protected int					top;
		protected int					rows;
		protected int					cols;
		protected SCHighScores			sc;

		private void Page_Load(object sender, System.EventArgs e)
		{
			this.scutil = new ScWebUtil( this.Request );
			this.prop = this.scutil.ConnectionProperties;
			
			// When the Display button posted the form, the normal Load event returns here.
			// btnDisplay_Click later calls Page_Load with the button as sender, after it has saved
			// the new size, so the table is built only once and with the new values.
			if ( this.Request.Form[ "btnDisplay" ] != null &&
				 sender != this.btnDisplay )
			{
				this.ShowCongrats( false );
				return;
			}

			// The -1 values act as markers: GatherScoreSize leaves a field unchanged when its
			// session key cannot be read.
			this.top  = -1;
			this.rows = -1;
			this.cols = -1;

			GatherScoreSize();
			// Unless all three values were read, no scores are loaded or shown and the entry form
			// stays hidden.
			if ( ( this.top == -1 ) || ( this.rows == -1 ) ||
				 ( this.cols == -1 ) )
			{
				this.ShowCongrats( false );
				return;
			}

			// Copying the values into the text boxes lets the user edit them and press Display to
			// see another board size.
			this.txtRows.Text = this.rows.ToString();
			this.txtColumns.Text = this.cols.ToString();
			this.txtTop.Text  = this.top.ToString();

			this.GatherScores();

			// The name entry form is hidden when there is no result to submit (no sc_moves) or
			// when a name was already added (sc_name is set). This check runs after
			// btnDisplay_Click has called ShowCongrats(true), so it overrides that call.
			if ( ( this.Session[ "sc_moves" ] == null ) ||
				 ( this.Session[ "sc_name" ] != null ) )
			{
				this.ShowCongrats( false );
			}

			this.DisplayScores();
		}

		public virtual string VCSTag
		{
			get
			{
				return ( "$Talrorel: cs/misc/Scramble/Scramble/HighScores.aspx.cs,v 1.1 2003/07/11 18:36:31 devuser Exp $" );
			}
		}

		public void GatherScoreSize()
		{
			try
			{
				// An unboxing cast throws on a missing key, and the empty catch stops at that
				// point. For example, if sc_rows is missing, top is set but rows and cols stay -1.
				this.top = (int) this.Session[ "sc_top" ];
				this.rows = (int) this.Session[ "sc_rows" ];
				this.cols = (int) this.Session[ "sc_cols" ];
			}
			catch( Exception )
			{
			}
		}

		public void GatherScores()
		{
			try
			{
				// SelectTop fills sc.Scores using the Rows, Columns and ScoreNum values set just
				// before it.
				this.sc = new SCHighScores();
				this.sc.ConnectionProperties = this.prop;
				this.sc.Rows = this.rows;
				this.sc.Columns = this.cols;
				this.sc.ScoreNum = this.top;
				this.sc.SelectTop();
			}
			catch( Exception e )
			{
				// Errors are appended rather than assigned, so several messages from one request
				// all stay visible.
				this.lblError.Text += "Error: " + e.Message + " <br />\n";
			}
		}

		public void DisplayScores()
		{
			HtmlTable table;
			HtmlTableRow row;
			HtmlTableCell cell;
			Literal	lit;
			SCScore[] scores;

			// The table has a header row followed by one row per score. The position shown is the
			// array index plus one, so the order comes from SelectTop.
			scores = this.sc.Scores;

			table = new HtmlTable();
			table.ID = "tblScores";
			row = new HtmlTableRow();
			
			cell = new HtmlTableCell();
			lit = new Literal();
			lit.Text = "Position";
			cell.Controls.Add( lit );
			row.Cells.Add( cell );
			
			cell = new HtmlTableCell();
			lit = new Literal();
			lit.Text = "Name";
			cell.Controls.Add( lit );
			row.Cells.Add( cell );
			
			cell = new HtmlTableCell();
			lit = new Literal();
			lit.Text = "Moves";
			cell.Controls.Add( lit );
			row.Cells.Add( cell );

			cell = new HtmlTableCell();
			lit = new Literal();
			lit.Text = "Date";
			cell.Controls.Add( lit );
			row.Cells.Add( cell );
			
			table.Rows.Add( row );
			
			for ( int i = 0; i < scores.Length; i++ )
			{
				row = new HtmlTableRow();
				cell = new HtmlTableCell();
				lit = new Literal();
				lit.Text = ( i + 1 ).ToString();
				cell.Controls.Add( lit );
				row.Cells.Add( cell );
				
				cell = new HtmlTableCell();
				lit = new Literal();
				// Names are typed in by players, so they are HTML-encoded before being written
				// out.
				lit.Text = HttpUtility.HtmlEncode( scores[ i ].name );
				cell.Controls.Add( lit );
				row.Cells.Add( cell );
				
				cell = new HtmlTableCell();
				lit = new Literal();
				lit.Text = scores[ i ].moves.ToString();
				cell.Controls.Add( lit );
				row.Cells.Add( cell );
				
				cell = new HtmlTableCell();
				lit = new Literal();
				lit.Text = scores[ i ].date.ToString();
				cell.Controls.Add( lit );
				row.Cells.Add( cell );
				
				table.Rows.Add( row );
			}

			// A second call in the same request, as after btnAdd_Click, replaces the earlier table
			// with the same ID instead of adding a duplicate. The break stops the loop at once,
			// because the collection has just been changed.
			foreach( Control c in this.plcTable.Controls )
			{
				if ( ( c is HtmlTable ) && ( c.ID == table.ID ) )
				{
					this.plcTable.Controls.Remove( c );
					break;
				}
			}
			this.plcTable.Controls.Add( table );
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
			this.btnAdd.Click += new System.EventHandler( this.btnAdd_Click );
			this.btnDisplay.Click += new System.EventHandler (this.btnDisplay_Click );
			this.Load += new System.EventHandler( this.Page_Load );
		}
		#endregion

		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			// An empty name is refused and the form stays visible.
			if ( this.txtName.Text == string.Empty )
			{
				this.lblError.Text += "No name specified for adding to the high score list! <br />\n";
				return;
			}

			try
			{
				int			moves;
				SCScore		score;

				// The cast throws if sc_moves is missing, and the catch reports it. When the moves
				// do not qualify for the high score list, the method returns without any message.
				// sc here was loaded by Page_Load, which runs before this click handler.
				moves = (int) this.Session[ "sc_moves" ];
				if ( ! this.sc.IsHighScore( moves ) )
					return;

				score = new SCScore();
				score.rows    = (int) this.Session[ "sc_rows" ];
				score.cols    = (int) this.Session[ "sc_cols" ];
				score.moves   = moves;
				score.name    = this.txtName.Text;
				score.picture = (string) this.Session[ "sc_picture" ];
				score.date    = DateTime.Now;

				this.sc.UpdateScore( score );
				// Setting sc_name and removing sc_moves hides the entry form on later requests and
				// blocks a second submit of the same result.
				this.Session[ "sc_name" ] = score.name;
				this.Session.Remove( "sc_moves" );
				
				/* Reload the scores, redisplay the high scores table */
				this.GatherScores();
				// The list is reloaded so the new entry appears in the table shown with this
				// response.
				this.DisplayScores();
				this.ShowCongrats( false );
			}
			catch( Exception ex )
			{
				this.lblError.Text += "Error: " + ex.Message + " <br />\n";
			}
		}

		private void btnDisplay_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Each session key is written as soon as its text box parses. If a later box
				// fails, the earlier keys keep their new values.
				this.Session[ "sc_rows" ] = int.Parse( this.txtRows.Text );
				this.Session[ "sc_cols" ] = int.Parse( txtColumns.Text );
				this.Session[ "sc_top" ]  = int.Parse( txtTop.Text );
				this.ShowCongrats( true );

				// Passing the button as sender makes Page_Load skip its early return. The null
				// event argument is not read.
				this.Page_Load( sender, null );
			}
			catch( Exception ex )
			{
				this.lblError.Text += "Error: " + ex.Message + " <br />\n";
			}
		}

		/// <summary>
		/// Shows or hides the congratulations label, the name label, the name box and the Add
		/// button together.
		/// </summary>
		protected void ShowCongrats( bool val )
		{
			this.lblCongrats.Visible = val;
			this.lblName.Visible     = val;
			this.txtName.Visible     = val;
			this.btnAdd.Visible      = val;
		}
	}
}
