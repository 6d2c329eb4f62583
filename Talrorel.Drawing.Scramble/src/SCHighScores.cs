namespace Talrorel.Drawing.Scramble
{
	using System;
	using System.Collections;
	using System.Data;
	
	using Talrorel.Data.ConnectionUtil;
	using Talrorel.Misc.VCS;
	
	/// <summary>
	/// A class holding a number of high score entries for a given puzzle type.
	/// </summary>
	public class SCHighScores: IVersioned {

		/// <summary>
		/// Add a new high score to the database table.
		/// </summary>
		public delegate int AddScoreDelegate(ref SCScore s, Connection conn);

		/// <summary>
		/// Remove a high score from the database table.
		/// </summary>
		public delegate void DeleteScoreDelegate(SCScore s, Connection conn);

		/// <summary>
		/// List all the high scores in the database table.
		/// </summary>
		public delegate SCScore[] ListAllScoresDelegate(Connection conn);
		
		private ConnectionProperties prop;
		private Connection conn;
		private SCScore[] scores;
		private int rows;
		private int cols;
		private int num;
		protected AddScoreDelegate dlgAdd;
		protected DeleteScoreDelegate dlgDelete;
		protected ListAllScoresDelegate dlgList;

		/// <summary>
		/// The constructor...
		/// </summary>
		public SCHighScores() {
			prop = null;
			conn = null;
			scores = null;
			rows = cols = 0;
			// The list keeps the best ten scores unless ScoreNum or Scores changes it.
			num = 10;
		}

		/// <summary>
		/// The class version tag
		/// </summary>
		public virtual string VCSTag {
			get {
				return "$Talrorel: cs/misc/Scramble/libscpic/SCHighScores.cs,v 1.2 2003/07/12 01:55:40 devel Exp $";
			}
		}

		/// <summary>
		/// The number of rows for the particular puzzle type.
		/// </summary>
		public int Rows {
			get {
				return rows;
			}
			set {
				rows = value;
			}
		}

		/// <summary>
		/// The number of columns for the particular puzzle type.
		/// </summary>
		public int Columns {
			get {
				return cols;
			}
			set {
				cols = value;
			}
		}

		/// <summary>
		/// The number (and maximum number) of high scores to manage for the particular puzzle type.
		/// </summary>
		public int ScoreNum {
			get {
				return num;
			}
			set {
				num = value;
			}
		}

		/// <summary>
		/// The contents of the scores array
		/// </summary>
		public SCScore[] Scores {
			get {
				return scores;
			}
			set {
				scores = value;
				// The list size limit follows the length of the assigned array, so assigning a
				// shorter array also lowers the limit.
				num = scores.Length;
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
				if (conn != null) {
					conn.Close();
				}
				// Any open connection is closed before the new one is built.
				conn = new Connection(prop);
				conn.Create();
			}
		}

		/// <summary>
		/// An alternative method of adding a high score to the database.
		/// </summary>
		/// <seealso cref="AddScore" />
		public AddScoreDelegate AddScoreDlg {
			get {
				return dlgAdd;
			}
			set {
				dlgAdd = value;
			}
		}

		/// <summary>
		/// An alternative method of deleting a high score from the database.
		/// </summary>
		/// <seealso cref="DeleteScore" />
		public DeleteScoreDelegate DeleteScoreDlg {
			get {
				return dlgDelete;
			}
			set {
				dlgDelete = value;
			}
		}

		/// <summary>
		/// The delegate for the <c>ListAllScores</c> method.
		/// </summary>
		public ListAllScoresDelegate ListAllScoresDlg {
			get {
				return dlgList;
			}
			set {
				dlgList = value;
			}
		}

		/// <summary>
		/// List all the high scores in the database table.
		/// </summary>
		public SCScore[] ListAllScores() {
			// When set, this delegate replaces the built-in SQL query completely.
			if (dlgList != null)
				return dlgList(conn);
			ConnectionState state = ConnectionState.Closed;
			IDbCommand cmd;
			IDataReader rdr;
			ArrayList ret = new ArrayList();
			try {
				cmd = conn.CreateCommand();
				cmd.CommandText = "SELECT * FROM scscores";
				state = conn.StateOpen();
				rdr = cmd.ExecuteReader();
				if (rdr == null)
					throw new ApplicationException("No Scramble high scores found");
				while (rdr.Read()) {
					SCScore s = new SCScore(rdr);
					ret.Add(s);
				}
				rdr.Close();
			}
			finally {
				try {
					conn.StateRestore(state);
				}
				catch {
				}
			}
			return (SCScore[])ret.ToArray(typeof(SCScore));
		}

		/// <summary>
		/// List all the high scores in the database table for a given puzzle type.
		/// </summary>
		/// <param name="rows">The number of rows of the puzzle</param>
		/// <param name="cols">The number of columns of the puzzle</param>
		public SCScore[] ListAllScores(int rows, int cols) {
			ArrayList ret = new ArrayList();
			SCScore[] arr;
			arr = ListAllScores();
			foreach (SCScore s in arr)
				if (s.rows == rows && s.cols == cols)
					ret.Add(s);
			return (SCScore[])ret.ToArray(typeof(SCScore));
		}

		/// <summary>
		/// List the top high scores for a given puzzle type.
		/// </summary>
		/// <param name="rows">The number of rows of the puzzle</param>
		/// <param name="cols">The number of columns of the puzzle</param>
		/// <param name="num">The number of high scores to list</param>
		public SCScore[] ListTop(int rows, int cols, int num) {
			// A non-positive count is rejected because it would size the copy below.
			if (num < 1)
				throw new ArgumentException("The number of top scores must be positive", "num");
			SCScore[] arr = ListAllScores(rows, cols);
			if (arr.Length == 0)
				return arr;
			// SCScore sorts best first, so the first num entries are the best ones, best first.
			Array.Sort(arr);
			if (arr.Length <= num)
				return arr;
			SCScore[] top = new SCScore[num];
			Array.Copy(arr, 0, top, 0, num);
			return top;
		}

		/// <summary>
		/// Retrieve all the high scores for the puzzle type specified by <c>Rows</c> and <c>Columns</c>
		/// into an internal array.
		/// </summary>
		public SCScore[] SelectTop() {
			// The result is kept in scores, which IsHighScore and UpdateScore rely on.
			scores = ListTop(rows, cols, num);
			return scores;
		}

		/// <summary>
		/// Determine whether a score with the specified number of moves would be
		/// within the top <c>ScoreNum</c>.
		/// </summary>
		public bool IsHighScore(int moves) {
			// Needs SelectTop to have run first, since scores is null until then; a tie with the
			// last entry still counts as a high score.
			return scores.Length < num || moves <= scores[scores.Length - 1].moves;
		}

		/// <summary>
		/// Update the high score list for the specified score.
		/// </summary>
		/// <param name="s">The score to be added to the table.</param>
		/// <returns>The position of the entry.</returns>
		public int UpdateScore(SCScore s) {
			SelectTop();
			int pos;
			if (scores.Length > 0) {
				// Scans up from the worst entry while it has more moves or equal moves, so a new
				// score goes ahead of ties.
				for (pos = scores.Length; pos > 0; pos--)
					if (scores[pos - 1].moves < s.moves)
						break;
				/* If it's not within the top to be stored, return immediately */
				if (pos == scores.Length && pos >= num)
					return scores.Length + 1;
				
				// When full, the worst entry is deleted from the database to make room; otherwise
				// the array grows by one slot.
				if (scores.Length >= num) {
					if (dlgDelete != null)
						dlgDelete(scores[scores.Length - 1], conn);
					else
						scores[scores.Length - 1].DeleteScore(conn);
				}
				else {
					SCScore[] narr = new SCScore[scores.Length + 1];
					scores.CopyTo(narr, 0);
					scores = narr;
				}
			}
			else {
				scores = new SCScore[1];
				pos = 0;
			}
			// The score is stored before the in-memory list changes, so a failure here leaves
			// scores untouched, apart from a slot added above.
			if (dlgAdd != null)
				dlgAdd(ref s, conn);
			else
				s.AddScore(conn);
			// Entries from pos onward shift down one place; Array.Copy handles the overlap, and
			// the last slot, already removed, is overwritten.
			if (pos < scores.Length - 1)
				Array.Copy(scores, pos, scores, pos + 1, scores.Length - pos - 1);
			scores[pos] = s;
			return pos;
		}
	}
}
