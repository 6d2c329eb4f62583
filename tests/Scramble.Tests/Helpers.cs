/*
 * Shared fixtures for the database and web tests. They read login properties from the SCRAMBLE_*
 * environment variables, draw a picture whose tiles have distinct colours, cut, save and store
 * such pictures, load puzzles and build scores. The assembly attribute turns off parallel test
 * runs, so tests take turns on the shared database and web app.
 */
using System;
using System.Drawing;
using System.IO;
using Talrorel.Data.ConnectionUtil;
using Talrorel.Drawing.Scramble;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scramble.Tests
{
	/// <summary>The test database and pictures stored in it, as scripts/test.sh sets them up.</summary>
	static class Db
	{
		public static ConnectionProperties Props()
		{
			ConnectionProperties prop = new ConnectionProperties();
			prop.Server = Environment.GetEnvironmentVariable("SCRAMBLE_SERVER");
			prop.Database = Environment.GetEnvironmentVariable("SCRAMBLE_DATABASE");
			prop.Username = Environment.GetEnvironmentVariable("SCRAMBLE_USERNAME");
			prop.Password = Environment.GetEnvironmentVariable("SCRAMBLE_PASSWORD");
			return prop;
		}

		/// <summary>A picture whose every tile of a cols x rows cut has its own bright colour.</summary>
		public static Bitmap Draw(int cols, int rows)
		{
			// Each tile is 20x20 pixels, so a 3x2 cut gives a 60x40 bitmap.
			Bitmap bmp = new Bitmap(cols * 20, rows * 20);
			// Tile (x, y) gets red 100+40x, green 100+40y and blue 250; for example, tile (2, 1)
			// is (180, 140, 250). Tests find a tile's home position from these values. Channel
			// values stay within 255 only for up to 4 columns and 4 rows.
			using (Graphics g = Graphics.FromImage(bmp))
				for (int y = 0; y < rows; y++)
					for (int x = 0; x < cols; x++)
						g.FillRectangle(new SolidBrush(Color.FromArgb(100 + 40 * x, 100 + 40 * y, 250)), x * 20, y * 20, 20, 20);
			return bmp;
		}

		/// <summary>Cuts, saves and stores a new picture, as the AddPicture example does.</summary>
		public static SCImage NewImage(int cols, int rows, string name)
		{
			// A fresh GUID-named directory for each picture keeps the fragment files of different
			// tests apart. The trailing slash is needed because fragment paths are built by
			// appending names to FileDir.
			string dir = Path.Combine(Path.GetTempPath(), "scramble-pics", Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(dir);
			SCImage img = new SCImage(Draw(cols, rows));
			// The whole picture is saved as a PNG first, so FileName names a real file, which the
			// load tests open.
			img.Image.Save(dir + "pic.png");
			img.Cut((uint)cols, (uint)rows);
			img.FileName = dir + "pic.png";
			img.FileDir = dir;
			img.FilePrefix = "frag";
			img.Name = name;
			img.Comment = "drawn by a test";
			// The picture is only cut here, not saved as fragments or stored. Callers run
			// SaveFragments and StoreImage themselves, as Store does.
			return img;
		}

		public static SCPuzzle LoadPuzzle(int pzid)
		{
			SCPuzzle pz = new SCPuzzle();
			pz.ConnectionProperties = Props();
			pz.LoadPuzzle(pzid);
			return pz;
		}

		public static SCScore Score(string name, int moves, int rows, int cols, DateTime date)
		{
			SCScore s = new SCScore();
			s.name = name;
			s.picture = "pic";
			s.moves = moves;
			s.rows = rows;
			s.cols = cols;
			s.date = date;
			return s;
		}

		public static int Store(int cols, int rows, string name)
		{
			SCImage img = NewImage(cols, rows, name);
			img.SaveFragments();
			SCDBImage dbimg = new SCDBImage();
			dbimg.ConnectionProperties = Props();
			dbimg.Image = img;
			return dbimg.StoreImage();
		}
	}
}
