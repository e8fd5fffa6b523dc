// STAND-IN for SQL Server, which cannot be had on these machines. It is not SQL Server: it speaks
// just enough TDS (PRELOGIN without encryption, LOGIN7, SQL batches, RPC calls of sp_executesql and
// of stored procedures by name) for System.Data.SqlClient, keeps its tables in an in-memory SQLite
// database, and runs the program's T-SQL after rewriting the few forms SQLite lacks.
// Usage: SqlServerStandIn.exe [--port 1433] script.sql ...   (scripts run at start, batches split on GO)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>
	/// Serves each accepted loopback connection on its own background thread. It joins packets into
	/// whole messages until a packet is marked as the last, and answers each message with one reply
	/// built in memory. The login message is never read, so any credentials get an acknowledgement,
	/// where SQL Server would check them. Batches and RPC calls go through Execute. Execute stores
	/// a CREATE PROCEDURE body by name; any other SQL is rewritten and run on the single SQLite
	/// connection under a lock, and the reply holds result sets and a done token, or an error
	/// token.
	/// </summary>
	public class TdsServer
	{
		const int PacketSize = 4096;
		const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private SqliteConnection db;
		private Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private TcpListener listener;

		public TdsServer(int port)
		{
			SQLitePCL.Batteries_V2.Init();
			db = new SqliteConnection("Data Source=:memory:");
			db.Open();
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public static void Main(string[] args)
		{
			int port = 1433;
			List<string> scripts = new List<string>();
			for (int i = 0; i < args.Length; i++)
				if (args[i] == "--port")
					port = int.Parse(args[++i]);
				else
					scripts.Add(args[i]);
			TdsServer server = new TdsServer(port);
			foreach (string script in scripts)
				server.RunScript(File.ReadAllText(script));
			server.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
			Thread.Sleep(Timeout.Infinite);
		}

		public void RunScript(string script)
		{
			foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
				if (batch.Trim() != "")
				{
					string error = Execute(batch, new List<KeyValuePair<string, object>>(), NewWriter(), false);
					if (error != null)
						throw new InvalidDataException(error + " in: " + batch.Trim());
				}
		}

		public void Start()
		{
			listener.Start();
			Thread accept = new Thread(delegate ()
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Thread session = new Thread(delegate () { Serve(client); });
					session.IsBackground = true;
					session.Start();
				}
			});
			accept.IsBackground = true;
			accept.Start();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			{
				NetworkStream stream = client.GetStream();
				try
				{
					byte type;
					byte[] message;
					while ((message = ReadMessage(stream, out type)) != null)
					{
						BinaryWriter w = NewWriter();
						if (type == 0x12)
							PreLogin(w);
						else if (type == 0x10)
							LoginAck(w);
						else if (type == 0x01)
							Execute(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new List<KeyValuePair<string, object>>(), w, false);
						else if (type == 0x03)
							Rpc(message, w);
						else if (type == 0x06)
							Done(w, 0xFD, 0x20, 0);
						else
							return;
						Send(stream, ((MemoryStream)w.BaseStream).ToArray());
					}
				}
				catch (IOException) { }
			}
		}

		static BinaryWriter NewWriter()
		{
			return new BinaryWriter(new MemoryStream(), Encoding.Unicode);
		}

		static byte[] ReadMessage(Stream s, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(s, header, 8))
					return null;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(s, body, body.Length))
					return null;
				message.Write(body, 0, body.Length);
			} while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		static bool ReadFully(Stream s, byte[] buffer, int count)
		{
			int read = 0, n;
			while (read < count)
			{
				if ((n = s.Read(buffer, read, count - read)) <= 0)
					return false;
				read += n;
			}
			return true;
		}

		static void Send(Stream s, byte[] data)
		{
			int offset = 0;
			byte packetID = 1;
			do
			{
				int size = Math.Min(PacketSize - 8, data.Length - offset);
				bool last = offset + size == data.Length;
				byte[] packet = new byte[size + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((size + 8) >> 8);
				packet[3] = (byte)(size + 8);
				packet[6] = packetID++;
				Array.Copy(data, offset, packet, 8, size);
				s.Write(packet, 0, packet.Length);
				offset += size;
			} while (offset < data.Length);
		}

		// TDS 7.2 and later put ALL_HEADERS before a batch or an RPC; its first DWORD is its length.
		static int HeadersLength(byte[] message)
		{
			return BitConverter.ToInt32(message, 0);
		}

		static void PreLogin(BinaryWriter w)
		{
			// VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS, then the terminator.
			byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; i++)
			{
				w.Write((byte)i);
				w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
				offset += options[i].Length;
			}
			w.Write((byte)0xFF);
			foreach (byte[] option in options)
				w.Write(option);
		}

		static void LoginAck(BinaryWriter w)
		{
			string name = "SqlServerStandIn";
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			WriteBVarChar(w, name);
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			// ENVCHANGE with the default collation, which SqlClient writes into its string parameters.
			w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
			w.Write(Collation);
			w.Write((byte)0);
			Done(w, 0xFD, 0, 0);
		}

		static void Done(BinaryWriter w, byte token, ushort status, long count)
		{
			w.Write(token);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(count);
		}

		static void WriteBVarChar(BinaryWriter w, string s)
		{
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		static void WriteUsVarChar(BinaryWriter w, string s)
		{
			w.Write((ushort)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		private void Rpc(byte[] message, BinaryWriter w)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
			r.BaseStream.Position = HeadersLength(message);
			int nameLength = r.ReadUInt16();
			// sp_executesql comes as procedure ID 10; any other procedure by its name.
			string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
			r.ReadUInt16();
			List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
			while (r.BaseStream.Position < message.Length)
			{
				string paramName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				r.ReadByte();
				parameters.Add(new KeyValuePair<string, object>(paramName, ReadValue(r)));
			}
			string sql;
			if (name == "sp_executesql")
			{
				sql = (string)parameters[0].Value;
				parameters.RemoveRange(0, Math.Min(2, parameters.Count));
			}
			else
			{
				lock (procedures)
					if (!procedures.TryGetValue(name.Replace("dbo.", ""), out sql))
						sql = null;
				if (sql == null)
				{
					Error(w, "Could not find stored procedure '" + name + "'.", 0xFE);
					return;
				}
			}
			Execute(sql, parameters, w, true);
		}

		// Reads a parameter's TYPE_INFO and value, for the types SqlClient sends for this program's parameters.
		static object ReadValue(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x26: // INTN
				case 0x68: // BITN
				case 0x6D: // FLTN
				case 0x6F: // DATETIMEN
				{
					r.ReadByte();
					int length = r.ReadByte();
					if (length == 0)
						return DBNull.Value;
					if (type == 0x6D)
						return length == 4 ? r.ReadSingle() : r.ReadDouble();
					if (type == 0x6F)
					{
						DateTime date = new DateTime(1900, 1, 1).AddDays(length == 4 ? r.ReadUInt16() : r.ReadInt32());
						date = length == 4 ? date.AddMinutes(r.ReadUInt16()) : date.AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
						return date.ToString(DateFormat, CultureInfo.InvariantCulture);
					}
					return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
				}
				case 0xE7: // NVARCHAR
				case 0xEF: // NCHAR
				case 0xA7: // BIGVARCHAR
				case 0xAF: // BIGCHAR
				{
					int maxLength = r.ReadUInt16();
					r.ReadBytes(5);
					Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
					if (maxLength != 0xFFFF)
					{
						int length = r.ReadUInt16();
						return length == 0xFFFF ? (object)DBNull.Value : encoding.GetString(r.ReadBytes(length));
					}
					if (r.ReadUInt64() == ulong.MaxValue)
						return DBNull.Value;
					MemoryStream text = new MemoryStream();
					for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
						text.Write(r.ReadBytes(chunk), 0, chunk);
					return encoding.GetString(text.ToArray());
				}
				default:
					throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported by the stand-in", type));
			}
		}

		// The T-SQL forms this program uses that SQLite lacks.
		static string Rewrite(string sql)
		{
			sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
			// Unlike SQL Server, which applies TOP to the SELECT it sits in, only the first TOP n
			// is removed, and one LIMIT n is appended after the whole batch, with its trailing
			// semicolon dropped.
			Match top = Regex.Match(sql, @"\bTOP\s+(\d+)\s", RegexOptions.IgnoreCase);
			if (top.Success)
				sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
			return sql;
		}

		private string Execute(string sql, List<KeyValuePair<string, object>> parameters, BinaryWriter w, bool rpc)
		{
			// Unlike SQL Server, the procedure is stored unchecked as the text after the first AS,
			// with its parameter list dropped, so declared defaults never apply and the body binds
			// only the parameters a caller sends.
			Match proc = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+).*?\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			if (proc.Success)
			{
				lock (procedures)
					procedures[proc.Groups[1].Value] = proc.Groups[2].Value.Trim();
				Done(w, 0xFD, 0, 0);
				return null;
			}
			byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
			try
			{
				lock (db)
				{
					SqliteCommand command = db.CreateCommand();
					command.CommandText = Rewrite(sql);
					foreach (KeyValuePair<string, object> p in parameters)
						command.Parameters.AddWithValue(p.Key, p.Value);
					MemoryStream results = new MemoryStream();
					BinaryWriter rw = new BinaryWriter(results, Encoding.Unicode);
					int affected;
					using (SqliteDataReader reader = command.ExecuteReader())
					{
						do
						{
							if (reader.FieldCount > 0)
								WriteResult(reader, rw, doneToken);
						} while (reader.NextResult());
						affected = reader.RecordsAffected;
					}
					w.Write(results.ToArray());
					Done(w, rpc ? (byte)0xFE : (byte)0xFD, (ushort)(affected >= 0 ? 0x10 : 0), Math.Max(affected, 0));
				}
				return null;
			}
			catch (Exception e)
			{
				Error(w, e.Message, rpc ? (byte)0xFE : (byte)0xFD);
				return e.Message;
			}
		}

		private static void WriteResult(SqliteDataReader reader, BinaryWriter w, byte doneToken)
		{
			// Column types come from the declared types; an expression column takes the type of its first value.
			List<object[]> rows = new List<object[]>();
			string[] declared = new string[reader.FieldCount];
			while (reader.Read())
			{
				object[] row = new object[reader.FieldCount];
				reader.GetValues(row);
				for (int i = 0; rows.Count == 0 && i < row.Length; i++)
					declared[i] = reader.GetDataTypeName(i).ToLowerInvariant();
				rows.Add(row);
			}
			char[] types = new char[reader.FieldCount];
			w.Write((byte)0x81);
			w.Write((ushort)types.Length);
			for (int i = 0; i < types.Length; i++)
			{
				string type = declared[i] ?? reader.GetDataTypeName(i).ToLowerInvariant();
				// SQL Server sends each column's own type; here the declared type name is matched
				// by substring: "bigint" gives an 8-byte INTN, other "int" a 4-byte INTN, "date"
				// DATETIMEN, "float" or "real" an 8-byte FLTN, and anything else, such as
				// "decimal", goes out as NVARCHAR text.
				types[i] = type.Contains("bigint") ? 'L' : type.Contains("int") ? 'I' : type.Contains("date") ? 'D'
					: type.Contains("float") || type.Contains("real") ? 'F' : 'S';
				w.Write(0);
				w.Write((ushort)1);
				if (types[i] == 'S')
				{
					w.Write((byte)0xE7);
					w.Write((ushort)8000);
					w.Write(Collation);
				}
				else
				{
					w.Write(types[i] == 'D' ? (byte)0x6F : types[i] == 'F' ? (byte)0x6D : (byte)0x26);
					w.Write((byte)(types[i] == 'I' ? 4 : 8));
				}
				WriteBVarChar(w, reader.GetName(i));
			}
			foreach (object[] row in rows)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < row.Length; i++)
				{
					object v = row[i];
					if (types[i] == 'S')
					{
						if (v is DBNull)
							w.Write((ushort)0xFFFF);
						else
						{
							byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
							w.Write((ushort)text.Length);
							w.Write(text);
						}
					}
					else if (v is DBNull)
						w.Write((byte)0);
					else if (types[i] == 'D')
					{
						DateTime date = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
						TimeSpan since = date - new DateTime(1900, 1, 1);
						w.Write((byte)8);
						w.Write(since.Days);
						w.Write((uint)Math.Round((since - TimeSpan.FromDays(since.Days)).TotalMilliseconds * 0.3));
					}
					else
					{
						w.Write((byte)(types[i] == 'I' ? 4 : 8));
						if (types[i] == 'I')
							w.Write(Convert.ToInt32(v));
						else if (types[i] == 'L')
							w.Write(Convert.ToInt64(v));
						else
							w.Write(Convert.ToDouble(v));
					}
				}
			}
			Done(w, doneToken, 0x11, rows.Count);
		}

		static void Error(BinaryWriter w, string message, byte doneToken)
		{
			string server = "SqlServerStandIn";
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
			w.Write(50000);
			w.Write((byte)1);
			w.Write((byte)16);
			WriteUsVarChar(w, message);
			WriteBVarChar(w, server);
			w.Write((byte)0);
			w.Write(0);
			Done(w, doneToken, 0x02, 0);
		}
	}
}
