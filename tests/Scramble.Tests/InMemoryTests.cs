using System;
using Talrorel.Drawing.Scramble;
using Xunit;

namespace Scramble.Tests
{
	public class InMemoryTests
	{
		[Fact]
		public void PuzzleIsPlayedInMemory()
		{
			SCImage img = new SCImage(Db.Draw(3, 2));
			img.Cut(3, 2);
			SCPuzzle pz = new SCPuzzle();
			pz.DisableDB = true;
			pz.BuildPuzzle(img.Data, img.Pieces);
			Assert.Throws<ApplicationException>(() => pz.CreatePuzzle(1, "session"));
			Assert.True(pz.IsOrdered());
			Assert.Equal(2, pz.X);
			Assert.Equal(1, pz.Y);

			// At the bottom-right edge Down and Right do nothing.
			Assert.False(pz.CanMove(SCDir.Down));
			pz.Move(SCDir.Right);
			Assert.True(pz.IsOrdered());
			Assert.Equal(2, pz.X);

			pz.Move(SCDir.Up);
			Assert.Equal(0, pz.Y);
			Assert.Equal(0, pz.Pieces[1, 2].imy);
			Assert.Equal(1, pz.Pieces[0, 2].imy);
			Assert.False(pz.IsOrdered());
			pz.Move(SCDir.Down);
			Assert.True(pz.IsOrdered());

			pz.Scramble(25);
			// The blank tile stands where the empty slot is, and every tile is shown once.
			Assert.Equal(2, pz.Pieces[pz.Y, pz.X].imx);
			Assert.Equal(1, pz.Pieces[pz.Y, pz.X].imy);
			bool[,] seen = new bool[2, 3];
			foreach (SCPuzzleFrag f in pz.Pieces)
				seen[f.imy, f.imx] = true;
			foreach (bool b in seen)
				Assert.True(b);
		}

		static SCScore Score(string name, int moves, int rows, int cols, int day)
		{
			return Db.Score(name, moves, rows, cols, new DateTime(2003, 7, day));
		}

		[Fact]
		public void ScoresSortBestFirst()
		{
			SCScore[] arr = {
				Score("b", 12, 3, 3, 1),
				Score("a", 12, 3, 3, 1),
				Score("old", 12, 4, 4, 1),
				Score("new", 12, 4, 4, 2),
				Score("worst", 30, 5, 5, 9),
				Score("best", 8, 2, 2, 1),
			};
			Array.Sort(arr);
			string[] names = Array.ConvertAll(arr, s => s.name);
			// Fewer moves first; then the larger grid, the more recent date, then by name.
			Assert.Equal(new[] { "best", "new", "old", "a", "b", "worst" }, names);
		}
	}
}
