/*
 * Stores a cut puzzle picture in the database and loads it back. StoreImage writes one scpics row
 * for Image and one scfragments row per piece. LoadImage reads those rows, opens the full image
 * file and every fragment file, and assigns the result to Image. Both methods use the connection
 * built by the ConnectionProperties setter, so that property must be set first. Each call opens
 * the connection only for its own work and passes the state from StateOpen back to StateRestore in
 * a finally block.
 */
namespace Talrorel.Drawing.Scramble
{
	using System;
	using System.Data;
	using System.Drawing;
	using System.IO;
	using System.Text;
	
	using Talrorel.Data.ConnectionUtil;
	using Talrorel.Misc.VCS;
	
	/// <summary>
	/// A class implementing basic Scramble puzzle picture database access operations.
	/// </summary>
	public class SCDBImage: IVersioned
	{
		/// <summary>
		/// The picture StoreImage writes and a successful LoadImage replaces; StoreImage reads it
		/// without a null check, so it must be set first.
		/// </summary>
		protected SCImage image;
		protected ConnectionProperties prop;
		/// <summary>
		/// Built by the ConnectionProperties setter and null until then.
		/// </summary>
		protected Connection conn;

		/// <summary>
		/// The constructor...
		/// </summary>
		public SCDBImage() {
			image = null;
		}

		/// <summary>
		/// The class version tag
		/// </summary>
		public virtual string VCSTag {
			get {
				return "$Talrorel: cs/misc/Scramble/libscpic/SCDBImage.cs,v 1.8 2003/07/12 01:51:18 devel Exp $";
			}
		}

		/// <summary>
		/// The loaded image
		/// </summary>
		public SCImage Image {
			get {
				return image;
			}
			
			set {
				image = value;
			}
		}

		/// <summary>
		/// The database connection properties
		/// </summary>
		public ConnectionProperties ConnectionProperties {
			get {
				return prop;
			}
			
			set {
				prop = value;
				// An earlier connection is closed before it is replaced, so setting the property
				// again leaves one live connection.
				if (conn != null) {
					conn.Close();
				}
				conn = new Connection(prop);
				conn.Create();
			}
		}

		/// <summary>
		/// Store an <c>SCImage</c> object in the database.
		/// </summary>
		/// <returns>
		/// The stored image's identifier assigned by the database.
		/// </returns>
		public int StoreImage() {
			ConnectionState state;
			IDbCommand cmd;
			IDbDataParameter prm;
			int id;
			
			state = ConnectionState.Closed;
			id = 0;
			try {
				cmd = conn.CreateCommand();
				// pic_inuse is always written as 0; the picture identifier comes from the database
				// after the insert.
				cmd.CommandText = @"INSERT INTO scpics(pic_fname, pic_date, pic_slx, pic_sly, pic_inuse,
    pic_fragdir, pic_fragprefix, pic_fragsuffix, pic_name, pic_comment)
VALUES(@fname, @date, @x, @y, 0, @dir, @prefix, @suffix, @pic_name, @pic_comment)";
				prm = cmd.CreateParameter();
				prm.DbType = DbType.String;
				prm.ParameterName = "@fname";
				prm.Value = image.FileName;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.DateTime;
				prm.ParameterName = "@date";
				prm.Value = DateTime.Now;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.Int32;
				prm.ParameterName = "@x";
				// pic_slx gets the column count and pic_sly the row count; LoadImage reads them
				// back in that order.
				prm.Value = image.Columns;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.Int32;
				prm.ParameterName = "@y";
				prm.Value = image.Rows;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.String;
				prm.ParameterName = "@dir";
				prm.Value = image.FileDir;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.String;
				prm.ParameterName = "@prefix";
				prm.Value = image.FilePrefix;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.String;
				prm.ParameterName = "@suffix";
				prm.Value = image.FileSuffix;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.String;
				prm.ParameterName = "@pic_name";
				prm.Value = image.Name;
				cmd.Parameters.Add(prm);
				prm = cmd.CreateParameter();
				prm.DbType = DbType.String;
				prm.ParameterName = "@pic_comment";
				prm.Value = image.Comment;
				cmd.Parameters.Add(prm);
				state = conn.StateOpen();
				cmd.ExecuteNonQuery();
				// id stays 0 until this point, which is how the catch block tells whether there is
				// a picture row to undo.
				id = conn.LastInsertID();
				uint j, i, x, y;
				x = image.Columns;
				y = image.Rows;
				// One insert per fragment, row by row, with frag_x the column j and frag_y the row
				// i; for 3 columns and 2 rows that is 6 inserts, the last at (2, 1). image.Names
				// must hold a rows by columns array.
				for (i = 0; i < y; i++)
					for (j = 0; j < x; j++) {
						cmd = conn.CreateCommand();
						prm = cmd.CreateParameter();
						prm.ParameterName = "@id";
						prm.DbType = DbType.Int32;
						prm.Value = id;
						cmd.Parameters.Add(prm);
						StringBuilder cmdtext = new StringBuilder();
						cmdtext.Append("INSERT INTO scfragments(frag_pic, frag_x, frag_y, frag_fname) VALUES ");
						prm = cmd.CreateParameter();
						prm.ParameterName = string.Format("@fname_{0}_{1}", i, j);
						prm.DbType = DbType.String;
						prm.Value = image.Names[i, j];
						cmd.Parameters.Add(prm);
						// The coordinates go into the text as literals; only the id and the file
						// name are parameters.
						cmdtext.AppendFormat("(@id, {0}, {1}, {2})", j, i, prm.ParameterName);
						cmd.CommandText = cmdtext.ToString();
						cmd.ExecuteNonQuery();
					}
			}
			catch(Exception e) {
				// Undoes a partial store by deleting the picture row and any fragment rows already
				// written; errors in this cleanup are swallowed so that the first exception is the
				// one rethrown.
				if (id != 0) {
					try {
						cmd = conn.CreateCommand();
						cmd.CommandText = "DELETE FROM scpics WHERE pic_id = @id";
						prm = cmd.CreateParameter();
						prm.ParameterName = "@id";
						prm.DbType = DbType.Int32;
						prm.Value = id;
						cmd.Parameters.Add(prm);
						cmd.ExecuteNonQuery();
						cmd = conn.CreateCommand();
						cmd.CommandText = "DELETE FROM scfragments WHERE frag_pic = @id";
						prm = cmd.CreateParameter();
						prm.ParameterName = "@id";
						prm.DbType = DbType.Int32;
						prm.Value = id;
						cmd.Parameters.Add(prm);
						cmd.ExecuteNonQuery();
					}
					catch (Exception) {
					}
				}
				throw e;
			}
			finally {
				// Runs on success and on failure.
				conn.StateRestore(state);
			}
			return id;
		}

		/// <summary>
		/// Load an image structure from the database.
		/// </summary>
		/// <param name="id">The id of the image to load</param>
		public void LoadImage(int id) {
			ConnectionState state = ConnectionState.Closed;
			IDbCommand cmd;
			IDbDataParameter prm;
			IDataReader rdr;
			SCImage img;
			uint x, y, col, row;
			Image[,] pic;
			string[,] fragname;
			string name;
			Stream fragfile;
			
			rdr = null;
			fragfile = null;
			try {
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT * FROM scpics WHERE pic_id=@id";
				prm = cmd.CreateParameter();
				prm.ParameterName = "@id";
				prm.DbType = DbType.Int32;
				prm.Value = id;
				cmd.Parameters.Add(prm);
				state = conn.StateOpen();
				rdr = cmd.ExecuteReader();
				// An empty result is turned into an ApplicationException naming the id.
				if (rdr == null || !rdr.Read())
					throw new System.ApplicationException("No image found with id " + id.ToString());
				name = (string)rdr["pic_fname"];
				fragfile = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read);
				img = new SCImage();
				// Copying into a new Bitmap lets the file stream be closed at once, since a Bitmap
				// built on a stream needs that stream to stay open.
				using (Image orig = new Bitmap(fragfile))
					img.Image = new Bitmap(orig);
				fragfile.Close();
				fragfile = null;
				img.FileName = name;
				img.FileDir = (string)rdr["pic_fragdir"];
				img.FilePrefix = (string)rdr["pic_fragprefix"];
				img.FileSuffix = (string)rdr["pic_fragsuffix"];
				img.Name = (string)rdr["pic_name"];
				img.Comment = (string)rdr["pic_comment"];
				x = (uint)((int)(rdr["pic_slx"]));
				y = (uint)((int)(rdr["pic_sly"]));
				rdr.Close();
				rdr = null;
				// Arrays are indexed [row, column], as SCImage.Pieces expects.
				pic = new Image[y, x];
				fragname = new string[y, x];
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT * FROM scfragments WHERE frag_pic = @id";
				prm = cmd.CreateParameter();
				prm.ParameterName = "@id";
				prm.DbType = DbType.Int32;
				prm.Value = id;
				cmd.Parameters.Add(prm);
				rdr = cmd.ExecuteReader();
				if (rdr == null || !rdr.Read())
					throw new System.ApplicationException("No fragments found for image " + id.ToString());
				do {
					col = (uint)((int)(rdr["frag_x"]));
					row = (uint)((int)(rdr["frag_y"]));
					// A fragment outside the stored size aborts the load; with 3 columns and 2
					// rows, a row at (3, 0) throws. Cells with no fragment row stay null.
					if (col >= x || row >= y) {
						string msg;
						msg = "Invalid coordinates for image fragment {0}: ({1}, {2}) out of range for ({3}, {4})";
						throw new System.ApplicationException(
							string.Format(msg, (int)(rdr["frag_id"]), col, row, x, y));
					}
					fragname[row, col] = (string)rdr["frag_fname"];
					fragfile = new FileStream(fragname[row, col], FileMode.Open, FileAccess.Read, FileShare.Read);
					using (Image orig = new Bitmap(fragfile))
						pic[row, col] = new Bitmap(orig);
					fragfile.Close();
					fragfile = null;
				} while (rdr.Read());
				rdr.Close();
				rdr = null;
				// Pieces must be assigned before Names, because the Names setter rejects a null
				// pieces array or one of a different size.
				img.Pieces = pic;
				img.Names = fragname;
				// Image changes only after everything has loaded, so a failed load keeps the
				// previous picture.
				Image = img;
			}
			finally {
				// Closes whatever a failed step left open and ignores errors from closing, so the
				// original exception propagates.
				if (fragfile != null) {
					try {
						fragfile.Close();
					}
					catch {
					}
				}
				if (rdr != null) {
					try {
						rdr.Close();
					}
					catch {
					}
				}
				try {
					conn.StateRestore(state);
				}
				catch {
				}
			}
		}
	}
}
