namespace Talrorel.Drawing.Scramble
{
	using System.Collections;
	using System.Data;
	using System.IO;
	
	using Talrorel.Data.ConnectionUtil;
	using Talrorel.Misc.VCS;
	
	/// <summary>
	/// A class implementing basic Scramble database access operations.
	/// </summary>
	public class SCDatabase: IVersioned
	{
		/// <summary>
		/// Set only through ConnectionProperties; every query method dereferences conn, so that
		/// setter must run before any listing call.
		/// </summary>
		private ConnectionProperties prop;
		private Connection conn;

		/// <summary>
		/// The constructor...
		/// </summary>
		public SCDatabase() {
			prop = null;
			conn = null;
		}

		/// <summary>
		/// The class version tag
		/// </summary>
		public virtual string VCSTag {
			get {
				return "$Talrorel: cs/misc/Scramble/libscpic/SCDatabase.cs,v 1.1 2003/07/10 07:42:36 devel Exp $";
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
				// Any open connection is closed before the new one is built, so only one
				// connection is held at a time.
				prop = value;
				if (conn != null) {
					conn.Close();
				}
				conn = new Connection(prop);
				conn.Create();
			}
		}

		/// <summary>
		/// List the data for all the images in the database.
		/// </summary>
		/// <returns>
		/// An array of the <c>SCImageData</c> structures describing all the images.
		/// </returns>
		public SCImageData[] ListAllImages() {
			ConnectionState state = ConnectionState.Closed;
			IDbCommand cmd;
			IDataReader rdr;
			ArrayList ret;
			SCImageData[] result = null;

			rdr = null;
			ret = new ArrayList();
			try {
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT * FROM scpics ORDER BY pic_id";
				// The prior state is kept so the finally block can put the connection back as it
				// was found, leaving it open if the caller had it open.
				state = conn.StateOpen();
				rdr = cmd.ExecuteReader();
				// A null reader gives null rather than an empty array, so callers must check for
				// both.
				if (rdr == null) {
					conn.StateRestore(state);
					return null;
				}
				while (rdr.Read()) {
					SCImageData data;
					
					data = new SCImageData(rdr);
					ret.Add(data);
				}
				rdr.Close();
				// Cleared so the finally block does not close the reader a second time.
				rdr = null;
				result = (SCImageData[])ret.ToArray(typeof(SCImageData));
			}
			finally {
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
			return result;
		}

		/// <summary>
		/// List the data for a single image from the database.
		/// </summary>
		/// <param name="id">The image id.</param>
		/// <returns>
		/// The <c>SCImageData</c> structure representing the specified image.
		/// </returns>
		public SCImageData ListImage(int id) {
			SCImageData[] list;
			
			// This fetches every image row and filters in memory, so its cost grows with the whole
			// table.
			list = ListAllImages();
			foreach (SCImageData data in list)
				if (data.id == id)
					return data;
			// An id of -1 marks "not found", matching the id an SCImage starts with before it is
			// stored.
			return new SCImageData() { id = -1 };
		}
	}
}
