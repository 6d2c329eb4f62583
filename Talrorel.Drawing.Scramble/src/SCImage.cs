namespace Talrorel.Drawing.Scramble
{
	using System;
	using System.Drawing;
	using System.IO;
	
	using Talrorel.Misc.VCS;
	
	///<summary>
	/// A class implementing Scramble puzzle pictures.
	/// Since the image can be broken into pieces along two perpendicular axes only,
	/// a two-dimensional array where the first index represents the rows and the second index
	/// represents the columns is used to describe the pieces. Likewise, a two-dimensional
	/// <c>string</c> array is used to describe the names of the image fragment files.
	/// </summary>
	public class SCImage: IVersioned
	{
		protected Image img;
		protected SCImageData data;
		protected Image[,] pieces;
		protected string[,] fragnames;

		/// <summary>
		/// The class version tag
		/// </summary>
		public virtual string VCSTag {
			get {
				return "$Talrorel: cs/misc/Scramble/libscpic/SCImage.cs,v 1.5 2003/07/10 07:42:36 devel Exp $";
			}
		}

		/// <summary>
		/// The constructor
		/// </summary>
		public SCImage() {
			img = null;
			pieces = null;
			data = new SCImageData();
			data.id = -1;
			// Fragment files default to the ".jpg" suffix, and -1 marks an image not yet stored.
			data.filesuffix = ".jpg";
		}

		/// <summary>
		/// Another constructor that takes an image as an argument.
		/// </summary>
		/// <param name="nimg">The image.</param>
		public SCImage(Image nimg): this() {
			Image = nimg;
		}

		/// <summary>
		/// The image.
		/// </summary>
		public Image Image {
			get {
				return img;
			}
			
			set {
				img = value;
				// A new image resets every setting, including file names, size and id, but leaves
				// Pieces and Names as they were.
				data = new SCImageData();
				data.id = -1;
				data.filesuffix = ".jpg";
			}
		}

		/// <summary>
		/// The file name of the stored image, if any.
		/// </summary>
		public string FileName {
			get {
				return data.filename;
			}
			
			set {
				data.filename = value;
			}
		}

		/// <summary>
		/// The file name base for the image fragments.
		/// </summary>
		public string FileDir {
			get {
				return data.filedir;
			}
			
			set {
				data.filedir = value;
			}
		}

		/// <summary>
		/// The file name prefix for the image fragments.
		/// </summary>
		public string FilePrefix {
			get {
				return data.fileprefix;
			}
			
			set {
				data.fileprefix = value;
			}
		}

		/// <summary>
		/// The file name suffix for the image fragments.
		/// </summary>
		public string FileSuffix {
			get {
				return data.filesuffix;
			}
			
			set {
				data.filesuffix = value;
			}
		}

		/// <summary>
		/// The number of columns the image is cut into.
		/// </summary>
		public uint Columns {
			get {
				return data.cols;
			}
		}

		/// <summary>
		/// The number of rows the image is cut into.
		/// </summary>
		public uint Rows {
			get {
				return data.rows;
			}
		}

		/// <summary>
		/// The image fragments.
		/// </summary>
		public Image[,] Pieces {
			get {
				return pieces;
			}
			
			set {
				pieces = value;
				// Row and column counts always follow the pieces array, so Rows and Columns match
				// what was assigned.
				data.rows = (uint)(pieces.GetUpperBound(0) - pieces.GetLowerBound(0) + 1);
				data.cols = (uint)(pieces.GetUpperBound(1) - pieces.GetLowerBound(1) + 1);
			}
		}

		/// <summary>
		/// The image fragment file names.
		/// </summary>
		public string[,] Names {
			get {
				return fragnames;
			}
			
			set {
				// Pieces must be assigned first; the names array has to match its size exactly.
				if (pieces == null)
					throw new System.ApplicationException(
						"Cannot assign an array of names without an array of pieces");
				if (data.rows != (value.GetUpperBound(0) - value.GetLowerBound(0) + 1))
					throw new System.ApplicationException(
						"Row number mismatch between names and pieces arrays");
				if (data.cols != (value.GetUpperBound(1) - value.GetLowerBound(1) + 1))
					throw new System.ApplicationException(
						"Column number mismatch between names and pieces arrays");
				fragnames = value;
			}
		}

		/// <summary>
		/// The image name, used only by the database
		/// </summary>
		public string Name {
			get {
				return data.name;
			}
			
			set {
				data.name = value;
			}
		}

		/// <summary>
		/// The comment on the image, used only by the database
		/// </summary>
		public string Comment {
			get {
				return data.comment;
			}
			
			set {
				data.comment = value;
			}
		}

		/// <summary>
		/// This function will cut the original image into <c>x</c> columns and <c>y</c> rows
		/// of equally large fragments.
		/// </summary>
		public void Cut(uint x, uint y) {
			GraphicsUnit gunit = GraphicsUnit.Pixel;
			Image piece;
			Graphics g;
			RectangleF bound;
			RectangleF orig = img.GetBounds(ref gunit);
			float pwidth = orig.Width;
			float pheight = orig.Height;
			int dx, dy;
			// Each piece size is rounded down, so the last row and column take the leftover
			// pixels; a 100 pixel width cut in 3 gives 33, 33 and 34.
			int pgwidth = (int)(pwidth / x);
			int pgheight = (int)(pheight / y);
        
			// Cut starts fresh and does not touch fragnames, so names from an earlier cut may no
			// longer match.
			pieces = new Image[y, x];
			bound = new RectangleF(0, 0, 0, 0);

			for (dy = 0; dy < y; dy++) {
				bound.Y = dy * pgheight;
				if (dy < y - 1)
					bound.Height = pgheight;
				else
					bound.Height = pheight - pgheight * (y - 1);
				for (dx = 0; dx < x; dx++) {
					bound.X = dx * pgwidth;
					if (dx < x - 1)
						bound.Width = pgwidth;
					else
						bound.Width = pwidth - pgwidth * (x - 1);
					piece = new Bitmap((int)(bound.Width), (int)(bound.Height), 
						System.Drawing.Imaging.PixelFormat.Format24bppRgb);
					g = Graphics.FromImage(piece);
					// Copies the source rectangle bound to the top-left corner of the piece, at
					// pixel scale.
					g.DrawImage(img, 0, 0, bound, gunit);
					g.Dispose();
					pieces[dy, dx] = piece;
				}
			}
			data.cols = x;
			data.rows = y;
		}

		/// <summary>
		/// Remove the files with the specified names.
		/// </summary>
		protected void RemoveFiles(string[,] names, int x, int y) {
			// Deletes cells in row order up to and including cell (y, x), for clearing files
			// written before a failure; missing files are skipped.
			int xmx = names.GetUpperBound(1) - names.GetLowerBound(1);
			for (int j = 0; j <= y; j++)
				for (int i = 0; i <= xmx; i++) {
					if (names[j, i] != null)
						try {
							File.Delete(names[j, i]);
						}
						catch(Exception) {}
					if (j == y && i == x)
						break;
				}
		}

		/// <summary>
		/// Create a new file name by concatenating the directory, the name prefix,
		/// a unique number from the digit string "000"-"999" and the name suffix.
		/// </summary>
		/// <param name="dir">The directory</param>
		/// <param name="prefix">The name prefix</param>
		/// <param name="suffix">The name suffix</param>
		/// <param name="cidx">The current index for the unique numbers</param>
		/// <param name="name">Returns the final name of the file</param>
		/// <returns>
		/// The file stream corresponding to the file <c>name</c> opened for writing,
		/// or <c>null</c> if unable to open any files.
		/// </returns>
		protected Stream NextFilename(string dir, string prefix, string suffix, 
							ref int cidx, out string name)
		{
			int i;
			string s;
			Stream f;
				
			// Tries numbers after cidx up to 999; CreateNew fails on an existing file, so no file
			// is overwritten and cidx moves past each name used.
			for (i = cidx + 1; i < 1000; i++) {
				s = string.Format("{0}{1}{2:D3}{3}", dir, prefix, i, suffix);
				try {
					f = File.Open(s, FileMode.CreateNew);
					cidx = i;
					name = s;
					return f;
				}
				catch(Exception) {}
			}
			// Null once all numbers up to 999 are taken or unwritable.
			name = null;
			return null;
		}

		/// <summary>
		/// Write each of the pieces to a new fragment file from <c>NextFilename</c>, as JPEG, and
		/// set <c>Names</c> to those files. On failure the files already written are removed.
		/// </summary>
		public void SaveFragments() {
			string[,] names = new string[data.rows, data.cols];
			int cidx = -1;
			int x = 0, y = 0;
			Stream f;

			try {
				for (y = 0; y < data.rows; y++)
					for (x = 0; x < data.cols; x++) {
						f = NextFilename(data.filedir, data.fileprefix, data.filesuffix,
							ref cidx, out names[y, x]);
						if (f == null)
							throw new System.ApplicationException(
								"Cannot create a fragment file in " + data.filedir);
						try {
							pieces[y, x].Save(f, System.Drawing.Imaging.ImageFormat.Jpeg);
						}
						finally {
							f.Close();
						}
					}
			}
			catch(Exception) {
				RemoveFiles(names, x, y);
				throw;
			}
			Names = names;
		}

		/// <summary>
		/// The <c>SCImageData</c> structure corresponding to the image.
		/// </summary>
		/// <remarks>
		/// Setting this causes the pieces and names arrays to be freed.
		/// </remarks>
		public SCImageData Data {
			get {
				return data;
			}
			
			set {
				data = value;
				// The size is cleared along with the arrays, so Rows and Columns read 0 until new
				// pieces are set.
				data.rows = data.cols = 0;
				pieces = null;
				fragnames = null;
			}
		}
	}
}
