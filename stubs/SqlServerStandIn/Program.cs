// SQL Server stand-in for Scramble: NOT SQL Server. A small TDS listener on 127.0.0.1 that takes what
// Mono's SqlClient sends for the project's SQL (login, SQL batches and sp_executesql calls) and hands
// every statement, with its parameters, on to a local MariaDB, one MariaDB connection for each client
// connection. Every answer (rows, row counts, errors) comes from MariaDB.
// Usage: SqlServerStandIn PORT [MARIADB_HOST [MARIADB_PORT]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;

static class Program
{
	public static string DbHost = "127.0.0.1";
	public static int DbPort = 3306;

	static void Main(string[] args)
	{
		int port = int.Parse(args[0]);
		if (args.Length > 1)
			DbHost = args[1];
		if (args.Length > 2)
			DbPort = int.Parse(args[2]);
		// Listens on loopback only, whereas SQL Server can listen on any address it is configured
		// for.
		TcpListener listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, MariaDB at {1}:{2}", port, DbHost, DbPort);
		while (true) {
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
		}
	}
}

/// <summary>One client connection and the MariaDB connection behind it.</summary>
class Session
{
	static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	static readonly DateTime Epoch = new DateTime(1900, 1, 1);
	const int PacketSize = 4096;

	readonly TcpClient client;
	readonly NetworkStream net;
	readonly MemoryStream buf = new MemoryStream();
	MySqlConnection db;
	byte packetId;

	public Session(TcpClient c)
	{
		client = c;
		net = c.GetStream();
	}

	public void Run()
	{
		try {
			byte type;
			byte[] msg;
			while ((msg = ReadMessage(out type)) != null) {
				if (type == 0x12)
					PreLogin();
				else if (type == 0x10) {
					if (!Login(msg))
						return;
				}
				else if (type == 0x01 || type == 0x03)
					Request(msg, type == 0x03);
				else if (type == 0x06)
					Done(0xFD, 0x20, 0, 0, true);
			}
		}
		catch (Exception e) {
			// A client that drops the socket mid-query ends up here too.
			Console.Error.WriteLine("connection ended: {0}", e.Message);
		}
		finally {
			if (db != null)
				db.Dispose();
			client.Close();
		}
	}

	byte[] ReadMessage(out byte type)
	{
		MemoryStream msg = new MemoryStream();
		byte[] head = new byte[8];
		type = 0;
		while (true) {
			if (!ReadFull(head, 8))
				return null;
			type = head[0];
			int len = (head[2] << 8 | head[3]) - 8;
			byte[] body = new byte[len];
			if (!ReadFull(body, len))
				return null;
			msg.Write(body, 0, len);
			if ((head[1] & 0x01) != 0)
				return msg.ToArray();
		}
	}

	bool ReadFull(byte[] b, int len)
	{
		int got = 0, n;
		while (got < len) {
			if ((n = net.Read(b, got, len - got)) <= 0)
				return false;
			got += n;
		}
		return true;
	}

	/// <summary>Sends what the buffer holds in packets; the last one ends the message.</summary>
	void Flush(bool last)
	{
		byte[] data = buf.ToArray();
		int off = 0, max = PacketSize - 8;
		while (data.Length - off > max || (last && off < data.Length)) {
			int len = Math.Min(max, data.Length - off);
			bool end = last && off + len == data.Length;
			byte[] head = { 0x04, (byte)(end ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0x33, ++packetId, 0 };
			net.Write(head, 0, 8);
			net.Write(data, off, len);
			off += len;
		}
		buf.SetLength(0);
		buf.Write(data, off, data.Length - off);
	}

	void U8(int v) { buf.WriteByte((byte)v); }
	void U16(int v) { U8(v); U8(v >> 8); }
	void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
	void U64(long v) { U32(v); U32(v >> 32); }
	void Bytes(byte[] b) { buf.Write(b, 0, b.Length); }
	void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
	void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

	/// <summary>Writes a token whose LE16 length comes before its body.</summary>
	void Token(int type, Action body)
	{
		U8(type);
		long at = buf.Position;
		U16(0);
		body();
		long end = buf.Position;
		buf.Position = at;
		U16((int)(end - at - 2));
		buf.Position = end;
	}

	void Done(int token, int status, int cmd, long rows, bool flush)
	{
		U8(token);
		U16(status);
		U16(cmd);
		U64(rows);
		if (flush)
			Flush(true);
	}

	void Error(int number, int cls, string message)
	{
		Token(0xAA, () => {
			U32(number);
			U8(1);
			U8(cls);
			UsVarChar(message);
			BVarChar("standin");
			BVarChar("");
			U32(1);
		});
	}

	void PreLogin()
	{
		// VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, terminator.
		int[] lens = { 6, 1, 1, 4, 1 };
		int off = lens.Length * 5 + 1;
		for (int i = 0; i < lens.Length; i++) {
			U8(i);
			U8(off >> 8);
			U8(off);
			U8(0);
			U8(lens[i]);
			off += lens[i];
		}
		U8(0xFF);
		Bytes(new byte[] { 12, 0, 0x07, 0xD0, 0, 0 });
		U8(2);
		U8(0);
		U32(0);
		U8(0);
		Flush(true);
	}

	static string LoginString(byte[] m, int at)
	{
		int off = BitConverter.ToUInt16(m, at), len = BitConverter.ToUInt16(m, at + 2) * 2;
		return Encoding.Unicode.GetString(m, off, len);
	}

	bool Login(byte[] m)
	{
		string user = LoginString(m, 40), database = LoginString(m, 68);
		int off = BitConverter.ToUInt16(m, 44), len = BitConverter.ToUInt16(m, 46) * 2;
		byte[] pw = new byte[len];
		for (int i = 0; i < len; i++) {
			int b = m[off + i] ^ 0xA5;
			pw[i] = (byte)((b << 4 & 0xF0) | (b >> 4));
		}
		MySqlConnectionStringBuilder cs = new MySqlConnectionStringBuilder {
			Server = Program.DbHost, Port = (uint)Program.DbPort, UserID = user,
			Password = Encoding.Unicode.GetString(pw), Database = database,
			AllowUserVariables = true, Pooling = false
		};
		try {
			db = new MySqlConnection(cs.ConnectionString);
			db.Open();
		}
		catch (Exception e) {
			Console.Error.WriteLine("login of {0} refused: {1}", user, e.Message);
			Error(18456, 14, "Login failed for user '" + user + "'.");
			Done(0xFD, 0x02, 0, 0, true);
			return false;
		}
		Token(0xE3, () => { U8(1); BVarChar(database); BVarChar(""); });
		Token(0xE3, () => { U8(7); U8(5); Bytes(Collation); U8(0); });
		Token(0xAD, () => {
			U8(1);
			Bytes(new byte[] { 0x74, 0, 0, 0x04 });
			BVarChar("SQL Server stand-in");
			Bytes(new byte[] { 12, 0, 0x07, 0xD0 });
		});
		Done(0xFD, 0, 0, 0, true);
		return true;
	}

	/// <summary>A SQL batch (rpc false) or an sp_executesql call.</summary>
	void Request(byte[] m, bool rpc)
	{
		int p = BitConverter.ToInt32(m, 0);
		string sql;
		MySqlCommand cmd = new MySqlCommand();
		try {
			if (!rpc)
				sql = Encoding.Unicode.GetString(m, p, m.Length - p);
			else {
				if (BitConverter.ToUInt16(m, p) != 0xFFFF || BitConverter.ToUInt16(m, p + 2) != 10)
					throw new NotSupportedException("Only sp_executesql is supported");
				p += 6;
				List<KeyValuePair<string, object>> prms = new List<KeyValuePair<string, object>>();
				while (p < m.Length) {
					int nlen = m[p++] * 2;
					string name = Encoding.Unicode.GetString(m, p, nlen);
					p += nlen + 1;
					prms.Add(new KeyValuePair<string, object>(name, ReadValue(m, ref p)));
				}
				sql = (string)prms[0].Value;
				// The statement text is parameter 0, and the declaration string of sp_executesql
				// (parameter 1) is skipped. SQL Server types the parameters from those
				// declarations, while here MariaDB gets the values as they were read.
				for (int i = 2; i < prms.Count; i++)
					cmd.Parameters.AddWithValue(prms[i].Key, prms[i].Value);
			}
		}
		catch (Exception e) {
			Error(8009, 16, e.Message);
			Done(rpc ? 0xFE : 0xFD, 0x02, 0, 0, true);
			return;
		}
		cmd.Connection = db;
		cmd.CommandText = sql;
		int done = rpc ? 0xFF : 0xFD;
		try {
			using (MySqlDataReader rdr = cmd.ExecuteReader()) {
				bool any = false;
				do {
					if (rdr.FieldCount == 0)
						continue;
					any = true;
					ColMetadata(rdr);
					long n = 0;
					while (rdr.Read()) {
						Row(rdr);
						n++;
						Flush(false);
					}
					Done(done, 0x11, 0xC1, n, false);
				} while (rdr.NextResult());
				if (!any)
					Done(done, 0x11, Command(sql), rdr.RecordsAffected, false);
			}
		}
		catch (MySqlException e) {
			// MariaDB's own error number is sent with class 16, so clients see MariaDB numbers
			// rather than the number SQL Server gives for the same failure, such as 208 for a
			// missing table.
			Error(e.Number, 16, e.Message);
			Done(rpc ? 0xFE : 0xFD, 0x02, 0, 0, true);
			return;
		}
		if (rpc) {
			U8(0x79);
			U32(0);
			Done(0xFE, 0, 0xE0, 0, true);
		}
		else
			Done(0xFD, 0, 0, 0, true);
	}

	static int Command(string sql)
	{
		string word = sql.TrimStart().Split(' ', '\t', '\r', '\n', '(')[0].ToUpperInvariant();
		return word == "INSERT" ? 0xC3 : word == "DELETE" ? 0xC4 : word == "UPDATE" ? 0xC5 : 0xC1;
	}

	static object ReadValue(byte[] m, ref int p)
	{
		byte type = m[p++];
		int len;
		switch (type) {
		case 0x26:
			p++;
			len = m[p++];
			p += len;
			if (len == 0)
				return DBNull.Value;
			if (len == 8)
				return BitConverter.ToInt64(m, p - 8);
			return len == 4 ? BitConverter.ToInt32(m, p - 4) : len == 2 ? BitConverter.ToInt16(m, p - 2) : (int)m[p - 1];
		case 0x6F:
			p++;
			len = m[p++];
			p += len;
			if (len == 0)
				return DBNull.Value;
			if (len == 4)
				return Epoch.AddDays(BitConverter.ToUInt16(m, p - 4)).AddMinutes(BitConverter.ToUInt16(m, p - 2));
			return Epoch.AddDays(BitConverter.ToInt32(m, p - 8)).AddMilliseconds(BitConverter.ToUInt32(m, p - 4) * 10 / 3.0);
		case 0xE7:
		case 0xEF:
			if (BitConverter.ToUInt16(m, p) == 0xFFFF)
				throw new NotSupportedException("Strings over 4000 characters are not supported");
			p += 7;
			len = BitConverter.ToUInt16(m, p);
			p += 2;
			if (len == 0xFFFF)
				return DBNull.Value;
			p += len;
			return Encoding.Unicode.GetString(m, p - len, len);
		default:
			// Only INTN, DATETIMN and NVARCHAR/NCHAR parameters of up to 4000 characters are
			// decoded, whereas SQL Server accepts every TDS type.
			throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2") + " is not supported");
		}
	}

	/// <summary>How a column goes over TDS: 'i' INTN 4, 'l' INTN 8, 'n' NUMERICN, 'd' DATETIMN, 's' NVARCHAR.</summary>
	static char Kind(Type t)
	{
		if (t == typeof(int) || t == typeof(short) || t == typeof(sbyte) || t == typeof(byte) || t == typeof(ushort))
			return 'i';
		if (t == typeof(long) || t == typeof(uint))
			return 'l';
		return t == typeof(ulong) ? 'n' : t == typeof(DateTime) ? 'd' : 's';
	}

	void ColMetadata(MySqlDataReader rdr)
	{
		U8(0x81);
		U16(rdr.FieldCount);
		for (int i = 0; i < rdr.FieldCount; i++) {
			char kind = Kind(rdr.GetFieldType(i));
			U32(0);
			U16(0x0001);
			if (kind == 'i') {
				U8(0x26);
				U8(4);
			}
			else if (kind == 'l') {
				U8(0x26);
				U8(8);
			}
			else if (kind == 'n') {
				U8(0x6C);
				U8(0x11);
				U8(38);
				U8(0);
			}
			else if (kind == 'd') {
				U8(0x6F);
				U8(8);
			}
			else {
				U8(0xE7);
				// Every string column is announced as NVARCHAR of 8000 bytes with one fixed
				// collation, and every column as nullable. SQL Server reports each column's real
				// type, size, collation and nullability.
				U16(8000);
				Bytes(Collation);
			}
			BVarChar(rdr.GetName(i));
		}
	}

	void Row(MySqlDataReader rdr)
	{
		U8(0xD1);
		for (int i = 0; i < rdr.FieldCount; i++) {
			char kind = Kind(rdr.GetFieldType(i));
			bool isnull = rdr.IsDBNull(i);
			object v = isnull ? null : rdr.GetValue(i);
			if (kind == 'i') {
				U8(isnull ? 0 : 4);
				if (!isnull)
					U32(Convert.ToInt32(v));
			}
			else if (kind == 'l') {
				U8(isnull ? 0 : 8);
				if (!isnull)
					U64(Convert.ToInt64(v));
			}
			else if (kind == 'n') {
				U8(isnull ? 0 : 0x11);
				if (!isnull) {
					U8(1);
					U64((long)(ulong)v);
					U64(0);
				}
			}
			else if (kind == 'd') {
				U8(isnull ? 0 : 8);
				if (!isnull) {
					DateTime d = (DateTime)v;
					U32((d.Date - Epoch).Days);
					U32((long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
				}
			}
			else if (isnull)
				U16(0xFFFF);
			else {
				byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
				U16(s.Length);
				Bytes(s);
			}
		}
	}
}
