// Stand-in for SQL Server, the certificate management database server. It loads a script into an
// in-memory SQLite database and serves it over TDS 7.4 on 127.0.0.1, as much of the protocol as the
// SqlClient calls here use: PRELOGIN (encryption not supported, so no TLS), LOGIN7 with one SQL login,
// SQL batches and sp_executesql. Integer columns go out as bigint, the rest as nvarchar.
// Usage: mono SqlServer.exe <port> <script.sql> <user> <password>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs
{
    public class SqlServer
    {
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        /// <summary>
        /// All connections share this one in-memory database and each statement locks it, so
        /// requests run one at a time, while SQL Server runs sessions concurrently.
        /// </summary>
        readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");
        readonly string user, password;
        TcpListener listener;

        public SqlServer(string script, string user, string password)
        {
            this.user = user;
            this.password = password;
            database.Open();
            using (SqliteCommand command = new SqliteCommand(script, database)) command.ExecuteNonQuery();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            SqlServer server = new SqlServer(File.ReadAllText(args[1]), args[2], args[3]);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in serving {0} on 127.0.0.1,{1}", args[1], server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on the port (0: a free one) and serves each connection on its own thread.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                bool loggedIn = false;
                byte type;
                byte[] message;
                while ((message = Receive(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    if (type == 0x12) PreLogin(w);
                    else if (type == 0x10) loggedIn = Login(message, w);
                    else if (type == 0x06) Done(w, 0x20, 0);
                    else if (loggedIn && type == 0x01) Query(w, Batch(message), new Dictionary<string, object>());
                    else if (loggedIn && type == 0x03) Rpc(message, w);
                    else return;
                    Send(stream, reply.ToArray());
                    if (type == 0x10 && !loggedIn) return;
                }
            }
        }

        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                type = 0;
                if (!ReadFully(stream, header)) return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0) return false;
            return true;
        }

        /// <summary>Sends a reply as tabular result packets of at most 4096 bytes.</summary>
        static void Send(Stream stream, byte[] reply)
        {
            byte id = 1;
            for (int at = 0; at == 0 || at < reply.Length; at += 4088)
            {
                int length = Math.Min(4088, reply.Length - at);
                bool last = at + length >= reply.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 }, 0, 8);
                stream.Write(reply, at, length);
            }
        }

        static int Headers(byte[] message) { return BitConverter.ToInt32(message, 0); }

        /// <summary>A SQL batch: its text after the headers.</summary>
        static string Batch(byte[] message)
        {
            int headers = Headers(message);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, MARS (off)
            byte[] tokens = { 0, 1, 2, 4 };
            byte[][] values = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Write(tokens[i]);
                w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
                offset += values[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] value in values) w.Write(value);
        }

        /// <summary>LOGIN7: accepted when its user name and password are the stand-in's.</summary>
        bool Login(byte[] message, BinaryWriter w)
        {
            // Only the user name and password are checked; the database named in LOGIN7 is not
            // read and every login reaches the same data, whereas SQL Server opens the requested
            // catalog and fails the login when it cannot.
            if (LoginField(message, 40, false) != user || LoginField(message, 44, true) != password)
            {
                Error(w, 18456, 14, "Login failed for user '" + LoginField(message, 40, false) + "'.");
                return false;
            }
            w.Write((byte)0xE3); // ENVCHANGE: the collation
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            string name = "SQL Server stand-in";
            w.Write((byte)0xAD); // LOGINACK: TDS 7.4
            w.Write((ushort)(10 + name.Length * 2));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)name.Length });
            w.Write(name.ToCharArray());
            w.Write(new byte[] { 11, 0, 0, 0 });
            Done(w, 0, 0);
            return true;
        }

        static string LoginField(byte[] message, int at, bool password)
        {
            int offset = BitConverter.ToUInt16(message, at);
            byte[] text = new byte[BitConverter.ToUInt16(message, at + 2) * 2];
            for (int i = 0; i < text.Length; i++)
            {
                int b = message[offset + i] ^ (password ? 0xA5 : 0);
                text[i] = password ? (byte)(b << 4 | b >> 4) : (byte)b;
            }
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>An RPC request: sp_executesql with its statement, declarations and parameters.</summary>
        void Rpc(byte[] m, BinaryWriter w)
        {
            int at = Headers(m);
            int nameLength = BitConverter.ToUInt16(m, at);
            // The procedure name or ID is skipped and every RPC runs as sp_executesql, with
            // parameter 0 as the statement and parameter 1, the declarations, unused; SQL Server
            // runs the procedure the request names.
            at += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            while (at < m.Length)
            {
                names.Add(Encoding.Unicode.GetString(m, at + 1, m[at] * 2));
                at += 1 + m[at] * 2 + 1;
                byte type = m[at++];
                // Only INTN and NVARCHAR parameters are read and any other type throws
                // NotSupportedException, while SQL Server accepts the other TDS data types.
                if (type == 0x26) // INTN
                {
                    int length = m[at + 1];
                    long value = 0;
                    for (int i = length - 1; i >= 0; i--) value = value << 8 | m[at + 2 + i];
                    values.Add(length == 0 ? null : (object)value);
                    at += 2 + length;
                }
                else if (type == 0xE7) // NVARCHAR, with a PLP value when its maximum length is MAX
                {
                    bool plp = BitConverter.ToUInt16(m, at) == 0xFFFF;
                    at += 7;
                    if (!plp)
                    {
                        int length = BitConverter.ToUInt16(m, at);
                        values.Add(length == 0xFFFF ? null : Encoding.Unicode.GetString(m, at + 2, length));
                        at += 2 + (length == 0xFFFF ? 0 : length);
                        continue;
                    }
                    bool isNull = BitConverter.ToUInt64(m, at) == ulong.MaxValue;
                    at += 8;
                    StringBuilder text = new StringBuilder();
                    for (int chunk; !isNull && (chunk = BitConverter.ToInt32(m, at)) > 0; at += chunk)
                        text.Append(Encoding.Unicode.GetString(m, at += 4, chunk));
                    at += isNull ? 0 : 4;
                    values.Add(isNull ? null : text.ToString());
                }
                else throw new NotSupportedException("RPC parameter type 0x" + type.ToString("X2"));
            }
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int i = 2; i < names.Count; i++) parameters[names[i]] = values[i];
            Query(w, (string)values[0], parameters);
        }

        /// <summary>Runs a statement in SQLite and writes its results, or its error, as tokens.</summary>
        void Query(BinaryWriter w, string sql, Dictionary<string, object> parameters)
        {
            lock (database)
            {
                try
                {
                    using (SqliteCommand command = new SqliteCommand(Translate(sql), database))
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters) command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0) Results(w, reader);
                            } while (reader.NextResult());
                            Done(w, reader.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(0, reader.RecordsAffected));
                        }
                    }
                }
                catch (SqliteException e)
                {
                    w.BaseStream.SetLength(0);
                    // Every SQLite error goes out as number 50000 with severity 16, while SQL
                    // Server reports each error's own number.
                    Error(w, 50000, 16, e.Message);
                }
            }
        }

        static void Results(BinaryWriter w, SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            // A column is sent as bigint only when there is at least one row and all its values
            // are integers or NULL, otherwise as nvarchar; SQL Server reports each column's
            // declared type.
            bool[] integer = new bool[reader.FieldCount];
            for (int i = 0; i < integer.Length; i++) integer[i] = true;
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                for (int i = 0; i < row.Length; i++)
                    if (!(row[i] is DBNull || row[i] is long || row[i] is int)) integer[i] = false;
                rows.Add(row);
            }
            if (rows.Count == 0) integer = new bool[integer.Length];
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)integer.Length);
            for (int i = 0; i < integer.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)1); // nullable
                if (integer[i]) w.Write(new byte[] { 0x26, 8 });
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                string name = reader.GetName(i);
                w.Write((byte)Math.Min(name.Length, 128));
                w.Write(name.Substring(0, Math.Min(name.Length, 128)).ToCharArray());
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < row.Length; i++)
                {
                    if (integer[i])
                    {
                        w.Write((byte)(row[i] is DBNull ? 0 : 8));
                        if (!(row[i] is DBNull)) w.Write(Convert.ToInt64(row[i]));
                    }
                    else if (row[i] is DBNull) w.Write((ushort)0xFFFF);
                    else
                    {
                        string text = Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        w.Write((ushort)(text.Length * 2));
                        w.Write(text.ToCharArray());
                    }
                }
            }
            Done(w, 0x11, rows.Count); // more results follow, with a row count
        }

        static void Done(BinaryWriter w, int status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        static void Error(BinaryWriter w, int number, byte severity, string text)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)text.Length);
            w.Write(text.ToCharArray());
            w.Write((ushort)0); // no server or procedure name
            w.Write(0);
            Done(w, 0x02, 0);
        }

        /// <summary>Turns the T-SQL the clients send into SQLite's dialect.</summary>
        static string Translate(string sql)
        {
            // Only WITH (NOLOCK), @@DBTS and CONVERT are rewritten; other T-SQL reaches SQLite
            // unchanged, so syntax SQLite lacks fails here where SQL Server would run it.
            sql = Regex.Replace(sql, @"\s+with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, "@@dbts", "(SELECT ts FROM dbts)", RegexOptions.IgnoreCase);
            for (int start; (start = sql.LastIndexOf("CONVERT(", StringComparison.OrdinalIgnoreCase)) >= 0;)
            {
                int depth = 0, comma = -1, end = start + 7;
                for (; ; end++)
                {
                    if (sql[end] == '(') depth++;
                    else if (sql[end] == ')' && --depth == 0) break;
                    else if (sql[end] == ',' && depth == 1 && comma < 0) comma = end;
                }
                sql = sql.Substring(0, start) + "CAST(" + sql.Substring(comma + 1, end - comma - 1).Trim() + " AS " + sql.Substring(start + 8, comma - start - 8).Trim() + ")" + sql.Substring(end + 1);
            }
            return sql;
        }
    }
}
