/*
 * Keeps a sliding-puzzle board as a grid of SCPuzzleFrag cells plus a cursor cell and a move
 * count, and optionally mirrors that state into the scpuzzles and scpuzzlefrag tables.
 * CreatePuzzle builds a solved board and inserts it, LoadPuzzle reads a stored board back, and
 * BuildPuzzle sets one up from supplied image data without any query. Each move swaps the fragment
 * at the cursor with a neighbour's and shifts the cursor, writing both the swap and the new
 * position to the database unless DisableDB is set. ConnectionProperties must be set before any
 * database-backed call, since that setter is what creates the connection.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Collections;
using Talrorel.Misc.VCS;
using Talrorel.Data.ConnectionUtil;

namespace Talrorel.Drawing.Scramble
{
	public class SCPuzzle: IVersioned
	{
		private ConnectionProperties	prop;
		/// <summary>
		/// Null until ConnectionProperties is set, so every database-backed method needs that
		/// property assigned first.
		/// </summary>
		protected Connection			conn;
		protected SCDBImage				image;
		/// <summary>
		/// Indexed [row, column], that is [y, x], matching the image's Rows by Columns.
		/// </summary>
		protected SCPuzzleFrag[,]		pieces;
		/// <summary>
		/// Stays -1 until CreatePuzzle inserts a row or LoadPuzzle succeeds, and is the key for
		/// every later update.
		/// </summary>
		protected int					id;
		protected int					moves;
		protected int					curx;
		protected int					cury;
		/// <summary>
		/// When true, the Move methods skip writing the cursor position, so Scramble can write it
		/// once at the end.
		/// </summary>
		protected bool					hold;
		protected bool					disabledb;
		
		
		public SCPuzzle()
		{
			conn = null;
			prop = null;
			image = null;
			pieces = null;
			// -1 marks that no puzzle is loaded and no cursor is placed.
			id = curx = cury = -1;
			moves = 0;
			hold = disabledb = false;
		}
		
		public virtual string VCSTag
		{
			get
			{
				return "$Talrorel: cs/misc/Scramble/libscpic/SCPuzzle.cs,v 1.5 2003/07/11 23:32:02 devuser Exp $";
			}
		}
		
		
		/// <summary>
		/// The setter closes any existing connection before replacing it, and calls Create on the
		/// new one; the same properties are later handed to each SCDBImage this class builds.
		/// </summary>
		public ConnectionProperties ConnectionProperties
		{
			get
			{
				return prop;
			}
			set
			{
				if (conn != null)
					conn.Close();
				prop = value;
				conn = new Connection(prop);
				conn.Create();
			}
		}
		
		public SCDBImage Image
		{
			get
			{
				return image;
			}
		}
		
		public int X
		{
			get
			{
				return curx;
			}
		}
		
		public int Y
		{
			get
			{
				return cury;
			}
		}
		
		/// <summary>
		/// Loads the image, builds an ordered board with the cursor in the bottom-right cell, and
		/// inserts one puzzle row plus one fragment row per cell; returns the new puzzle id.
		/// </summary>
		public int CreatePuzzle(int imgid, string sess)
		{
			if (disabledb)
				throw new ApplicationException("For operation without a database, use BuildPuzzle()");
			// Reset first so the catch block can tell whether the puzzle row was already inserted.
			id = -1;
			ConnectionState			state = ConnectionState.Closed;
			int						x, y;
			IDbCommand				cmd;
			try
			{
				image = new SCDBImage();
				image.ConnectionProperties = prop;
				image.LoadImage(imgid);
				// For a 4-column, 3-row image this puts the cursor at (3, 2).
				curx = (int) image.Image.Columns - 1;
				cury = (int) image.Image.Rows - 1;
				InitPieces();
			
				cmd = conn.CreateCommand();
				cmd.CommandText = "INSERT INTO scpuzzles(pz_pic, pz_session, pz_moves, pz_curx, pz_cury) " + 
					"VALUES(@pic, @sess, 0, @curx, @cury)";
				IDbDataParameter parm = cmd.CreateParameter();
				parm.ParameterName = "@pic";
				parm.DbType = DbType.Int32;
				parm.Value = imgid;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@sess";
				parm.DbType = DbType.String;
				parm.Value = sess;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@curx";
				parm.DbType = DbType.Int32;
				parm.Value = curx;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@cury";
				parm.DbType = DbType.Int32;
				parm.Value = cury;
				cmd.Parameters.Add(parm);
				// The value returned by StateOpen is kept so the finally block can pass it to
				// StateRestore.
				state = conn.StateOpen();
				cmd.ExecuteNonQuery();
				// Read right after the puzzle insert, before the fragment inserts run on the same
				// connection.
				id = conn.LastInsertID();
				// Each cell stores its own image position, so the stored puzzle starts solved.
				for (y = 0; y < image.Image.Rows; y ++)
				{
					for (x = 0; x < image.Image.Columns; x ++)
					{
						cmd = conn.CreateCommand();
						cmd.CommandText = String.Format("INSERT INTO scpuzzlefrag(pzf_puzzle, pzf_x, pzf_y, pzf_imx, pzf_imy)\r\n" + 
							"VALUES({0}, {1}, {2}, {3}, {4})", id, x, y, x, y);
						cmd.ExecuteNonQuery();
					}
				}
			}
			catch (Exception excep)
			{
				// Cleanup runs only if the puzzle row exists; its own errors are swallowed so the
				// original exception is the one that reaches the caller.
				if (id != -1)
				{
					try
					{
						cmd = conn.CreateCommand();
						cmd.CommandText = "DELETE FROM scpuzzles WHERE pz_id = " + id.ToString();
						cmd.ExecuteNonQuery();
						cmd = conn.CreateCommand();
						cmd.CommandText = "DELETE FROM scpuzzlefrag WHERE pzf_puzzle = " + id.ToString();
						cmd.ExecuteNonQuery();
					}
					catch
					{}
				}
				throw (excep);
			}
			finally
			{
				try
				{
					conn.StateRestore(state);
				}
				catch
				{}
			}
			return id;
		}



		/// <summary>
		/// Reads the puzzle row, loads its image, then fills a fresh grid from the fragment rows.
		/// Moves and the cursor are overwritten as soon as the first row is read, while id, image
		/// and pieces change only after every fragment has loaded.
		/// </summary>
		public void LoadPuzzle(int pzid)
		{
			if (disabledb)
				throw new ApplicationException("For operation without a database, use BuildPuzzle()");
			ConnectionState			state = ConnectionState.Closed;
			IDbCommand				cmd;
			IDbDataParameter		parm;
			IDataReader				rdr = null;
			try
			{
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT * FROM scpuzzles WHERE pz_id = @id";
				parm = cmd.CreateParameter();
				parm.ParameterName = "@id";
				parm.DbType = DbType.Int32;
				parm.Value = pzid;
				cmd.Parameters.Add(parm);
				state = conn.StateOpen();
				rdr = cmd.ExecuteReader();
				// A missing reader and an empty result are both treated as an unknown puzzle id.
				if (rdr == null || rdr.Read() == false)
					throw new ApplicationException("No puzzle with id " + pzid.ToString() + " found in the database");
				int					imgid = (int) rdr["pz_pic"];
				moves = (int) rdr["pz_moves"];
				curx = (int) rdr["pz_curx"];
				cury = (int) rdr["pz_cury"];
				// Closed and cleared before the next query so the finally block closes only a
				// reader that is still open.
				rdr.Close();
				rdr = null;
				SCDBImage			dbimg = new SCDBImage();
				dbimg.ConnectionProperties = prop;
				dbimg.LoadImage(imgid);
				// Sized from the image; any cell with no matching row keeps the all-default
				// struct.
				SCPuzzleFrag[,]		pcs = new SCPuzzleFrag[dbimg.Image.Rows,dbimg.Image.Columns];
				SCPuzzleFrag		pc;
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT * FROM scpuzzlefrag WHERE pzf_puzzle = @id";
				parm = cmd.CreateParameter();
				parm.ParameterName = "@id";
				parm.DbType = DbType.Int32;
				parm.Value = pzid;
				cmd.Parameters.Add(parm);
				rdr = cmd.ExecuteReader();
				if (rdr == null || rdr.Read() == false)
					throw new ApplicationException("No pieces found for puzzle " + pzid.ToString());
				// A do-while because the check above already advanced to the first row; a row
				// repeating a position overwrites the earlier one.
				do {
					pc.x = (int)	rdr["pzf_x"];
					pc.y = (int)	rdr["pzf_y"];
					pc.imx = (int)	rdr["pzf_imx"];
					pc.imy = (int)	rdr["pzf_imy"];
					pcs[pc.y,pc.x] = pc;
				} while (rdr.Read());
				rdr.Close();
				rdr = null;
				id = pzid;
				image = dbimg;
				pieces = pcs;
			}
			finally
			{
				// Non-null here only when an exception left a reader open.
				if (rdr != null)
				{
					try
					{
						rdr.Close();
					}
					catch
					{}
				}
				try
				{
					conn.StateRestore(state);
				}
				catch
				{}
			}
		}
		
		/// <summary>
		/// True only when every cell shows its own fragment; the first cell whose imx or imy
		/// differs from its x or y returns false, e.g. pieces[0,1] holding imx 0.
		/// </summary>
		public bool IsOrdered()
		{
			uint	rows = image.Image.Rows;
			uint	cols = image.Image.Columns;
			uint	x, y;
			for (y = 0; y < rows; y ++)
			{
				for (x = 0; x < cols; x ++)
				{
					if (pieces[y,x].imx != pieces[y,x].x || pieces[y,x].imy != pieces[y,x].y)
						return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Replaces the grid with a solved one sized from the image; it touches neither the cursor
		/// nor the database.
		/// </summary>
		public void InitPieces()
		{
			uint					rows = image.Image.Rows;
			uint					cols = image.Image.Columns;
			uint					x, y;
			SCPuzzleFrag[,]			pcs = new SCPuzzleFrag[rows,cols];
			for (y = 0; y < rows; y ++)
			{
				for (x = 0; x < cols; x ++)
				{
					pcs[y,x].imx = pcs[y,x].x = (int)x;
					pcs[y,x].imy = pcs[y,x].y = (int)y;
				}
			}
			pieces = pcs;
		}
		
		/// <summary>
		/// Joins the fragment row at display cell (x, y) to the fragment file for the image
		/// position it holds, and returns that file as a bitmap.
		/// </summary>
		public Image LoadFragmentImage(int pzid, uint x, uint y)
		{
			if (disabledb)
				throw new ApplicationException("For operation without a database, use BuildPuzzle()");
			ConnectionState			state = ConnectionState.Closed;
			IDbCommand				cmd;
			IDbDataParameter		parm;
			FileStream				file = null;
			Image					img = null;
			Image					img2;
			try
			{
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT frag_fname\r\n" + 
					"FROM scpuzzlefrag\r\n" + 
					"JOIN scpuzzles ON pz_id = pzf_puzzle\r\n" + 
					"JOIN scfragments ON frag_pic = pz_pic AND frag_x = pzf_imx AND frag_y = pzf_imy\r\n" + 
					"WHERE pzf_puzzle=@id and pzf_x=@x and pzf_y=@y";
				parm = cmd.CreateParameter();
				parm.ParameterName = "@id";
				parm.DbType = DbType.Int32;
				// Once a puzzle is loaded or created, its own id is used and pzid is ignored.
				if (id == -1)
					parm.Value = pzid;
				else
					parm.Value = id;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@x";
				parm.DbType = DbType.Int32;
				parm.Value = (int)x;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@y";
				parm.DbType = DbType.Int32;
				parm.Value = (int)y;
				cmd.Parameters.Add(parm);
				state = conn.StateOpen();
				// ExecuteScalar returns the first column of the first matching row.
				string					fname = (string) cmd.ExecuteScalar();
				file = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read);
				// A Bitmap built from a stream needs that stream for its lifetime, so it is copied
				// into a second Bitmap; the first is then disposed and the file closed.
				img2 = new Bitmap(file);
				img = new Bitmap(img2);
				img2.Dispose();
				file.Close();
				file = null;
			}
			finally
			{
				try
				{
					conn.StateRestore(state);
				}
				catch
				{}
				// Still set only when an exception happened before the file was closed above.
				if (file != null)
				{
					try
					{
						file.Close();
					}
					catch
					{}
				}
			}
			return img;
		}
		
		/// <summary>
		/// Runs two updates with the same SQL: the row for (x1, y1) gets the image position now
		/// held at (x2, y2), and the reverse. It reads the in-memory grid, so it must run before
		/// that grid is swapped. Example: if (3,2) holds (3,2) and (3,1) holds (1,0), row (3,2)
		/// becomes (1,0) and row (3,1) becomes (3,2).
		/// </summary>
		public void SwitchFragmentsDB(int x1, int y1, int x2, int y2)
		{
			ConnectionState			state = ConnectionState.Closed;
			try
			{
				IDbCommand				cmd;
				IDbDataParameter		parm;
				string					cmdtext = 
					"UPDATE scpuzzlefrag\r\n" + 
					"SET pzf_imx = @imx, pzf_imy= @imy\r\n" + 
					"WHERE pzf_puzzle = @id AND pzf_x = @x AND pzf_y = @y";
				cmd = conn.CreateCommand();
				cmd.CommandText = cmdtext;
				parm = cmd.CreateParameter();
				parm.ParameterName = "@id";
				parm.DbType = DbType.Int32;
				parm.Value = id;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@x";
				parm.DbType = DbType.Int32;
				parm.Value = x1;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@y";
				parm.DbType = DbType.Int32;
				parm.Value = y1;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@imx";
				parm.DbType = DbType.Int32;
				parm.Value = pieces[y2,x2].imx;
				cmd.Parameters.Add(parm);


				parm = cmd.CreateParameter();
				parm.ParameterName = "@imy";
				parm.DbType = DbType.Int32;
				parm.Value = pieces[y2,x2].imy;
				cmd.Parameters.Add(parm);
				state = conn.StateOpen();
				cmd.ExecuteNonQuery();
				cmd = conn.CreateCommand();
				cmd.CommandText = cmdtext;
				parm = cmd.CreateParameter();
				parm.ParameterName = "@id";
				parm.DbType = DbType.Int32;
				parm.Value = id;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@x";
				parm.DbType = DbType.Int32;
				parm.Value = x2;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@y";
				parm.DbType = DbType.Int32;
				parm.Value = y2;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@imx";
				parm.DbType = DbType.Int32;
				parm.Value = pieces[y1,x1].imx;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@imy";
				parm.DbType = DbType.Int32;
				parm.Value = pieces[y1,x1].imy;
				cmd.Parameters.Add(parm);
				
				// Second update, for the (x2, y2) row.
				cmd.ExecuteNonQuery();
			}
			finally
			{
				try
				{
					conn.StateRestore(state);
				}
				catch
				{}
			}
		}
		
		/// <summary>
		/// The database is written first, so if it throws, the in-memory grid is left unswapped.
		/// </summary>
		public void SwitchFragments(int x1, int y1, int x2, int y2)
		{
			if (!disabledb)
				SwitchFragmentsDB(x1, y1, x2, y2);
			int					tmpx, tmpy;
			tmpx = pieces[y1,x1].imx;
			tmpy = pieces[y1,x1].imy;
			pieces[y1,x1].imx = pieces[y2,x2].imx;
			pieces[y1,x1].imy = pieces[y2,x2].imy;
			pieces[y2,x2].imx = tmpx;
			pieces[y2,x2].imy = tmpy;
		}
		
		/// <summary>
		/// The CanMove checks test only whether the cursor has a neighbour on that side of the
		/// grid.
		/// </summary>
		public bool CanMoveUp()
		{
			return (cury > 0);
		}
		public bool CanMoveDown()
		{
			return (cury < image.Image.Rows - 1);
		}
		public bool CanMoveLeft()
		{
			return (curx > 0);
		}
		public bool CanMoveRight()
		{
			return (curx < image.Image.Columns - 1);
		}
		
		/// <summary>
		/// Each Move does nothing at an edge; otherwise it swaps the cursor cell with its neighbour
		/// and then moves the cursor, e.g. from (3,2) MoveUp swaps with (3,1) and sets cury to 1.
		/// None of them changes the move count, which callers set through Moves.
		/// </summary>
		public void MoveUp()
		{
			if (!CanMoveUp())
				return;
			SwitchFragments(curx, cury, curx, cury - 1);
			cury --;
			if (!hold)
				UpdateDBPos();
		}
		public void MoveDown()
		{
			if (!CanMoveDown())
				return;
			SwitchFragments(curx, cury, curx, cury + 1);
			cury ++;
			if (!hold)
				UpdateDBPos();
		}
		public void MoveLeft()
		{
			if (!CanMoveLeft())
				return;
			SwitchFragments(curx, cury, curx - 1, cury);
			curx --;
			if (!hold)
				UpdateDBPos();
		}
		public void MoveRight()
		{
			if (!CanMoveRight())
				return;
			SwitchFragments(curx, cury, curx + 1, cury);
			curx ++;
			if (!hold)
				UpdateDBPos();
		}
		
		/// <summary>
		/// Any value outside the four defined directions throws.
		/// </summary>
		public bool CanMove(SCDir dir)
		{
			switch (dir)
			{
				case SCDir.Up:		return CanMoveUp();
				case SCDir.Down:	return CanMoveDown();
				case SCDir.Left:	return CanMoveLeft();
				case SCDir.Right:	return CanMoveRight();
				default:
					throw new ArgumentException("Invalid direction " + dir, "dir");
			}
		}
		
		public void Move(SCDir dir)
		{
			switch (dir)
			{
				case SCDir.Up:		MoveUp();		return;
				case SCDir.Down:	MoveDown();		return;
				case SCDir.Left:	MoveLeft();		return;
				case SCDir.Right:	MoveRight();	return;
				default:
					throw new ArgumentException("Invalid direction " + dir, "dir");
			}
		}
		
		/// <summary>
		/// Makes movecount random moves and never directly undoes the previous one; fewer than 1
		/// does nothing. The first move is Up or Left at even odds, and each later one is picked
		/// from the legal directions other than the reverse of the last move.
		/// </summary>
		public void Scramble(int movecount)
		{
			if (movecount < 1)
				return;
			ArrayList				ar = new ArrayList();
			Random					rnd = new Random();
			SCDir[]					ways;
			SCDir					dir;
			// With hold set, each fragment swap is still written at once, but the cursor position
			// is stored only once at the end.
			hold = true;
			dir = ((rnd.Next(2) == 1) ? SCDir.Up : SCDir.Left);
			Move(dir);
			// dir now holds the direction that would undo the last move, which the next step
			// excludes.
			dir = ReverseDir(dir);
			for (int i = 1; i < movecount; i ++)
			{
				ar.Clear();
				if (dir != SCDir.Up && CanMoveUp())
					ar.Add(SCDir.Up);
				if (dir != SCDir.Down && CanMoveDown())
					ar.Add(SCDir.Down);
				if (dir != SCDir.Left && CanMoveLeft())
					ar.Add(SCDir.Left);
				if (dir != SCDir.Right && CanMoveRight())
					ar.Add(SCDir.Right);
				// Converts the candidate list to a typed array for random indexing.
				ways = (SCDir[]) ar.ToArray(typeof(SCDir));
				dir = ways[rnd.Next(ways.Length)];
				Move(dir);
				dir = ReverseDir(dir);
			}
			hold = false;
			UpdateDBPos();
		}
		
		/// <summary>
		/// Maps each direction to its opposite; undefined values throw.
		/// </summary>
		protected SCDir ReverseDir(SCDir dir)
		{
			switch (dir)
			{
				case SCDir.Up:		return SCDir.Down;
				case SCDir.Down:	return SCDir.Up;
				case SCDir.Left:	return SCDir.Right;
				case SCDir.Right:	return SCDir.Left;
				default:
					throw new ArgumentException("Invalid direction " + dir, "dir");
			}
		}
		
		/// <summary>
		/// Stores the cursor for this puzzle id; does nothing when the database is disabled.
		/// </summary>
		protected void UpdateDBPos()
		{
			if (disabledb)
				return;
			ConnectionState			state = ConnectionState.Closed;
			try
			{
				IDbCommand				cmd;
				cmd = conn.CreateCommand();
				cmd.CommandText = String.Format("UPDATE scpuzzles SET pz_curx = {0}, pz_cury = {1} WHERE pz_id = {2}", 
					curx, cury, id);
				state = conn.StateOpen();
				cmd.ExecuteNonQuery();
			}
			finally
			{
				try
				{
					conn.StateRestore(state);
				}
				catch
				{}
			}
		}
		
		/// <summary>
		/// Stores the move count for this puzzle id; does nothing when the database is disabled.
		/// </summary>
		protected void UpdateDBMoves()
		{
			if (disabledb)
				return;
			ConnectionState			state = ConnectionState.Closed;
			try
			{
				IDbCommand				cmd;
				cmd = conn.CreateCommand();
				cmd.CommandText = String.Format("UPDATE scpuzzles SET pz_moves = {0} WHERE pz_id = {1}", 
					moves, id);
				state = conn.StateOpen();
				cmd.ExecuteNonQuery();
			}
			finally
			{
				try
				{
					conn.StateRestore(state);
				}
				catch
				{}
			}
		}
		
		/// <summary>
		/// Setting the count writes it to the database at once unless it is disabled.
		/// </summary>
		public int Moves
		{
			get
			{
				return moves;
			}
			set
			{
				moves = value;
				UpdateDBMoves();
			}
		}
		
		/// <summary>
		/// A plain flag; changing it neither opens nor closes the connection.
		/// </summary>
		public bool DisableDB
		{
			get
			{
				return disabledb;
			}
			set
			{
				disabledb = value;
			}
		}
		
		/// <summary>
		/// Sets up a solved board from supplied image data and fragment images without querying;
		/// the pieces parameter holds fragment images and is separate from the grid field. It
		/// leaves id and disabledb as they are, so DisableDB must be true before moving such a
		/// puzzle or each move will try to write to the database.
		/// </summary>
		public void BuildPuzzle(SCImageData data, Image[,] pieces)
		{
			image = new SCDBImage();
			image.Image = new SCImage();
			image.Image.Data = data;
			image.Image.Pieces = pieces;
			InitPieces();
			curx = (int) image.Image.Columns - 1;
			cury = (int) image.Image.Rows - 1;
			moves = 0;
		}
		
		/// <summary>
		/// Returns the live grid array, so changes to it change the puzzle itself.
		/// </summary>
		public SCPuzzleFrag[,] Pieces
		{
			get
			{
				return pieces;
			}
		}
	}
}
