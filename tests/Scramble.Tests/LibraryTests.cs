/*
 * Integration tests for the picture library against the live database. They cover listing and
 * loading stored pictures, cleanup when saving fragments fails, and playing a puzzle whose moves
 * are written through to the database. They also cover adding, listing, trimming and deleting high
 * scores, including through replacement delegates. Each test stores its own pictures or scores and
 * checks only for those, so rows left by other tests do not matter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Talrorel.Data.ConnectionUtil;
using Talrorel.Drawing.Scramble;
using Xunit;

namespace Scramble.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void DatabaseListsEveryPicture()
		{
			int a = Db.Store(3, 2, "first"), b = Db.Store(2, 2, "second");
			SCDatabase db = new SCDatabase();
			db.ConnectionProperties = Db.Props();
			List<string> listed = new List<string>();
			foreach (SCImageData d in db.ListAllImages())
				listed.Add(d.id + " " + d);
			// An image data entry prints as its name followed by columns x rows, so the 3x2
			// picture "first" lists as "first (3x2)" after its id.
			Assert.Contains(a + " first (3x2)", listed);
			Assert.Contains(b + " second (2x2)", listed);
			Assert.Equal("second", db.ListImage(b).name);
			// An unknown id gives an entry whose id is -1, not null and not an exception.
			Assert.Equal(-1, db.ListImage(-5).id);
		}

		[Fact]
		public void StoredPictureLoadsBack()
		{
			SCImage img = Db.NewImage(3, 2, "stored");
			img.SaveFragments();
			SCDBImage dbimg = new SCDBImage();
			dbimg.ConnectionProperties = Db.Props();
			dbimg.Image = img;
			int id = dbimg.StoreImage();

			SCDBImage back = new SCDBImage();
			back.ConnectionProperties = Db.Props();
			// Another reader of the picture's file doesn't stop the load.
			using (new FileStream(img.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				back.LoadImage(id);
			Assert.Equal(3u, back.Image.Columns);
			Assert.Equal(2u, back.Image.Rows);
			Assert.Equal(img.Names, back.Image.Names);
			// Fragments are numbered row by row from 000, so row 1, column 2 of a 3-column cut is
			// 1*3+2 = 5, which gives frag005.jpg.
			Assert.Equal(img.FileDir + "frag005.jpg", back.Image.Names[1, 2]);
			Bitmap piece = (Bitmap)back.Image.Pieces[1, 2];
			Assert.Equal(20, piece.Width);
			// Tile (2, 1) of Db.Draw is (100+80, 100+40, 250); Near allows for the colour lost
			// when the fragment was saved as JPEG.
			Assert.Equal(Color.FromArgb(180, 140, 250).ToArgb(), piece.GetPixel(10, 10).ToArgb(), new Near());
			Assert.Throws<ApplicationException>(() => back.LoadImage(-5));
		}

		[Fact]
		public void FailedSaveRemovesItsFiles()
		{
			SCImage img = Db.NewImage(2, 2, "full");
			// Only 000 and 001 are free, so the third piece fails.
			for (int i = 2; i < 1000; i++)
				File.WriteAllText(string.Format("{0}frag{1:D3}.jpg", img.FileDir, i), "");
			// Fragment names have three digits, so 000 to 999 are the only names available in the
			// directory.
			Assert.Throws<ApplicationException>(() => img.SaveFragments());
			Assert.False(File.Exists(img.FileDir + "frag000.jpg"));
			Assert.False(File.Exists(img.FileDir + "frag001.jpg"));
			Assert.Null(img.Names);
		}

		/// <summary>Colours equal but for JPEG's loss.</summary>
		class Near: IEqualityComparer<int>
		{
			public bool Equals(int a, int b)
			{
				Color x = Color.FromArgb(a), y = Color.FromArgb(b);
				// Sums the channel differences and accepts totals under 30; for example,
				// (180,140,250) against (175,143,248) gives 5+3+2 = 10.
				return Math.Abs(x.R - y.R) + Math.Abs(x.G - y.G) + Math.Abs(x.B - y.B) < 30;
			}

			/// <summary>
			/// A constant hash sends every pair on to Equals. A tolerance comparison needs this,
			/// because near colours would otherwise hash apart.
			/// </summary>
			public int GetHashCode(int a)
			{
				return 0;
			}
		}

		[Fact]
		public void PuzzleIsPlayedAgainstTheDatabase()
		{
			SCPuzzle pz = new SCPuzzle();
			pz.ConnectionProperties = Db.Props();
			int pzid = pz.CreatePuzzle(Db.Store(3, 2, "puzzle"), "session");
			Assert.True(pz.IsOrdered());
			// In an ordered 3x2 puzzle the blank is in the bottom-right corner, so it cannot move
			// Right but can move Left.
			Assert.False(pz.CanMove(SCDir.Right));
			Assert.True(pz.CanMove(SCDir.Left));
			pz.Move(SCDir.Left);
			// After this line the puzzle counts one move, and the reloaded puzzle must read the
			// same count back from the database.
			pz.Moves++;

			SCPuzzle back = Db.LoadPuzzle(pzid);
			Assert.Equal(1, back.Moves);
			Assert.Equal(1, back.X);
			Assert.Equal(1, back.Y);
			Assert.Equal(pz.Pieces, back.Pieces);
			Assert.False(back.IsOrdered());
			back.Move(SCDir.Right);
			// Moving on a puzzle loaded by id writes through to the database, because a separate
			// fresh load sees the restored order.
			Assert.True(Db.LoadPuzzle(pzid).IsOrdered());

			back.Scramble(15);
			SCPuzzle again = Db.LoadPuzzle(pzid);
			Assert.Equal(back.Pieces, again.Pieces);
			Assert.Equal(back.X, again.X);
			Assert.Equal(back.Y, again.Y);
			foreach (SCPuzzleFrag f in again.Pieces) {
				Bitmap shown;
				// LoadFragmentImage takes a slot (x, y) and must return the tile that sits there,
				// the one from the fragment's home (imx, imy). The open FileStream checks that
				// another reader of the file does not block the load.
				using (new FileStream(again.Image.Image.Names[f.imy, f.imx], FileMode.Open, FileAccess.Read, FileShare.Read))
					shown = (Bitmap)again.LoadFragmentImage(pzid, (uint)f.x, (uint)f.y);
				Bitmap tile = (Bitmap)again.Image.Image.Pieces[f.imy, f.imx];
				Assert.Equal(tile.GetPixel(10, 10), shown.GetPixel(10, 10));
			}
		}

		static SCScore Score(string name, int moves, int rows, int cols)
		{
			return Db.Score(name, moves, rows, cols, new DateTime(2003, 7, 11, 12, 30, 15));
		}

		static SCHighScores HighScores(int rows, int cols, int num)
		{
			SCHighScores hs = new SCHighScores();
			hs.ConnectionProperties = Db.Props();
			hs.Rows = rows;
			hs.Columns = cols;
			hs.ScoreNum = num;
			return hs;
		}

		static int[] Moves(SCScore[] scores)
		{
			return Array.ConvertAll(scores, s => s.moves);
		}

		[Fact]
		public void ScoresAreAddedListedAndDeleted()
		{
			Connection conn = new Connection(Db.Props());
			conn.Create();
			SCScore s = Score("ann", 31, 7, 5);
			s.AddScore(conn);
			SCHighScores hs = HighScores(7, 5, 10);
			Assert.Contains(s, hs.ListAllScores());
			Assert.Equal(new[] { s }, hs.ListAllScores(7, 5));
			Assert.Empty(hs.ListAllScores(5, 7));
			s.DeleteScore(conn);
			Assert.Empty(hs.ListAllScores(7, 5));
		}

		[Fact]
		public void TopScoresAreKept()
		{
			Connection conn = new Connection(Db.Props());
			conn.Create();
			foreach (int moves in new[] { 50, 20, 40, 30 })
				Score("p" + moves, moves, 6, 4).AddScore(conn);
			SCHighScores hs = HighScores(6, 4, 3);
			// ListTop and SelectTop both give the best three of the four 6x4 scores. IsHighScore
			// accepts a move count equal to the worst of them, 40, and rejects 41.
			Assert.Equal(new[] { 20, 30, 40 }, Moves(hs.ListTop(6, 4, 3)));
			Assert.Equal(new[] { 20, 30, 40 }, Moves(hs.SelectTop()));
			Assert.True(hs.IsHighScore(40));
			Assert.False(hs.IsHighScore(41));

			// On a full list the worst entry is deleted to make room.
			Assert.Equal(1, hs.UpdateScore(Score("new", 25, 6, 4)));
			Assert.Equal(new[] { 20, 25, 30 }, Moves(hs.Scores));
			Assert.Equal(new[] { 20, 25, 30, 50 }, Moves(hs.ListTop(6, 4, 10)));
			// A score outside the top stores nothing.
			Assert.Equal(4, hs.UpdateScore(Score("late", 60, 6, 4)));
			Assert.Equal(4, hs.ListAllScores(6, 4).Length);
		}

		[Fact]
		public void DelegatesReplaceTheBuiltInSql()
		{
			List<string> calls = new List<string>();
			SCHighScores hs = HighScores(8, 8, 2);
			hs.ListAllScoresDlg = c => new[] { Score("a", 10, 8, 8), Score("b", 20, 8, 8) };
			hs.AddScoreDlg = (ref SCScore s, Connection c) => { calls.Add("add " + s.name); return 0; };
			hs.DeleteScoreDlg = (s, c) => calls.Add("delete " + s.name);
			Assert.Equal(1, hs.UpdateScore(Score("c", 15, 8, 8)));
			// With delegates set, UpdateScore lists scores through ListAllScoresDlg and deletes
			// the worst through DeleteScoreDlg before adding through AddScoreDlg. It touches no
			// database rows, as the empty 8x8 listing below shows.
			Assert.Equal(new[] { "delete b", "add c" }, calls);
			Assert.Equal(new[] { 10, 15 }, Moves(hs.Scores));
			Assert.Empty(HighScores(8, 8, 2).ListAllScores(8, 8));
		}
	}
}
