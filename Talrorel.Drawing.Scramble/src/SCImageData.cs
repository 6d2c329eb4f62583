namespace Talrorel.Drawing.Scramble
{
	using System.Data;

	using Talrorel.Misc.VCS;

	/// <summary>
	/// A structure describing a Scramble puzzle image with all the different
	/// properties available.
	/// </summary>
	public struct SCImageData: IVersioned {
		/// <summary>
		/// The unique image ID.
		/// </summary>
		public int id;
		/// <summary>
		/// The image name.
		/// </summary>
		public string name;
		/// <summary>
		/// The image comment.
		/// </summary>
		public string comment;
		/// <summary>
		/// The file name of the stored image, if any.
		/// </summary>
		public string filename;
		/// <summary>
		/// The file name base for the image fragments.
		/// </summary>
		public string filedir;
		/// <summary>
		/// The file name prefix for the image fragments.
		/// </summary>
		public string fileprefix;
		/// <summary>
		/// The file name suffix for the image fragments.
		/// </summary>
		public string filesuffix;
		/// <summary>
		/// The number of rows the image is cut into.
		/// </summary>
		public uint rows;
		/// <summary>
		/// The number of columns the image is cut into.
		/// </summary>
		public uint cols;

		/// <summary>
		/// The constructor
		/// </summary>
		public SCImageData(IDataReader rdr) {
			// Needs every listed column to be present and non-null; a null database value would
			// fail these casts.
			id = (int)(rdr["pic_id"]);
			name = (string)(rdr["pic_name"]);
			comment = (string)(rdr["pic_comment"]);
			filename = (string)(rdr["pic_fname"]);
			filedir = (string)(rdr["pic_fragdir"]);
			fileprefix = (string)(rdr["pic_fragprefix"]);
			filesuffix = (string)(rdr["pic_fragsuffix"]);
			// pic_slx holds the column count and pic_sly the row count; both are stored as int, so
			// a negative value would wrap on the cast to uint.
			cols = (uint)((int)(rdr["pic_slx"]));
			rows = (uint)((int)(rdr["pic_sly"]));
		}

		/// <summary>
		/// The class version tag
		/// </summary>
		public string VCSTag {
			get {
				return "$Talrorel: cs/misc/Scramble/libscpic/SCImageData.cs,v 1.2 2003/07/11 22:11:10 devel Exp $";
			}
		}

		/// <summary>
		/// Output the composite image name and its dimensions.
		/// </summary>
		public override string ToString() {
			// Printed as columns by rows, for example "Lake (4x3)" for 4 columns and 3 rows.
			return string.Format("{0} ({1}x{2})", name, cols, rows);
		}
	}
}
