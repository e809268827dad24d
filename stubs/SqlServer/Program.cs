// SQL Server's stand-in for the back end: it is not SQL Server. It listens on 127.0.0.1,
// speaks the part of TDS 7.4 that System.Data.SqlClient uses for the controllers (prelogin,
// login, SQL batch, sp_executesql with string parameters) and runs each statement on SQLite.
// Arguments: port (default 1433), SQLite file (default Alunos_Discalculia.db), then the SQL
// files to run when that file is new.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public static class Program
    {
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection db;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string file = args.Length > 1 ? args[1] : "Alunos_Discalculia.db";
            bool isNew = !File.Exists(file);
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            if (isNew)
            {
                foreach (string sqlFile in args.Skip(2))
                {
                    SqliteCommand cmd = db.CreateCommand();
                    cmd.CommandText = File.ReadAllText(sqlFile);
                    cmd.ExecuteNonQuery();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", database " + file);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                int packetSize = 4096;
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null)
                        {
                            return;
                        }
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION, ENCRYPTION = NOT_SUP, INSTOPT, MARS
                            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
                            w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            // Any login is accepted: the user, password and database in the login
                            // record are never read, unlike SQL Server, which authenticates and
                            // can refuse. Only the packet size the client asks for is taken.
                            packetSize = BitConverter.ToInt32(message, 8);
                            w.Write((byte)0xE3);
                            w.Write((ushort)8);
                            w.Write((byte)7);
                            w.Write((byte)5);
                            w.Write(collation);
                            w.Write((byte)0);
                            byte[] name = Encoding.Unicode.GetBytes("SqlServer");
                            w.Write((byte)0xAD);
                            w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
                            w.Write((byte)1);
                            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                            w.Write((byte)(name.Length / 2));
                            w.Write(name);
                            w.Write(new byte[] { 16, 0, 0, 0 });
                            WriteDone(w, 0, 0);
                        }
                        else if (type == 0x01)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            // The batch text goes to SQLite unchanged, so SQLite's SQL dialect
                            // applies instead of T-SQL.
                            Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>());
                        }
                        else if (type == 0x03)
                        {
                            ExecuteRpc(w, message);
                        }
                        else
                        {
                            WriteError(w, "TDS message type " + type + " is not supported");
                        }
                        WriteMessage(stream, reply.ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void WriteMessage(Stream stream, byte[] data, int packetSize)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private static void ExecuteRpc(BinaryWriter w, byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = BitConverter.ToInt32(message, 0);
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                WriteError(w, "Only sp_executesql is supported");
                return;
            }
            r.ReadUInt16();
            // @stmt and @params come first, by position; the statement's own parameters follow
            string sql = null;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            for (int i = 0; r.BaseStream.Position < message.Length; i++)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                byte type = r.ReadByte();
                if (type != 0xE7)
                {
                    WriteError(w, "Parameter type " + type + " is not supported");
                    return;
                }
                r.ReadUInt16();
                r.ReadBytes(5);
                ushort length = r.ReadUInt16();
                object value = length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                if (i == 0)
                {
                    sql = (string)value;
                }
                else if (i > 1)
                {
                    parameters[name] = value;
                }
            }
            Execute(w, sql, parameters);
        }

        private static void Execute(BinaryWriter w, string sql, Dictionary<string, object> parameters)
        {
            List<object[]> rows = new List<object[]>();
            string[] columns;
            int affected;
            // All clients share one connection under this lock, so statements run one at a time
            // and every session shares the same connection state, including any open transaction.
            // SQL Server keeps each session apart.
            lock (db)
            {
                SqliteCommand cmd = db.CreateCommand();
                cmd.CommandText = sql;
                foreach (KeyValuePair<string, object> p in parameters)
                {
                    cmd.Parameters.AddWithValue(p.Key, p.Value);
                }
                try
                {
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        columns = new string[reader.FieldCount];
                        for (int i = 0; i < columns.Length; i++)
                        {
                            columns[i] = reader.GetName(i);
                        }
                        while (reader.Read())
                        {
                            object[] row = new object[columns.Length];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        affected = reader.RecordsAffected;
                    }
                }
                catch (SqliteException e)
                {
                    // The error number is SQLite's own code and the severity is always 16, so code
                    // that checks for SQL Server error numbers will not match.
                    WriteError(w, e.Message, e.SqliteErrorCode);
                    return;
                }
            }
            if (columns.Length == 0)
            {
                WriteDone(w, 0x10, affected);
                return;
            }
            // Integer columns go as INTN, the rest as NVARCHAR
            bool[] isInt = new bool[columns.Length];
            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                // Column types come from the returned values, not the schema. With no rows, every
                // column goes as NVARCHAR. A whole-number column holding a value outside the Int32
                // range is sent as text, and so are reals. SQL Server reports each result column's
                // own type instead.
                isInt[i] = rows.Count > 0 && rows.All(row => row[i] is DBNull || (row[i] is long n && n >= int.MinValue && n <= int.MaxValue));
                w.Write(0u);
                w.Write((ushort)0x0001);
                if (isInt[i])
                {
                    w.Write(new byte[] { 0x26, 4 });
                }
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(collation);
                }
                w.Write((byte)columns[i].Length);
                w.Write(Encoding.Unicode.GetBytes(columns[i]));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++)
                {
                    if (isInt[i])
                    {
                        w.Write((byte)(row[i] is DBNull ? 0 : 4));
                        if (!(row[i] is DBNull))
                        {
                            w.Write((int)(long)row[i]);
                        }
                    }
                    else if (row[i] is DBNull)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            WriteDone(w, 0x10, rows.Count);
        }

        private static void WriteError(BinaryWriter w, string message, int number = 50000)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
            WriteDone(w, 0x02, 0);
        }

        private static void WriteDone(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }
    }
}
