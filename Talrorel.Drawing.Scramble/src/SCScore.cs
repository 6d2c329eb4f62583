/*
 * Maps one high-score row onto a struct, either read from a data reader's sc_ columns or written
 * into scscores, where the new row's id is read back. DeleteScore then removes that row by id.
 * Each database method opens the connection with StateOpen and restores its earlier state in a
 * finally block, swallowing restore errors so a real failure surfaces.
 */
using System;
using System.Data;
using Talrorel.Misc.VCS;
using Talrorel.Data.ConnectionUtil;

namespace Talrorel.Drawing.Scramble
{
	/// <summary>
	/// A high-score entry; sorting ranks it best first.
	/// </summary>
	public struct SCScore: IComparable, IVersioned
	{
		public int					id;
		public string				name;
		public string				picture;
		public int					rows;
		public int					cols;
		public int					moves;
		public DateTime				date;
		
		/// <summary>
		/// The reader must already be on a row, and each column is cast directly, so a DBNull or a
		/// differently typed value throws InvalidCastException.
		/// </summary>
		public SCScore(IDataReader rdr)
		{
			id		= (int)		rdr["sc_id"];
			name	= (string)	rdr["sc_name"];
			picture	= (string)	rdr["sc_picture"];
			rows	= (int)		rdr["sc_rows"];
			cols	= (int)		rdr["sc_cols"];
			moves	= (int)		rdr["sc_moves"];
			date	= (DateTime)rdr["sc_date"];
		}
		
		public string VCSTag
		{
			get
			{
				return "$Talrorel: cs/misc/Scramble/libscpic/SCScore.cs,v 1.1 2003/07/11 18:36:32 devuser Exp $";
			}
		}
		
		/// <summary>
		/// Fewer moves rank first; on a tie a larger grid (rows * cols) ranks first, then the more
		/// recent date, then picture, name and id in ascending order.
		/// </summary>
		public int CompareTo(object obj)
		{
			// Unboxing throws InvalidCastException for a non-SCScore argument and
			// NullReferenceException for null.
			SCScore		o = (SCScore) obj;
			int			cmp;
			if ((cmp = moves.CompareTo(o.moves)) != 0)
				return cmp;
			// With equal moves, a 4x3 grid (12) against a 3x3 one (9) gives cmp 1, negated to -1,
			// so the 4x3 score sorts first.
			if ((cmp = (rows * cols).CompareTo(o.rows * o.cols)) != 0)
				return -cmp;
			if ((cmp = date.CompareTo(o.date)) != 0)
				return -cmp;
			// CompareTo is called on this instance's picture and name, so both must be non-null
			// whenever the earlier keys tie.
			if ((cmp = picture.CompareTo(o.picture)) != 0)
				return cmp;
			if ((cmp = name.CompareTo(o.name)) != 0)
				return cmp;
			return id.CompareTo(o.id);
		}
		
		/// <summary>
		/// The struct is a value type, so the id assigned here reaches only the copy this call was
		/// made on.
		/// </summary>
		public void AddScore(Connection conn)
		{
			ConnectionState			state = ConnectionState.Closed;
			try
			{
				IDbCommand				cmd;
				IDbDataParameter		parm;
				cmd = conn.CreateCommand();
				cmd.CommandText = "INSERT INTO scscores(sc_name, sc_picture, sc_rows, sc_cols, sc_moves, sc_date)\r\n" + 
					"VALUES(@name, @pic, @rows, @cols, @moves, @date)";
				parm = cmd.CreateParameter();
				parm.ParameterName = "@name";
				parm.DbType = DbType.String;
				parm.Value = name;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@pic";
				parm.DbType = DbType.String;
				parm.Value = picture;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@rows";
				parm.DbType = DbType.Int32;
				parm.Value = rows;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@cols";
				parm.DbType = DbType.Int32;
				parm.Value = cols;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@moves";
				parm.DbType = DbType.Int32;
				parm.Value = moves;
				cmd.Parameters.Add(parm);
				parm = cmd.CreateParameter();
				parm.ParameterName = "@date";
				parm.DbType = DbType.DateTime;
				parm.Value = date;
				cmd.Parameters.Add(parm);
				state = conn.StateOpen();
				cmd.ExecuteNonQuery();
				// The id is read on the same connection straight after the insert, before
				// StateRestore can close it.
				id = conn.LastInsertID();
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
		
		public void DeleteScore(Connection conn)
		{
			ConnectionState			state = ConnectionState.Closed;
			try
			{
				IDbCommand				cmd;
				cmd = conn.CreateCommand();
				// If no row has this id, nothing is deleted and the unused affected-row count goes
				// unnoticed.
				cmd.CommandText = String.Format("DELETE FROM scscores WHERE sc_id = {0}", id);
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
	}
}
