/*
 * Integration tests for Connection against the database named by Db.Props. They cover opening and
 * closing, the StateOpen and StateRestore pair that report the state they found, reading the id of
 * the last insert, and SQL and login failures reaching the caller as SqlException while an open
 * connection stays usable.
 */
using System.Data;
using System.Data.SqlClient;
using Talrorel.Data.ConnectionUtil;
using Xunit;

namespace Scramble.Tests
{
	public class ConnectionTests
	{
		[Fact]
		public void ConnectionOpensRestoresAndReadsTheNewId()
		{
			Connection conn = new Connection(Db.Props());
			Assert.True(conn.Test());
			conn.Open();
			conn.Close();
			Assert.Equal(ConnectionState.Closed, conn.DBConnection.State);

			// StateOpen returns the state it found before opening, so the first call gives Closed
			// and the second, on the now open connection, gives Open.
			Assert.Equal(ConnectionState.Closed, conn.StateOpen());
			Assert.Equal(ConnectionState.Open, conn.StateOpen());
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "INSERT INTO scscores(sc_name, sc_picture, sc_rows, sc_cols, sc_moves, sc_date) " +
				"VALUES('conn', 'pic', 1, 1, 1, '2003-07-11')";
			Assert.Equal(1, cmd.ExecuteNonQuery());
			int id = conn.LastInsertID();
			cmd.CommandText = "SELECT sc_name FROM scscores WHERE sc_id = " + id;
			Assert.Equal("conn", cmd.ExecuteScalar());

			// StateRestore returns the state it found and then sets the given one: here Open, then
			// the connection is closed, and a second call finds it Closed.
			Assert.Equal(ConnectionState.Open, conn.StateRestore(ConnectionState.Closed));
			Assert.Equal(ConnectionState.Closed, conn.DBConnection.State);
			Assert.Equal(ConnectionState.Closed, conn.StateRestore(ConnectionState.Closed));
		}

		[Fact]
		public void FailuresReachTheCallerAndTheConnectionGoesOn()
		{
			Connection conn = new Connection(Db.Props());
			conn.Open();
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT * FROM no_such_table";
			Assert.Throws<SqlException>(() => cmd.ExecuteReader());
			cmd.CommandText = "SELECT COUNT(*) FROM scpics";
			Assert.NotNull(cmd.ExecuteScalar());
			conn.Close();

			ConnectionProperties wrong = Db.Props();
			wrong.Password = "not the password";
			Assert.Throws<SqlException>(() => new Connection(wrong).Test());
		}
	}
}
