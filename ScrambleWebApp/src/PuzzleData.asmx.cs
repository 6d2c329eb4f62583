/*
 * SOAP web service that gives the same game data as the pages: the image list, thumbnail and tile
 * images as JPEG bytes, and the high score list, including adding and deleting scores. The
 * constructor reads the database settings once through a ScWebUtil built without a request. Each
 * web method then creates its own database helper with those settings. Images are returned as byte
 * arrays, which SOAP serializes as base64.
 */
namespace ScrambleWebApp
{
	using System.ComponentModel;
	using System.Web;
	using System.Web.Services;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;

	using Talrorel.Misc.VCS;
	using Talrorel.Data.ConnectionUtil;
	using Talrorel.Drawing.Scramble;
	
	[System.Web.Services.WebService(Namespace="http://schemas.tilegame.example/Scramble/2003/1.0/")]
	public class PuzzleData : System.Web.Services.WebService, IVersioned
	{
		protected ScWebUtil				scutil;
		protected Talrorel.Data.ConnectionUtil.ConnectionProperties prop;
		
		public PuzzleData()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
			
			// Connection settings come only from application configuration, so no request is
			// needed here.
			this.scutil = new ScWebUtil();
			this.prop = this.scutil.ConnectionProperties;
		}

		public virtual string VCSTag
		{
			get
			{
				return ( "$Talrorel: cs/misc/Scramble/Scramble/PuzzleData.asmx.cs,v 1.2 2003/07/12 01:55:39 devuser Exp $" );
			}
		}
		[ WebMethod ]
		public virtual string GetVCSTag()
		{
			return ( this.VCSTag );
		}

		#region Session queries

		[ WebMethod ]
		public virtual SCImageData[] ListImages()
		{
			SCDatabase			db;

			db = new SCDatabase();
			db.ConnectionProperties = this.prop;
			return ( db.ListAllImages() );
		}

		[ WebMethod ]
		public virtual byte[] GetImageThumbnail( int id )
		{
			SCDBImage			dbimg;
			Image				thumbnail;
			MemoryStream		mstream;
			byte[]				result;

			dbimg = new SCDBImage();
			dbimg.ConnectionProperties = this.prop;
			dbimg.LoadImage( id );
			// The Bitmap(Image, int, int) constructor scales the image to exactly 100x100 pixels,
			// whatever its aspect ratio.
			thumbnail = new Bitmap( dbimg.Image.Image, 100, 100 );

			mstream = new MemoryStream();
			thumbnail.Save( mstream, ImageFormat.Jpeg );
			// The thumbnail is disposed once it has been encoded; only the byte copy from ToArray
			// is returned.
			thumbnail.Dispose();
			result = mstream.ToArray();
			mstream.Close();

			return ( result );
		}
		
		[ WebMethod ]
		public virtual byte[] GetImageFragment( int id, int x, int y )
		{
			SCDBImage			dbimg;
			MemoryStream		mstream;
			byte[]				result;

			dbimg = new SCDBImage();
			dbimg.ConnectionProperties = this.prop;
			// id here is an image id, not a puzzle id, so the tile comes from the image's fixed
			// grid and not from a scrambled puzzle.
			dbimg.LoadImage( id );

			mstream = new MemoryStream();
			// Pieces is indexed as [row, column], so y comes first.
			dbimg.Image.Pieces[ y, x ].Save( mstream, ImageFormat.Jpeg );
			result = mstream.ToArray();
			mstream.Close();

			return ( result );
		}

		[ WebMethod ]
		public SCScore[] ListAllScores()
		{
			SCHighScores sc = new SCHighScores();
			sc.ConnectionProperties = this.prop;
			return ( sc.ListAllScores() );
		}

		[ WebMethod ]
		public SCScore[] ListScores( int rows, int cols )
		{
			SCHighScores sc = new SCHighScores();
			sc.ConnectionProperties = this.prop;
			return ( sc.ListAllScores( rows, cols ) );
		}

		[ WebMethod ]
		public int AddScore( SCScore s )
		{
			Connection conn;
			
			// A connection is created and passed to the score object, which inserts itself. The
			// method returns s.id as it stands after AddScore.
			conn = new Connection( this.prop );
			conn.Create();
			s.AddScore( conn );
			return ( s.id );
		}

		[ WebMethod ]
		public void DeleteScore( SCScore s )
		{
			Connection conn;
			
			// Same pattern as AddScore, but nothing is returned.
			conn = new Connection( this.prop );
			conn.Create();
			s.DeleteScore( conn );
		}

		#endregion

		#region Component Designer generated code
		
		//Required by the Web Services Designer 
		private IContainer components = null;
				
		private void InitializeComponent()
		{
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components is never assigned in the code shown, so this branch runs only if it has
			// been set.
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion
	}
}
