// Stand-in for Microsoft SQL Server, which no machine here has. A small TDS server on loopback that speaks
// just enough of the protocol for System.Data.SqlClient as this project uses it: pre-login (encryption not
// supported, so connection strings say Encrypt=False), login, SQL batches, sp_executesql with the parameter
// types the program sends, result sets, row counts and errors. The database named at login is the SQLite
// file NAME.db in the folder given at start; every statement runs there through Microsoft.Data.Sqlite.
// Usage: dotnet run --project stubs/SqlServer -- PORT FOLDER
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Program
    {
        private const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketLogin = 0x10, PacketPreLogin = 0x12;
        private const int PacketSize = 4096;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const ushort CommandSelect = 0xC1, CommandUpdate = 0xC5;
        // Latin1_General_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private static string _folder;

        public static void Main(string[] args)
        {
            int port = Convert.ToInt32(args[0]);
            _folder = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", databases in " + Path.GetFullPath(_folder));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TdsWriter reply = new TdsWriter();
                        if (type == PacketPreLogin)
                            WritePreLogin(reply);
                        else if (type == PacketLogin)
                            db = Login(message, reply);
                        else if (type == PacketSqlBatch)
                            Execute(db, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new List<SqliteParameter>(), reply, false);
                        else if (type == PacketRpc)
                            Rpc(db, message, reply);
                        else
                            continue;
                        WriteMessage(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (db != null)
                    db.Dispose();
            }
        }

        // a message of one or more packets; null at the end of the connection
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static void WriteMessage(Stream stream, byte[] message)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                stream.Write(new byte[] { PacketReply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(message, offset, length);
                offset += length;
            }
            while (offset < message.Length);
        }

        // options: version, encryption (not supported), instance, MARS
        private static void WritePreLogin(TdsWriter reply)
        {
            byte[] options = { 0x00, 6, 0x01, 1, 0x02, 1, 0x04, 1 };
            int offset = options.Length / 2 * 5 + 1;
            for (int i = 0; i < options.Length; i += 2)
            {
                reply.Write(options[i]);
                reply.WriteBigEndian((ushort)offset);
                reply.WriteBigEndian(options[i + 1]);
                offset += options[i + 1];
            }
            reply.Write((byte)0xFF);
            reply.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
        }

        // opens the database named in the login, answers the login acknowledgement
        private static SqliteConnection Login(byte[] message, TdsWriter reply)
        {
            // Only the database name is read from the login record, and any user name and password
            // are accepted, unlike SQL Server, which rejects a login it cannot authenticate.
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            if (database == "")
                database = "master";
            SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(_folder, Path.GetFileName(database) + ".db") + ";Mode=ReadWrite");
            try
            {
                db.Open();
            }
            catch (SqliteException ex)
            {
                WriteError(reply, 4060, "Cannot open database \"" + database + "\" requested by the login. " + ex.Message);
                WriteDone(reply, 0xFD, DoneError, 0, 0);
                return null;
            }

            TdsWriter token = new TdsWriter();
            token.Write((byte)1);
            token.WriteBVarChar(database);
            token.WriteBVarChar("master");
            reply.WriteToken(0xE3, token);

            token = new TdsWriter();
            token.Write((byte)7);
            token.Write((byte)Collation.Length);
            token.Write(Collation);
            token.Write((byte)0);
            reply.WriteToken(0xE3, token);

            token = new TdsWriter();
            token.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            token.WriteBVarChar("SQLite stand-in");
            token.Write(new byte[] { 16, 0, 0, 0 });
            reply.WriteToken(0xAD, token);

            WriteDone(reply, 0xFD, 0, 0, 0);
            return db;
        }

        // sp_executesql: the statement, its declarations, then the values
        private static void Rpc(SqliteConnection db, byte[] message, TdsWriter reply)
        {
            int pos = BitConverter.ToInt32(message, 0);
            ushort nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            string procedure = "sp_executesql";
            if (nameLength == 0xFFFF)
            {
                if (BitConverter.ToUInt16(message, pos) != 10)
                    procedure = "procedure " + BitConverter.ToUInt16(message, pos);
                pos += 2;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;

            List<SqliteParameter> parameters = new List<SqliteParameter>();
            try
            {
                if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("The stand-in runs only sp_executesql, not " + procedure + ".");
                while (pos < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    pos += 1 + message[pos] * 2 + 1;
                    parameters.Add(new SqliteParameter(name, ReadValue(message, ref pos)));
                }
            }
            catch (Exception ex)
            {
                WriteError(reply, 50000, ex.Message);
                WriteDone(reply, 0xFE, DoneError, 0, 0);
                return;
            }
            string statement = (string)parameters[0].Value;
            parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            Execute(db, statement, parameters, reply, true);
        }

        // a parameter's TYPE_INFO and value
        private static object ReadValue(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            if (type == 0xE7)
            {
                ushort maxLength = BitConverter.ToUInt16(m, pos);
                pos += 2 + Collation.Length;
                if (maxLength == 0xFFFF)
                    return ReadPlp(m, ref pos);
                ushort length = BitConverter.ToUInt16(m, pos);
                pos += 2;
                if (length == 0xFFFF)
                    return DBNull.Value;
                pos += length;
                return Encoding.Unicode.GetString(m, pos - length, length);
            }
            // A parameter of any other TDS type, such as decimal or varbinary, ends the call with
            // error 50000, unlike SQL Server, which accepts those types.
            if (type != 0x26 && type != 0x68 && type != 0x6F && type != 0x6D)
                throw new NotSupportedException("The stand-in does not take parameters of type 0x" + type.ToString("X2") + ".");
            int size = m[pos + 1];
            pos += 2 + size;
            if (size == 0)
                return DBNull.Value;
            int start = pos - size;
            if (type == 0x68)
                return m[start] != 0;
            if (type == 0x6D)
                return size == 4 ? BitConverter.ToSingle(m, start) : BitConverter.ToDouble(m, start);
            if (type == 0x6F)
                return size == 4 ? BaseDate.AddDays(BitConverter.ToUInt16(m, start)).AddMinutes(BitConverter.ToUInt16(m, start + 2))
                    : BaseDate.AddDays(BitConverter.ToInt32(m, start)).AddTicks(BitConverter.ToUInt32(m, start + 4) * TimeSpan.TicksPerSecond / 300);
            return size == 1 ? m[start] : size == 2 ? BitConverter.ToInt16(m, start) : size == 4 ? BitConverter.ToInt32(m, start) : BitConverter.ToInt64(m, start);
        }

        // a string sent in chunks
        private static object ReadPlp(byte[] m, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(m, pos);
            pos += 8;
            if (total == ulong.MaxValue)
                return DBNull.Value;
            MemoryStream text = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(m, pos)) != 0)
            {
                text.Write(m, pos + 4, chunk);
                pos += 4 + chunk;
            }
            pos += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        // runs the statement on SQLite and answers its rows or its count
        private static void Execute(SqliteConnection db, string sql, List<SqliteParameter> parameters, TdsWriter reply, bool inProcedure)
        {
            byte doneToken = inProcedure ? (byte)0xFF : (byte)0xFD;
            ushort more = inProcedure ? DoneMore : (ushort)0;
            try
            {
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    // The text runs as SQLite SQL, not T-SQL, so T-SQL-only syntax such as TOP
                    // fails here although SQL Server runs it. Text also compares case-sensitively
                    // by default, though the login announces a case-insensitive collation.
                    cmd.CommandText = sql;
                    cmd.Parameters.AddRange(parameters);
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.FieldCount == 0)
                        {
                            while (reader.NextResult()) { }
                            // A batch gets a single DONE carrying the total from RecordsAffected,
                            // unlike SQL Server, which reports each statement separately.
                            WriteDone(reply, doneToken, (ushort)(DoneCount | more), CommandUpdate, reader.RecordsAffected);
                        }
                        else
                        {
                            WriteDone(reply, doneToken, (ushort)(DoneCount | more), CommandSelect, WriteRows(reader, reply));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure comes back as error 50000, class 16, with the SQLite message,
                // unlike SQL Server, which gives each kind of error its own number.
                WriteError(reply, 50000, ex.Message);
                WriteDone(reply, doneToken, (ushort)(DoneError | more), 0, 0);
            }
            if (inProcedure)
            {
                reply.Write((byte)0x79);
                // The return status is 0 even after an error, unlike SQL Server's sp_executesql,
                // which returns nonzero when it fails.
                reply.Write(0);
                WriteDone(reply, 0xFE, 0, 0, 0);
            }
        }

        // column kinds: b bit, i int, l bigint, d datetime, f float, s nvarchar(max)
        private static char Kind(string declared, List<object[]> rows, int column)
        {
            // Types are guessed from the declared name or the values, so every text column goes
            // out as nvarchar(max) and an INTEGER column as bigint, whatever SQL Server would
            // report. A column with no declared type and only NULLs goes out as nvarchar.
            declared = (declared ?? "").ToUpperInvariant();
            if (declared.Contains("BIT"))
                return 'b';
            if (declared.Contains("BIG") || declared == "INTEGER")
                return 'l';
            if (declared.Contains("INT"))
                return 'i';
            if (declared.Contains("DATE") || declared.Contains("TIME"))
                return 'd';
            if (declared.Contains("FLOAT") || declared.Contains("REAL") || declared.Contains("DOUBLE"))
                return 'f';
            if (declared != "")
                return 's';
            foreach (object[] row in rows)
            {
                if (row[column] is long)
                    return 'l';
                if (row[column] is double)
                    return 'f';
                if (row[column] != DBNull.Value)
                    return 's';
            }
            return 's';
        }

        private static int WriteRows(SqliteDataReader reader, TdsWriter reply)
        {
            List<object[]> rows = new List<object[]>();
            string[] declared = new string[reader.FieldCount];
            for (int i = 0; i < declared.Length; i++)
            {
                try
                {
                    declared[i] = reader.GetDataTypeName(i);
                }
                catch (InvalidOperationException)
                {
                }
            }
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(values);
            }

            char[] kinds = new char[reader.FieldCount];
            reply.Write((byte)0x81);
            reply.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = Kind(declared[i], rows, i);
                reply.Write(0);
                reply.Write((ushort)0x0001);
                if (kinds[i] == 's')
                {
                    reply.Write((byte)0xE7);
                    reply.Write((ushort)0xFFFF);
                    reply.Write(Collation);
                }
                else
                {
                    reply.Write(kinds[i] == 'b' ? (byte)0x68 : kinds[i] == 'd' ? (byte)0x6F : kinds[i] == 'f' ? (byte)0x6D : (byte)0x26);
                    reply.Write(kinds[i] == 'b' ? (byte)1 : kinds[i] == 'i' ? (byte)4 : (byte)8);
                }
                reply.WriteBVarChar(reader.GetName(i));
            }

            foreach (object[] row in rows)
            {
                reply.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                    WriteValue(reply, kinds[i], row[i]);
            }
            return rows.Count;
        }

        private static void WriteValue(TdsWriter reply, char kind, object value)
        {
            if (kind == 's')
            {
                if (value == DBNull.Value)
                {
                    reply.Write(ulong.MaxValue);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                reply.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    reply.Write(text.Length);
                    reply.Write(text);
                }
                reply.Write(0);
                return;
            }
            if (value == DBNull.Value)
            {
                reply.Write((byte)0);
                return;
            }
            if (kind == 'b')
            {
                reply.Write((byte)1);
                reply.Write(Convert.ToBoolean(value));
            }
            else if (kind == 'i')
            {
                reply.Write((byte)4);
                reply.Write(Convert.ToInt32(value));
            }
            else if (kind == 'l')
            {
                reply.Write((byte)8);
                reply.Write(Convert.ToInt64(value));
            }
            else if (kind == 'f')
            {
                reply.Write((byte)8);
                reply.Write(Convert.ToDouble(value));
            }
            else
            {
                DateTime date = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                reply.Write((byte)8);
                reply.Write((int)(date.Date - BaseDate).TotalDays);
                reply.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
            }
        }

        private static void WriteDone(TdsWriter reply, byte token, ushort status, ushort command, long count)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write(command);
            reply.Write(count);
        }

        // SqlClient raises it as a SqlException
        private static void WriteError(TdsWriter reply, int number, string text)
        {
            TdsWriter token = new TdsWriter();
            token.Write(number);
            token.Write((byte)1);
            token.Write((byte)16);
            token.Write((ushort)text.Length);
            token.Write(Encoding.Unicode.GetBytes(text));
            token.WriteBVarChar("stand-in");
            token.WriteBVarChar("");
            token.Write(1);
            reply.WriteToken(0xAA, token);
        }
    }

    // little-endian TDS values
    public class TdsWriter : BinaryWriter
    {
        public TdsWriter() : base(new MemoryStream())
        {
        }

        public void WriteBigEndian(ushort value)
        {
            Write((byte)(value >> 8));
            Write((byte)value);
        }

        public void WriteBVarChar(string text)
        {
            Write((byte)text.Length);
            Write(Encoding.Unicode.GetBytes(text));
        }

        // a token with its length before its data
        public void WriteToken(byte token, TdsWriter data)
        {
            byte[] bytes = data.ToArray();
            Write(token);
            Write((ushort)bytes.Length);
            Write(bytes);
        }

        public byte[] ToArray()
        {
            Flush();
            return ((MemoryStream)BaseStream).ToArray();
        }
    }
}
