// Stand-in for Microsoft SQL Server, which can't be had here. A TDS listener on 127.0.0.1:<port>
// that serves the SQL logins of Mono's SqlClient: PRELOGIN (encryption not supported), LOGIN7
// (to a catalog that is a SQLite file <catalog>.db in its folder; any other catalog is refused),
// SQL batches and sp_executesql RPCs. Statements run on the catalog through Mono.Data.Sqlite, with
// what this program's T-SQL has and SQLite hasn't bridged: [catalog].[dbo]. and [dbo]. prefixes
// (datetimes are stored as 'yyyy-MM-dd HH:mm:ss' text, as datetime parameters arrive).
// Columns go back typed from their declared SQLite type; SQLite's errors as TDS ERROR tokens.
// Usage: mono SqlServerStub.exe <folder of catalogs> <port>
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

namespace SqlServerStub
{
    static class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("listening " + args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, folder).Run()) { IsBackground = true }.Start();
            }
        }
    }

    class Session
    {
        const byte TabularResult = 0x04, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly string folder;
        int packetSize = 4096;
        SqliteConnection db;

        public Session(TcpClient client, string folder)
        {
            this.client = client;
            this.folder = folder;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    // Only these five message types get an answer. Any other, such as a
                    // transaction manager request that SQL Server would handle, is read and
                    // dropped without a reply.
                    switch (type)
                    {
                        case PreLogin: SendPreLogin(); break;
                        case Login7: Login(message); break;
                        case SqlBatch: Execute(ReadUnicode(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), new List<SqliteParameter>(), false); break;
                        case Rpc: ExecuteRpc(message); break;
                        case Attention: Send(Done(0xFD, 0x20, 0, 0)); break;
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                if (db != null) db.Close();
                client.Close();
            }
        }

        byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) return null;
                type = header[0];
                int length = header[2] << 8 | header[3];
                byte[] payload = new byte[length - 8];
                if (!ReadFully(payload, payload.Length)) return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        void Send(byte[] message)
        {
            int chunk = packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(chunk, message.Length - offset);
                bool last = offset + length >= message.Length;
                byte[] header = { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
            stream.Flush();
        }

        void SendPreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then the terminator
            byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var w = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            w.WriteByte(0xFF);
            foreach (byte[] option in options) w.Write(option, 0, option.Length);
            Send(w.ToArray());
        }

        /// <summary>
        /// The login record's user name and password are never read, so any credentials are
        /// accepted, whereas SQL Server checks them. The only test is that the catalog is named and
        /// its .db file exists.
        /// </summary>
        void Login(byte[] login)
        {
            packetSize = Math.Max(512, BitConverter.ToInt32(login, 8));
            string catalog = ReadUnicode(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            string path = Path.Combine(folder, catalog + ".db");
            var w = new MemoryStream();
            if (catalog == "" || !File.Exists(path))
            {
                WriteError(w, 4060, "Cannot open database \"" + catalog + "\" requested by the login. The login failed.");
                w.Write(Done(0xFD, 0x02, 0, 0), 0, 13);
                Send(w.ToArray());
                return;
            }
            db = new SqliteConnection("Data Source=" + path + ";Version=3;FailIfMissing=True");
            db.Open();

            var ack = new MemoryStream();
            ack.WriteByte(0x01);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            WriteBVarChar(ack, "Microsoft SQL Server");
            ack.Write(new byte[] { 16, 0, 0x07, 0xD0 }, 0, 4);
            WriteToken(w, 0xAD, ack.ToArray());

            var database = new MemoryStream();
            database.WriteByte(1);
            WriteBVarChar(database, catalog);
            WriteBVarChar(database, "master");
            WriteToken(w, 0xE3, database.ToArray());

            var collation = new MemoryStream();
            collation.WriteByte(7);
            collation.WriteByte((byte)Collation.Length);
            collation.Write(Collation, 0, Collation.Length);
            collation.WriteByte(0);
            WriteToken(w, 0xE3, collation.ToArray());

            w.Write(Done(0xFD, 0, 0, 0), 0, 13);
            Send(w.ToArray());
        }

        static int AllHeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        void ExecuteRpc(byte[] message)
        {
            int pos = AllHeadersLength(message);
            ushort nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            pos += nameLength == 0xFFFF ? 2 : nameLength * 2; // sp_executesql, by id (10) or by name
            pos += 2; // option flags
            string statement = null;
            var parameters = new List<SqliteParameter>();
            int index = 0;
            while (pos < message.Length)
            {
                int nameChars = message[pos++];
                string name = ReadUnicode(message, pos, nameChars * 2);
                pos += nameChars * 2 + 1; // name, status flags
                object value = ReadParameterValue(message, ref pos);
                // The second value, the parameter declaration list, is skipped. Values bind to
                // SQLite under their names with the type they arrived in, with no conversion to
                // the declared types that sp_executesql applies.
                if (index == 0) statement = (string)value;
                else if (index > 1) parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                index++;
            }
            Execute(statement, parameters, true);
        }

        object ReadParameterValue(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            switch (type)
            {
                case NVarChar:
                {
                    ushort maxLength = BitConverter.ToUInt16(m, pos);
                    pos += 2 + 5;
                    var bytes = new MemoryStream();
                    if (maxLength == 0xFFFF)
                    {
                        // PLP: total length, then chunks up to a zero-length one
                        ulong total = BitConverter.ToUInt64(m, pos);
                        pos += 8;
                        if (total == ulong.MaxValue) return null;
                        uint chunk;
                        while ((chunk = BitConverter.ToUInt32(m, pos)) != 0)
                        {
                            bytes.Write(m, pos + 4, (int)chunk);
                            pos += 4 + (int)chunk;
                        }
                        pos += 4;
                    }
                    else
                    {
                        ushort length = BitConverter.ToUInt16(m, pos);
                        pos += 2;
                        if (length == 0xFFFF) return null;
                        bytes.Write(m, pos, length);
                        pos += length;
                    }
                    return Encoding.Unicode.GetString(bytes.ToArray());
                }
                case IntN: case BitN: case FltN: case DateTimeN:
                {
                    pos++; // max length
                    int length = m[pos++];
                    int start = pos;
                    pos += length;
                    if (length == 0) return null;
                    if (type == BitN) return m[start] != 0;
                    if (type == FltN) return BitConverter.ToDouble(m, start);
                    if (type == IntN) return length == 4 ? BitConverter.ToInt32(m, start) : (object)BitConverter.ToInt64(m, start);
                    DateTime date = SqlEpoch.AddDays(BitConverter.ToInt32(m, start)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, start + 4) * 10 / 3.0));
                    // Fractions of a second are dropped in this text, whereas SQL Server keeps
                    // datetime values to about a three-hundredth of a second.
                    return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                default:
                    // SQL Server accepts further parameter types, such as decimal or binary. Here
                    // they throw NotSupportedException, which Run does not catch, since it catches
                    // only IOException.
                    throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
            }
        }

        static string ToSqlite(string sql)
        {
            return Regex.Replace(sql, @"(\[\w+\]\.)?\[dbo\]\.", "", RegexOptions.IgnoreCase);
        }

        void Execute(string sql, List<SqliteParameter> parameters, bool isRpc)
        {
            var w = new MemoryStream();
            byte doneToken = isRpc ? (byte)0xFF : (byte)0xFD;
            try
            {
                var command = new SqliteCommand(ToSqlite(sql), db);
                foreach (var parameter in parameters) command.Parameters.Add(parameter);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        // A statement that returns no columns writes no DONE with a row count. So
                        // an INSERT, UPDATE or DELETE reports no number of rows affected, unlike
                        // on SQL Server.
                        if (reader.FieldCount == 0) continue;
                        long rows = WriteResultSet(w, reader);
                        w.Write(Done(doneToken, 0x10 | 0x01, 0xC1, rows), 0, 13);
                    } while (reader.NextResult());
                }
                if (isRpc)
                {
                    w.Write(new byte[] { 0x79, 0, 0, 0, 0 }, 0, 5);
                    w.Write(Done(0xFE, 0, 0xE0, 0), 0, 13);
                }
                else
                {
                    w.Write(Done(0xFD, 0, 0, 0), 0, 13);
                }
            }
            catch (SqliteException e)
            {
                w = new MemoryStream();
                // Every SQLite error goes back as error number 208 with class 16, whatever its
                // cause, whereas SQL Server gives each kind of error its own number.
                WriteError(w, 208, e.Message);
                w.Write(Done(isRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0), 0, 13);
            }
            Send(w.ToArray());
        }

        long WriteResultSet(MemoryStream w, SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            var types = new byte[count];
            var sizes = new byte[count];
            w.WriteByte(0x81);
            w.Write(BitConverter.GetBytes((ushort)count), 0, 2);
            for (int i = 0; i < count; i++)
            {
                Type fieldType = reader.GetFieldType(i);
                if (fieldType == typeof(long)) { types[i] = IntN; sizes[i] = 8; }
                else if (fieldType == typeof(int) || fieldType == typeof(short) || fieldType == typeof(byte)) { types[i] = IntN; sizes[i] = 4; }
                else if (fieldType == typeof(double) || fieldType == typeof(float) || fieldType == typeof(decimal)) { types[i] = FltN; sizes[i] = 8; }
                else if (fieldType == typeof(bool)) { types[i] = BitN; sizes[i] = 1; }
                else if (fieldType == typeof(DateTime)) { types[i] = DateTimeN; sizes[i] = 8; }
                else { types[i] = NVarChar; }
                w.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, types[i] }, 0, 7);
                if (types[i] == NVarChar)
                {
                    w.Write(BitConverter.GetBytes((ushort)8000), 0, 2);
                    w.Write(Collation, 0, Collation.Length);
                }
                else
                {
                    w.WriteByte(sizes[i]);
                }
                WriteBVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            while (reader.Read())
            {
                w.WriteByte(0xD1);
                for (int i = 0; i < count; i++) WriteValue(w, types[i], sizes[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                rows++;
            }
            return rows;
        }

        static void WriteValue(MemoryStream w, byte type, byte size, object value)
        {
            if (value == null)
            {
                if (type == NVarChar) w.Write(new byte[] { 0xFF, 0xFF }, 0, 2);
                else w.WriteByte(0);
                return;
            }
            byte[] data;
            switch (type)
            {
                case IntN: data = size == 8 ? BitConverter.GetBytes(Convert.ToInt64(value)) : BitConverter.GetBytes(Convert.ToInt32(value)); break;
                case FltN: data = BitConverter.GetBytes(Convert.ToDouble(value)); break;
                case BitN: data = new[] { Convert.ToBoolean(value) ? (byte)1 : (byte)0 }; break;
                case DateTimeN:
                    DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                    data = new byte[8];
                    BitConverter.GetBytes((date.Date - SqlEpoch).Days).CopyTo(data, 0);
                    BitConverter.GetBytes((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3)).CopyTo(data, 4);
                    break;
                default:
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    // Text longer than 4000 characters is cut to its first 4000, whereas SQL
                    // Server returns the whole value.
                    data = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
                    w.Write(BitConverter.GetBytes((ushort)data.Length), 0, 2);
                    w.Write(data, 0, data.Length);
                    return;
            }
            w.WriteByte((byte)data.Length);
            w.Write(data, 0, data.Length);
        }

        static byte[] Done(byte token, ushort status, ushort command, long rows)
        {
            var done = new byte[13];
            done[0] = token;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            BitConverter.GetBytes(command).CopyTo(done, 3);
            BitConverter.GetBytes(rows).CopyTo(done, 5);
            return done;
        }

        static void WriteError(MemoryStream w, int number, string message)
        {
            var error = new MemoryStream();
            error.Write(BitConverter.GetBytes(number), 0, 4);
            error.WriteByte(1); // state
            error.WriteByte(16); // class: an error the client raises
            error.Write(BitConverter.GetBytes((ushort)message.Length), 0, 2);
            byte[] text = Encoding.Unicode.GetBytes(message);
            error.Write(text, 0, text.Length);
            WriteBVarChar(error, "SqlServerStub");
            WriteBVarChar(error, "");
            error.Write(BitConverter.GetBytes(1), 0, 4);
            WriteToken(w, 0xAA, error.ToArray());
        }

        static void WriteToken(MemoryStream w, byte token, byte[] data)
        {
            w.WriteByte(token);
            w.Write(BitConverter.GetBytes((ushort)data.Length), 0, 2);
            w.Write(data, 0, data.Length);
        }

        static void WriteBVarChar(MemoryStream w, string value)
        {
            w.WriteByte((byte)value.Length);
            byte[] text = Encoding.Unicode.GetBytes(value);
            w.Write(text, 0, text.Length);
        }

        static string ReadUnicode(byte[] data, int offset, int length)
        {
            return Encoding.Unicode.GetString(data, offset, length);
        }
    }
}
