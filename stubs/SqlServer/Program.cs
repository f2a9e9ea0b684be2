// Stand-in for SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that
// speaks the protocol as Mono's System.Data.SqlClient does (prelogin without encryption,
// login7, SQL batches, sp_executesql RPC calls) and runs for real only the statements that
// Main_Form.chuan_3360 sends: DROP TABLE, CREATE TABLE, SET IDENTITY_INSERT, INSERT with
// parameters and SELECT *. Tables live in memory, one set per database name, while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    /// <summary>
    /// This stub keeps every database only in memory, so all tables are gone when the process ends;
    /// SQL Server keeps them on disk.
    /// </summary>
    public class Program
    {
        static void Main(string[] args)
        {
            TdsServer server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 14330);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class TdsServer
    {
        class Column
        {
            public string Name, Type;
            public int Length;
            public bool Identity, NotNull;
        }

        class Table
        {
            public List<Column> Columns = new List<Column>();
            public List<object[]> Rows = new List<object[]>();
            public int NextIdentity = 1;
        }

        class SqlError : Exception
        {
            public int Number;
            public SqlError(int number, string message) : base(message) { Number = number; }
        }

        /// <summary>
        /// Table names may carry only a dbo prefix, so a name in any other schema fails to match
        /// and the statement ends in error 102, where SQL Server would run it.
        /// </summary>
        const string Name = @"(?:\[?dbo\]?\.)?\[?(\w+)\]?";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly Dictionary<string, Dictionary<string, Table>> databases = new Dictionary<string, Dictionary<string, Table>>(StringComparer.OrdinalIgnoreCase);
        readonly TcpListener listener;
        public readonly int Port;

        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            string database = "master";
            Table identityInsert = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] header = new byte[8];
                        MemoryStream message = new MemoryStream();
                        do
                        {
                            ReadFull(stream, header, 8);
                            byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                            ReadFull(stream, part, part.Length);
                            message.Write(part, 0, part.Length);
                            if ((header[1] & 0x08) != 0) identityInsert = null; // connection reset by the pool
                        } while ((header[1] & 0x01) == 0);
                        byte[] m = message.ToArray();
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                        // Encryption is answered as not supported, so the client never starts TLS;
                        // SQL Server can offer or require encryption at this step.
                        if (header[0] == 0x12)
                        {
                            // PRELOGIN: version, encryption not supported, instance, MARS off.
                            w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (header[0] == 0x10)
                        {
                            // LOGIN7: any SQL user and password is accepted; the database is kept.
                            int offset = BitConverter.ToUInt16(m, 68), length = BitConverter.ToUInt16(m, 70);
                            // Any login name and password are accepted, and a database that does
                            // not exist is made empty on first use; SQL Server rejects a wrong
                            // password and fails the login for a missing database.
                            if (length > 0) database = Encoding.Unicode.GetString(m, offset, length * 2);
                            Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
                            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                            Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, "4096"); });
                            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 11, 0, 0, 0 }); });
                            Done(w, 0xFD, 0, 0);
                        }
                        else if (header[0] == 0x01 || header[0] == 0x03)
                        {
                            int position = BitConverter.ToInt32(m, 0); // past ALL_HEADERS
                            string sql;
                            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            if (header[0] == 0x01)
                            {
                                sql = Encoding.Unicode.GetString(m, position, m.Length - position);
                            }
                            else
                            {
                                int nameLength = BitConverter.ToUInt16(m, position);
                                bool executeSql = nameLength == 0xFFFF ? BitConverter.ToUInt16(m, position + 2) == 10
                                    : Encoding.Unicode.GetString(m, position + 2, nameLength * 2).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
                                position += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;
                                List<string> values = new List<string>();
                                while (position < m.Length)
                                {
                                    string name = Encoding.Unicode.GetString(m, position + 1, m[position] * 2);
                                    position += 1 + m[position] * 2 + 1;
                                    // Only nvarchar parameters with a declared length are read;
                                    // any other type, or nvarchar(max), makes the whole call fail,
                                    // while SQL Server accepts every parameter type.
                                    if (m[position] != 0xE7 || BitConverter.ToUInt16(m, position + 1) == 0xFFFF) { executeSql = false; break; }
                                    int size = BitConverter.ToUInt16(m, position + 8);
                                    values.Add(size == 0xFFFF ? null : Encoding.Unicode.GetString(m, position + 10, size));
                                    position += 10 + (size == 0xFFFF ? 0 : size);
                                    if (values.Count > 2) parameters[name] = values.Last();
                                }
                                sql = executeSql && values.Count >= 2 ? values[0] : null;
                            }
                            try
                            {
                                lock (databases)
                                {
                                    if (!databases.ContainsKey(database)) databases[database] = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
                                    Execute(w, databases[database], sql, parameters, ref identityInsert);
                                }
                            }
                            catch (SqlError error)
                            {
                                Token(w, 0xAA, t => { t.Write(error.Number); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)error.Message.Length); t.Write(error.Message.ToCharArray()); BVarChar(t, "stand-in"); t.Write((byte)0); t.Write(1); });
                                Done(w, 0xFD, 0x02, 0);
                            }
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (EndOfStreamException) { }
                catch (IOException) { }
            }
        }

        void Execute(BinaryWriter w, Dictionary<string, Table> tables, string sql, Dictionary<string, string> parameters, ref Table identityInsert)
        {
            Match match;
            if (sql == null)
            {
                // 2812 is SQL Server's could-not-find-stored-procedure error; here it answers
                // every procedure other than sp_executesql, even ones SQL Server has.
                throw new SqlError(2812, "The stand-in runs only sp_executesql with nvarchar parameters.");
            }
            else if ((match = Regex.Match(sql, @"^\s*DROP\s+TABLE\s+" + Name + @"\s*$", RegexOptions.IgnoreCase)).Success)
            {
                if (!tables.Remove(match.Groups[1].Value))
                    throw new SqlError(3701, "Cannot drop the table '" + match.Groups[1].Value + "', because it does not exist or you do not have permission.");
                Done(w, 0xFD, 0, 0);
            }
            else if ((match = Regex.Match(sql, @"^\s*CREATE\s+TABLE\s+" + Name + @"\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
            {
                if (tables.ContainsKey(match.Groups[1].Value))
                    throw new SqlError(2714, "There is already an object named '" + match.Groups[1].Value + "' in the database.");
                Table table = new Table();
                foreach (string definition in Regex.Split(match.Groups[2].Value, @",(?![^(]*\))"))
                {
                    // Only int, nvarchar and datetime columns and identities stepping by 1 are
                    // understood; other types, constraints such as PRIMARY KEY, or other
                    // increments give error 102, where SQL Server accepts them.
                    Match column = Regex.Match(definition, @"^\s*\[?(\w+)\]?\s+\[?(int|nvarchar|datetime)\]?\s*(?:\(\s*(\d+)\s*\))?\s*(IDENTITY\s*\(\s*(\d+)\s*,\s*1\s*\))?\s*(NOT\s+NULL|NULL)?\s*$", RegexOptions.IgnoreCase);
                    if (!column.Success) throw new SqlError(102, "Incorrect syntax near '" + definition.Trim() + "'.");
                    table.Columns.Add(new Column { Name = column.Groups[1].Value, Type = column.Groups[2].Value.ToLowerInvariant(), Length = column.Groups[3].Success ? int.Parse(column.Groups[3].Value) : 1, Identity = column.Groups[4].Success, NotNull = column.Groups[4].Success || column.Groups[6].Value.ToUpperInvariant().StartsWith("NOT") });
                    if (column.Groups[4].Success) table.NextIdentity = int.Parse(column.Groups[5].Value);
                }
                tables[match.Groups[1].Value] = table;
                Done(w, 0xFD, 0, 0);
            }
            else if ((match = Regex.Match(sql, @"^\s*SET\s+IDENTITY_INSERT\s+" + Name + @"\s+(ON|OFF)\s*$", RegexOptions.IgnoreCase)).Success)
            {
                Table table = Find(tables, match.Groups[1].Value);
                if (match.Groups[2].Value.ToUpperInvariant() == "ON") identityInsert = table;
                else if (identityInsert == table) identityInsert = null;
                Done(w, 0xFD, 0, 0);
            }
            else if ((match = Regex.Match(sql, @"^\s*INSERT\s+INTO\s+" + Name + @"\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)\s*$", RegexOptions.IgnoreCase)).Success)
            {
                Table table = Find(tables, match.Groups[1].Value);
                string[] names = match.Groups[2].Value.Split(',').Select(n => n.Trim().Trim('[', ']')).ToArray();
                string[] values = match.Groups[3].Value.Split(',').Select(v => v.Trim()).ToArray();
                if (names.Length != values.Length) throw new SqlError(109, "There are more columns in the INSERT statement than values specified in the VALUES clause.");
                object[] row = new object[table.Columns.Count];
                bool[] given = new bool[row.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    int index = table.Columns.FindIndex(c => c.Name.Equals(names[i], StringComparison.OrdinalIgnoreCase));
                    if (index < 0) throw new SqlError(207, "Invalid column name '" + names[i] + "'.");
                    // Each VALUES entry must be a parameter name; a literal gives error 137, which
                    // SQL Server raises only for an undeclared variable.
                    if (!parameters.ContainsKey(values[i])) throw new SqlError(137, "Must declare the scalar variable \"" + values[i] + "\".");
                    if (table.Columns[index].Identity && identityInsert != table)
                        throw new SqlError(544, "Cannot insert explicit value for identity column in table '" + match.Groups[1].Value + "' when IDENTITY_INSERT is set to OFF.");
                    row[index] = Convert(table.Columns[index], parameters[values[i]]);
                    given[index] = true;
                }
                for (int i = 0; i < row.Length; i++)
                {
                    Column column = table.Columns[i];
                    if (column.Identity && !given[i]) row[i] = table.NextIdentity;
                    if (row[i] == null && column.NotNull)
                        throw new SqlError(515, "Cannot insert the value NULL into column '" + column.Name + "', table '" + match.Groups[1].Value + "'; column does not allow nulls. INSERT fails.");
                    if (column.Identity) table.NextIdentity = Math.Max(table.NextIdentity, (int)row[i] + 1);
                }
                table.Rows.Add(row);
                Done(w, 0xFD, 0x10, 1);
            }
            else if ((match = Regex.Match(sql, @"^\s*SELECT\s+\*\s+FROM\s+" + Name + @"\s*$", RegexOptions.IgnoreCase)).Success)
            {
                Table table = Find(tables, match.Groups[1].Value);
                w.Write((byte)0x81);
                w.Write((ushort)table.Columns.Count);
                foreach (Column column in table.Columns)
                {
                    w.Write(0);
                    w.Write((ushort)((column.NotNull ? 0 : 0x01) | (column.Identity ? 0x10 : 0x08)));
                    // A NOT NULL int or datetime goes as the fixed-length type, with no length byte.
                    if (column.Type == "int") w.Write(column.NotNull ? new byte[] { 0x38 } : new byte[] { 0x26, 4 });
                    else if (column.Type == "datetime") w.Write(column.NotNull ? new byte[] { 0x3D } : new byte[] { 0x6F, 8 });
                    else { w.Write((byte)0xE7); w.Write((ushort)(column.Length * 2)); w.Write(Collation); }
                    BVarChar(w, column.Name);
                }
                foreach (object[] row in table.Rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (row[i] != null && !table.Columns[i].NotNull && table.Columns[i].Type != "nvarchar") w.Write((byte)(row[i] is int ? 4 : 8));
                        if (row[i] is int) w.Write((int)row[i]);
                        else if (row[i] is DateTime)
                        {
                            DateTime time = (DateTime)row[i];
                            w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                            w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                        }
                        else if (row[i] is string) { w.Write((ushort)(((string)row[i]).Length * 2)); w.Write(((string)row[i]).ToCharArray()); }
                        else if (table.Columns[i].Type == "nvarchar") w.Write((ushort)0xFFFF);
                        else w.Write((byte)0);
                    }
                }
                Done(w, 0xFD, 0x10, table.Rows.Count);
            }
            else
            {
                // Every other statement, including other SELECTs, transactions and batches of
                // several statements, fails here with error 102, where SQL Server would run it.
                throw new SqlError(102, "The stand-in does not run this statement: " + sql);
            }
        }

        static Table Find(Dictionary<string, Table> tables, string name)
        {
            Table table;
            if (!tables.TryGetValue(name, out table)) throw new SqlError(208, "Invalid object name '" + name + "'.");
            return table;
        }

        static object Convert(Column column, string value)
        {
            if (value == null) return null;
            if (column.Type == "nvarchar")
            {
                if (value.Length > column.Length) throw new SqlError(8152, "String or binary data would be truncated.");
                return value;
            }
            int number;
            DateTime time;
            if (column.Type == "int" && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
            if (column.Type == "datetime" && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) return time;
            throw new SqlError(column.Type == "int" ? 245 : 241, column.Type == "int" ? "Conversion failed when converting the nvarchar value '" + value + "' to data type int."
                : "Conversion failed when converting date and/or time from character string.");
        }

        static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data, Encoding.Unicode));
            w.Write(type);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(text.ToCharArray());
        }

        static void Done(BinaryWriter w, byte type, ushort status, long count)
        {
            w.Write(type);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static void ReadFull(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
        }

        // Replies go out as tabular-result packets of at most 4096 bytes, the agreed packet size.
        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                byte[] packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + size == data.Length ? 1 : 0);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = 1;
                Array.Copy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
        }
    }
}
