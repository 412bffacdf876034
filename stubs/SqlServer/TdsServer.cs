// Stand-in for Microsoft SQL Server, which these machines cannot have. A small TDS 7.4 server on
// a loopback port that keeps one SQLite file per database in a data folder and hands the SQL on
// to SQLite through Mono.Data.Sqlite. It speaks what Mono's System.Data.SqlClient sends:
// PRELOGIN (no encryption), LOGIN7 (any SQL login; the login's database picks the file), SQL
// batches, RPC sp_executesql with NVARCHAR and INT parameters and transaction manager requests,
// and it answers with COLMETADATA/ROW/DONE (INT for integers, NVARCHAR for the rest) and ERROR
// tokens.
// It translates only the T-SQL this project sends that SQLite lacks, and answers sys.databases
// from the data folder. Integrated-security logins get a sign-in stand-in: an NTLM challenge,
// then the client's answer is taken without checking.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers TDS clients on a loopback port with SQLite underneath, one background thread per
    /// connection, each running a Session that reads packets, runs the SQL it receives and writes
    /// reply tokens back. Each database is a SQLite file in the data folder. Master is a fresh
    /// in-memory SQLite database for every connection, so nothing kept in master outlives that
    /// connection, unlike SQL Server. Replies always go out in 4096-byte packets whatever packet
    /// size the client asked for. Result columns are typed from the values returned rather than
    /// from a table schema.
    /// </summary>
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly string dataFolder;

        public TdsServer(int port, string dataFolder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.dataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(this.dataFolder);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public string DatabaseFile(string name)
        {
            return Path.Combine(dataFolder, name + ".sqlite");
        }

        /// <summary>
        /// Creates the database afresh and runs the T-SQL scripts on it.
        /// </summary>
        public void CreateDatabase(string name, params string[] scripts)
        {
            File.Delete(DatabaseFile(name));
            using (var connection = Open(name))
            {
                foreach (string script in scripts)
                {
                    using (var command = new SqliteCommand(Translate(File.ReadAllText(script)), connection))
                        command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// master, then the data folder's databases by name.
        /// </summary>
        public string[] Databases()
        {
            return new[] { "master" }.Concat(Directory.GetFiles(dataFolder, "*.sqlite").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n)).ToArray();
        }

        internal SqliteConnection Open(string name)
        {
            var connection = new SqliteConnection("Data Source=" + (name == "master" ? ":memory:" : DatabaseFile(name)));
            connection.Open();
            return connection;
        }

        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            // Only these three rewrites are made; any other T-SQL reaches SQLite as written, so
            // syntax SQLite lacks fails with a SQLite error instead of running as it would on SQL
            // Server.
            return Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// One client connection: its packets, its login and its SQLite connection.
    /// </summary>
    internal class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static long transactions;
        private readonly TdsServer server;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private SqliteConnection database;
        private long transaction;

        public Session(TdsServer server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = Receive(out type)) != null)
                {
                    var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    var output = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12:
                            Send(0x04, PreLogin());
                            continue;
                        case 0x10:
                            if (!Login(reader, output))
                            {
                                Send(output);
                                return;
                            }
                            break;
                        case 0x01:
                            SkipHeaders(reader);
                            Execute(new string(reader.ReadChars((message.Length - (int)reader.BaseStream.Position) / 2)), new Dictionary<string, object>(), output, false);
                            break;
                        case 0x03:
                            SkipHeaders(reader);
                            Rpc(reader, output);
                            break;
                        case 0x0E:
                            SkipHeaders(reader);
                            TransactionRequest(reader.ReadUInt16(), output);
                            break;
                        // Any other packet type, an attention (cancel) among them, is dropped
                        // without a reply, while SQL Server answers an attention with a DONE
                        // token.
                        default:
                            continue;
                    }
                    Send(output);
                }
            }
            catch (Exception)
            {
                // A broken connection or a request it cannot read ends this session only.
            }
            finally
            {
                if (database != null)
                    database.Dispose();
                client.Close();
            }
        }

        private byte[] Receive(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(header))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body))
                    return null;
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            }
            return true;
        }

        private void Send(BinaryWriter output)
        {
            Send(0x04, ((MemoryStream)output.BaseStream).ToArray());
        }

        private void Send(byte type, byte[] payload)
        {
            const int size = 4096 - 8;
            byte id = 1;
            for (int offset = 0; offset == 0 || offset < payload.Length; offset += size, id++)
            {
                int length = Math.Min(size, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                byte[] header = { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 };
                stream.Write(header, 0, 8);
                stream.Write(payload, offset, length);
            }
        }

        private static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then their data.
            byte[][] options = { new byte[] { 16, 0, 0x10, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var payload = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                payload.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            payload.WriteByte(0xFF);
            foreach (byte[] option in options)
                payload.Write(option, 0, option.Length);
            return payload.ToArray();
        }

        private bool Login(BinaryReader reader, BinaryWriter output)
        {
            string name = LoginField(reader, 68);
            if (name.Length == 0)
                name = "master";
            if (name != "master" && !File.Exists(server.DatabaseFile(name)))
            {
                Error(output, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", name));
                Error(output, 18456, 14, string.Format("Login failed for user '{0}'.", LoginField(reader, 40)));
                Done(output, 0xFD, 0x0002, 0, 0);
                return false;
            }
            // The password is never read, so any SQL login naming an existing database gets in,
            // unlike SQL Server, which checks it.
            reader.BaseStream.Position = 78;
            int sspiOffset = reader.ReadUInt16(), sspiLength = reader.ReadUInt16();
            if (sspiLength > 0)
            {
                // Integrated security: a sign-in stand-in. It answers the client's NTLM negotiate
                // with a challenge and takes the client's answer (packet 0x11) without checking it.
                reader.BaseStream.Position = sspiOffset;
                byte[] challenge = SspiChallenge(reader.ReadBytes(sspiLength));
                var token = new BinaryWriter(new MemoryStream());
                token.Write((byte)0xED);
                token.Write((ushort)challenge.Length);
                token.Write(challenge);
                Send(token);
                byte type;
                if (Receive(out type) == null)
                    throw new IOException("The client closed the connection during sign-in.");
            }
            database = server.Open(name);
            EnvChange(output, 1, Varchar(name), Varchar("master"));
            EnvChange(output, 7, Varbyte(Collation), Varbyte(new byte[0]));
            byte[] program = Varchar("Microsoft SQL Server");
            output.Write((byte)0xAD);
            output.Write((ushort)(1 + 4 + program.Length + 4));
            output.Write((byte)1);
            // This LOGINACK always claims TDS 7.4 and the same fixed server version, whatever the
            // client sent.
            output.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            output.Write(program);
            output.Write(new byte[] { 16, 0, 0x10, 0 });
            Done(output, 0xFD, 0, 0, 0);
            return true;
        }

        /// <summary>
        /// An NTLM challenge for the client's NTLM negotiate message, inside a SPNEGO response when
        /// the client wrapped its message in SPNEGO. The flags are those the client asked for, less
        /// the OEM and LM ones, with the target info.
        /// </summary>
        private static byte[] SspiChallenge(byte[] negotiate)
        {
            byte[] signature = Encoding.ASCII.GetBytes("NTLMSSP\0");
            int at = Enumerable.Range(0, Math.Max(0, negotiate.Length - 16)).FirstOrDefault(i => negotiate.Skip(i).Take(8).SequenceEqual(signature));
            uint flags = (BitConverter.ToUInt32(negotiate, at + 12) & ~0x3082u) | 0x810000u;
            byte[] target = Encoding.Unicode.GetBytes("FENVOLIO");
            byte[] computer = Encoding.Unicode.GetBytes("STANDIN");
            var ntlm = new BinaryWriter(new MemoryStream());
            ntlm.Write(signature);
            ntlm.Write(2);
            ntlm.Write((ushort)target.Length);
            ntlm.Write((ushort)target.Length);
            ntlm.Write(56);
            ntlm.Write(flags);
            var random = new byte[8];
            new Random().NextBytes(random);
            ntlm.Write(random);
            ntlm.Write(0L);
            int infoLength = 4 + target.Length + 4 + computer.Length + 4;
            ntlm.Write((ushort)infoLength);
            ntlm.Write((ushort)infoLength);
            ntlm.Write(56 + target.Length);
            ntlm.Write(new byte[] { 10, 0, 0x61, 0x4A, 0, 0, 0, 15 });
            ntlm.Write(target);
            ntlm.Write((ushort)2);
            ntlm.Write((ushort)target.Length);
            ntlm.Write(target);
            ntlm.Write((ushort)1);
            ntlm.Write((ushort)computer.Length);
            ntlm.Write(computer);
            ntlm.Write(0);
            byte[] message = ((MemoryStream)ntlm.BaseStream).ToArray();
            if (at == 0)
                return message;
            byte[] ntlmOid = { 0x06, 0x0A, 0x2B, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0A };
            return Der(0xA1, Der(0x30, Der(0xA0, new byte[] { 0x0A, 0x01, 0x01 }).Concat(Der(0xA1, ntlmOid)).Concat(Der(0xA2, Der(0x04, message))).ToArray()));
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            byte[] length = content.Length < 0x80 ? new[] { (byte)content.Length }
                : content.Length < 0x100 ? new byte[] { 0x81, (byte)content.Length }
                : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        /// <summary>
        /// A LOGIN7 text field, from its offset and length pair at the given position.
        /// </summary>
        private static string LoginField(BinaryReader reader, int position)
        {
            reader.BaseStream.Position = position;
            int offset = reader.ReadUInt16(), length = reader.ReadUInt16();
            reader.BaseStream.Position = offset;
            return new string(reader.ReadChars(length));
        }

        private static void SkipHeaders(BinaryReader reader)
        {
            reader.BaseStream.Position = reader.ReadUInt32();
        }

        private void Rpc(BinaryReader reader, BinaryWriter output)
        {
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
            {
                // Only sp_executesql, called by its procedure id, is run; a call to any other
                // procedure gets this error, while SQL Server would run it.
                Error(output, 2812, 16, "Only sp_executesql is supported.");
                Done(output, 0xFE, 0x0002, 0, 0);
                return;
            }
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            var parameters = values.Skip(2).ToDictionary(p => p.Key, p => p.Value);
            Execute((string)values[0].Value, parameters, output, true);
        }

        /// <summary>
        /// An RPC parameter's TYPE_INFO and value: NVARCHAR, NCHAR or a 4-byte INTN (never null here).
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0x26)
            {
                reader.ReadBytes(2);
                return reader.ReadInt32();
            }
            // Any parameter type other than INTN, NVARCHAR and NCHAR throws here, and Run's catch
            // then ends the whole session, while SQL Server takes every parameter type.
            if (type != 0xE7 && type != 0xEF)
                throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported.", type));
            int maximum = reader.ReadUInt16();
            reader.ReadBytes(5);
            if (maximum != 0xFFFF)
            {
                int size = reader.ReadUInt16();
                return size == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(size));
            }
            if (reader.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
            var text = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) > 0;)
                text.Write(reader.ReadBytes(chunk), 0, chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        private void Execute(string sql, Dictionary<string, object> parameters, BinaryWriter output, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                if (Regex.IsMatch(sql, @"\bsys\.databases\b", RegexOptions.IgnoreCase))
                {
                    sql = Regex.Replace(sql, @"\bsys\.databases\b", "temp.sys_databases", RegexOptions.IgnoreCase);
                    ListDatabases();
                }
                using (var command = new SqliteCommand(TdsServer.Translate(sql), database))
                {
                    foreach (var parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                            {
                                long rows = ResultSet(reader, output);
                                Done(output, done, 0x0011, 0xC1, rows);
                            }
                        }
                        while (reader.NextResult());
                        if (reader.RecordsAffected >= 0)
                            Done(output, done, 0x0011, 0xC3, reader.RecordsAffected);
                    }
                }
                if (rpc)
                {
                    output.Write((byte)0x79);
                    output.Write(0);
                    Done(output, 0xFE, 0, 0xE0, 0);
                }
                else
                {
                    Done(output, 0xFD, 0, 0, 0);
                }
            }
            catch (SqliteException e)
            {
                Error(output, 50000, 16, e.Message);
                Done(output, rpc ? (byte)0xFE : (byte)0xFD, 0x0002, 0, 0);
            }
        }

        /// <summary>
        /// sys.databases (database_id, name) as a temporary table of the data folder's databases.
        /// </summary>
        private void ListDatabases()
        {
            // Only database_id and name exist here, and the rows are master plus the data folder's
            // files, without the other system databases that SQL Server lists.
            using (var command = new SqliteCommand("CREATE TEMP TABLE IF NOT EXISTS sys_databases (database_id INTEGER, name TEXT COLLATE NOCASE); DELETE FROM temp.sys_databases;", database))
                command.ExecuteNonQuery();
            string[] names = server.Databases();
            for (int i = 0; i < names.Length; i++)
            {
                using (var command = new SqliteCommand("INSERT INTO temp.sys_databases VALUES (@id, @name)", database))
                {
                    command.Parameters.AddWithValue("@id", i + 1);
                    command.Parameters.AddWithValue("@name", names[i]);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// COLMETADATA and ROW tokens: a column whose values are all integers is INT, any other
        /// column NVARCHAR.
        /// </summary>
        private static long ResultSet(SqliteDataReader reader, BinaryWriter output)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            bool[] integers = new bool[reader.FieldCount];
            output.Write((byte)0x81);
            output.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var values = rows.Select(r => r[i]).Where(v => v != null && v != DBNull.Value).ToList();
                // A column with no non-null values counts as integer here, and values of other
                // kinds, such as reals and dates, go out as NVARCHAR text rather than in their SQL
                // Server types.
                integers[i] = values.All(v => v is long || v is int || v is short || v is byte);
                output.Write(0);
                output.Write((ushort)0x0001);
                if (integers[i])
                {
                    output.Write((byte)0x26);
                    output.Write((byte)4);
                }
                else
                {
                    output.Write((byte)0xE7);
                    output.Write((ushort)8000);
                    output.Write(Collation);
                }
                output.Write(Varchar(reader.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                output.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    bool isNull = row[i] == null || row[i] == DBNull.Value;
                    if (!integers[i] && isNull)
                    {
                        output.Write((ushort)0xFFFF);
                    }
                    else if (!integers[i])
                    {
                        string text = row[i] is DateTime ? ((DateTime)row[i]).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture);
                        output.Write((ushort)(text.Length * 2));
                        output.Write(Encoding.Unicode.GetBytes(text));
                    }
                    else
                    {
                        output.Write((byte)(isNull ? 0 : 4));
                        if (!isNull)
                            output.Write(Convert.ToInt32(row[i]));
                    }
                }
            }
            return rows.Count;
        }

        private void TransactionRequest(ushort request, BinaryWriter output)
        {
            // 5: begin, 7: commit, 8: rollback; the ENVCHANGE carries the transaction descriptor.
            string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
            try
            {
                if (sql == null)
                    throw new NotSupportedException(string.Format("Transaction request {0} is not supported.", request));
                using (var command = new SqliteCommand(sql, database))
                    command.ExecuteNonQuery();
                if (request == 5)
                {
                    transaction = Interlocked.Increment(ref transactions);
                    EnvChange(output, 8, Varbyte(BitConverter.GetBytes(transaction)), Varbyte(new byte[0]));
                }
                else
                {
                    EnvChange(output, (byte)(request == 7 ? 9 : 10), Varbyte(new byte[0]), Varbyte(BitConverter.GetBytes(transaction)));
                }
                Done(output, 0xFD, 0, 0, 0);
            }
            catch (Exception e)
            {
                Error(output, 50000, 16, e.Message);
                Done(output, 0xFD, 0x0002, 0, 0);
            }
        }

        private static void Done(BinaryWriter output, byte token, ushort status, ushort command, long rows)
        {
            output.Write(token);
            output.Write(status);
            output.Write(command);
            output.Write(rows);
        }

        private static void Error(BinaryWriter output, int number, byte severity, string message)
        {
            byte[] server = Varchar("127.0.0.1");
            output.Write((byte)0xAA);
            output.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + server.Length + 1 + 4));
            output.Write(number);
            output.Write((byte)1);
            output.Write(severity);
            output.Write((ushort)message.Length);
            output.Write(Encoding.Unicode.GetBytes(message));
            output.Write(server);
            output.Write((byte)0);
            output.Write(1);
        }

        private static void EnvChange(BinaryWriter output, byte type, byte[] newValue, byte[] oldValue)
        {
            output.Write((byte)0xE3);
            output.Write((ushort)(1 + newValue.Length + oldValue.Length));
            output.Write(type);
            output.Write(newValue);
            output.Write(oldValue);
        }

        private static byte[] Varchar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        private static byte[] Varbyte(byte[] value)
        {
            return new[] { (byte)value.Length }.Concat(value).ToArray();
        }
    }
}
