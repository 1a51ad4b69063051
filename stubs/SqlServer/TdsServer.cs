// Stand-in for Microsoft SQL Server, which can't run here: it speaks enough TDS for
// System.Data.SqlClient and runs each statement on PostgreSQL through Npgsql. Sign-in is not
// rebuilt: any login is accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        readonly string pgConnectionString;
        TcpListener listener;

        public TdsServer(string pgConnectionString)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // JIT off: compiling GetTReg's query took longer than running it.
            this.pgConnectionString = new NpgsqlConnectionStringBuilder(pgConnectionString) { SearchPath = "dbo, pg_catalog, public", Options = "-c jit=off" }.ConnectionString;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Loads schema.sql when the database has no dbo schema yet, then listens on 127.0.0.1.</summary>
        public void Start(int port)
        {
            using (var con = new NpgsqlConnection(pgConnectionString))
            {
                con.Open();
                if (new NpgsqlCommand("SELECT to_regnamespace('dbo') IS NULL", con).ExecuteScalar() is true)
                {
                    using var schema = new StreamReader(typeof(TdsServer).Assembly.GetManifestResourceStream("schema.sql"));
                    new NpgsqlCommand(schema.ReadToEnd(), con).ExecuteNonQuery();
                }
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(client, pgConnectionString).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    class Param
    {
        public string Name;
        public bool Default;
        public object Value;
        public NpgsqlDbType Type;
    }

    class Session
    {
        static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly NpgsqlConnection pg;
        readonly MemoryStream output = new MemoryStream();
        byte[] msg;
        int pos;

        public Session(TcpClient client, string pgConnectionString)
        {
            this.client = client;
            stream = client.GetStream();
            pg = new NpgsqlConnection(pgConnectionString);
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    int type = ReadMessage();
                    if (type < 0) break;
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: no encryption
                            Write(Convert.FromHexString("00001A000601002000010200210001030022000004002200 01FF0F0007D00000020000".Replace(" ", "")));
                            break;
                        case 0x10: // LOGIN7: collation ENVCHANGE, LOGINACK, DONE
                            if (pg.State != System.Data.ConnectionState.Open) pg.Open();
                            Write(Convert.FromHexString("E3080007050904D0003400AD1C0001740000040953007100"
                                + "6C00530065007200760065007200" + "0F0007D0"));
                            Done(0xFD, 0, 0xC1, 0);
                            break;
                        case 0x01: // SQL batch
                            SkipAllHeaders();
                            Execute(ToPostgres(Encoding.Unicode.GetString(msg, pos, msg.Length - pos), new List<Param>()), new List<Param>(), false);
                            break;
                        case 0x03:
                            Rpc();
                            break;
                        case 0x06: // attention
                            Done(0xFD, 0x20, 0, 0);
                            break;
                    }
                    Flush();
                }
            }
            catch (IOException)
            {
            }
            pg.Dispose();
            client.Dispose();
        }

        int ReadMessage()
        {
            var body = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header)) return -1;
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(part)) return -1;
                body.Write(part);
                if ((header[1] & 0x01) != 0) break;
            }
            msg = body.ToArray();
            pos = 0;
            return header[0];
        }

        bool ReadFully(byte[] buffer)
        {
            for (int n = 0; n < buffer.Length;)
            {
                int r = stream.Read(buffer, n, buffer.Length - n);
                if (r == 0) return false;
                n += r;
            }
            return true;
        }

        void SkipAllHeaders() => pos = BitConverter.ToInt32(msg, 0);

        string ReadUnicode(int chars)
        {
            string s = Encoding.Unicode.GetString(msg, pos, chars * 2);
            pos += chars * 2;
            return s;
        }

        int ReadInt(int size)
        {
            int v = size switch { 1 => msg[pos], 2 => BitConverter.ToInt16(msg, pos), _ => BitConverter.ToInt32(msg, pos) };
            pos += size;
            return v;
        }

        void Rpc()
        {
            SkipAllHeaders();
            int nameLength = ReadInt(2) & 0xFFFF;
            // A procedure sent by number gets a name only for number 10; SQL Server also runs its
            // other numbered system procedures, which here end as an empty function name.
            string name = nameLength == 0xFFFF ? (ReadInt(2) == 10 ? "sp_executesql" : "") : ReadUnicode(nameLength);
            pos += 2; // option flags
            var ps = new List<Param>();
            while (pos < msg.Length)
            {
                var p = new Param { Name = ReadUnicode(msg[pos++]).TrimStart('@') };
                p.Default = (msg[pos++] & 0x02) != 0;
                byte type = msg[pos++];
                // Only these two fixed-length types are parsed as such; a parameter of any other
                // type falls to the string branch and is read as if it were a string, whereas SQL
                // Server accepts each parameter type with its own layout.
                if (type == 0x26 || type == 0x68) // INTN, BITN
                {
                    int size = msg[pos++];
                    p.Type = type == 0x68 ? NpgsqlDbType.Boolean : size == 2 ? NpgsqlDbType.Smallint : NpgsqlDbType.Integer;
                    int length = msg[pos++];
                    if (length > 0)
                    {
                        int v = ReadInt(length);
                        p.Value = type == 0x68 ? v != 0 : size == 2 ? (short)v : v;
                    }
                }
                else // varchar, nvarchar (maxlen u16) or text, ntext (maxlen u32), each with a collation
                {
                    bool isLong = type == 0x23 || type == 0x63;
                    pos += (isLong ? 4 : 2) + 5;
                    int length = ReadInt(isLong ? 4 : 2);
                    p.Type = NpgsqlDbType.Text;
                    if (length != -1) // -1: NULL
                    {
                        p.Value = (type == 0xA7 || type == 0x23 ? Cp1252 : Encoding.Unicode).GetString(msg, pos, length);
                        pos += length;
                    }
                }
                ps.Add(p);
            }
            if (name == "sp_executesql")
            {
                var values = ps.Skip(2).ToList(); // after the statement and its declarations
                Execute(ToPostgres((string)ps[0].Value, values), values, true);
                return;
            }
            // A stored procedure is a function of schema dbo, called with named parameters.
            // Parameters sent with the default flag (a C# null) are left out, so the function's
            // DEFAULT applies.
            ps = ps.Where(p => !p.Default).ToList();
            string function = name.Split('.').Last().ToLowerInvariant();
            string sql = "SELECT * FROM dbo." + function + "(" +
                string.Join(", ", ps.Select((p, i) => "\"" + p.Name.ToLowerInvariant() + "\" => $" + (i + 1))) + ")";
            var retset = new NpgsqlCommand("SELECT proretset FROM pg_proc WHERE pronamespace = 'dbo'::regnamespace AND proname = $1", pg)
            {
                Parameters = { new NpgsqlParameter { Value = function } }
            }.ExecuteScalar();
            Execute(sql, ps, true, true, retset is false);
        }

        /// <summary>
        /// Runs one statement and writes its result sets, the RETURNSTATUS of an RPC and the final
        /// DONE; a failure becomes an ERROR token.
        /// </summary>
        void Execute(string sql, List<Param> ps, bool rpc, bool procedure = false, bool scalar = false)
        {
            try
            {
                var cmd = new NpgsqlCommand(sql, pg);
                foreach (var p in ps)
                {
                    cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = p.Type, Value = p.Value ?? DBNull.Value });
                }
                int status = 0, affected = -1;
                if (scalar)
                {
                    status = cmd.ExecuteScalar() is int v ? v : 0;
                }
                else
                {
                    using var reader = cmd.ExecuteReader();
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            int rows = WriteResult(reader, procedure ? null : sql);
                            Done(rpc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, rows);
                        }
                    }
                    while (reader.NextResult());
                    affected = reader.RecordsAffected;
                }
                if (rpc) Write(new byte[] { 0x79 }, BitConverter.GetBytes(status));
                Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(affected >= 0 ? 0x10 : 0), 0xC5, Math.Max(affected, 0));
            }
            catch (Exception e)
            {
                output.SetLength(0);
                string message = e is PostgresException pe ? pe.MessageText : e.Message;
                // Every failure is sent as error number 50000 with state 1, class 16 and no
                // server, procedure or line, whereas SQL Server reports each error with its own
                // number, state, class and origin.
                var token = new MemoryStream();
                token.Write(BitConverter.GetBytes(50000));
                token.Write(new byte[] { 1, 16 }); // state, class
                token.Write(BitConverter.GetBytes((ushort)message.Length));
                token.Write(Encoding.Unicode.GetBytes(message));
                token.Write(new byte[] { 0, 0, 0, 0, 0, 0 }); // server and procedure names, line
                Write(new byte[] { 0xAA }, BitConverter.GetBytes((ushort)token.Length), token.ToArray());
                Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            }
        }

        /// <summary>
        /// Rewrites the few T-SQL forms that the given SQL uses and PostgreSQL lacks, outside string
        /// literals, and turns @names into positional parameters, matched without regard to case.
        /// </summary>
        static string ToPostgres(string sql, List<Param> ps)
        {
            return Regex.Replace(sql, @"'(?:[^']|'')*'|\bCROSS\s+APPLY\b|\s(?:MERGE|HASH|LOOP)\s+JOIN\b|\b(\d+)(AND|OR)\b|@(\w+)", m =>
            {
                if (m.Value.StartsWith("'")) return m.Value;
                if (m.Groups[1].Success) return m.Groups[1].Value + " " + m.Groups[2].Value;
                if (m.Groups[3].Success)
                {
                    int i = ps.FindIndex(p => string.Equals(p.Name, m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
                    return i < 0 ? m.Value : "$" + (i + 1);
                }
                return m.Value.Trim().StartsWith("CROSS", StringComparison.OrdinalIgnoreCase) ? "CROSS JOIN LATERAL" : " JOIN";
            }, RegexOptions.IgnoreCase);
        }

        int WriteResult(NpgsqlDataReader reader, string sql)
        {
            var meta = new MemoryStream();
            meta.WriteByte(0x81);
            meta.Write(BitConverter.GetBytes((ushort)reader.FieldCount));
            var types = new List<Type>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                // PostgreSQL folds unquoted names to lower case: give the column the spelling that
                // the statement uses for it.
                Match spelled = sql == null ? Match.Empty : Regex.Match(sql, @"\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase);
                if (spelled.Success) name = spelled.Value;
                Type type = reader.GetFieldType(i);
                types.Add(type);
                meta.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                // Any column other than int, smallint or bool gets one fixed type header and its
                // values go out as UTF-16 text of their invariant-culture string, whereas SQL
                // Server describes and sends each column in its own type.
                meta.Write(type == typeof(int) ? new byte[] { 0x26, 4 } : type == typeof(short) ? new byte[] { 0x26, 2 }
                    : type == typeof(bool) ? new byte[] { 0x68, 1 }
                    : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                meta.WriteByte((byte)name.Length);
                meta.Write(Encoding.Unicode.GetBytes(name));
            }
            Write(meta.ToArray());
            int count = 0;
            for (; reader.Read(); count++)
            {
                Write(new byte[] { 0xD1 });
                for (int i = 0; i < types.Count; i++)
                {
                    object v = reader.GetValue(i);
                    if (v is DBNull)
                        Write(types[i] == typeof(int) || types[i] == typeof(short) || types[i] == typeof(bool)
                            ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                    else if (v is int n) Write(new byte[] { 4 }, BitConverter.GetBytes(n));
                    else if (v is short s) Write(new byte[] { 2 }, BitConverter.GetBytes(s));
                    else if (v is bool b) Write(new byte[] { 1, (byte)(b ? 1 : 0) });
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        Write(BitConverter.GetBytes((ushort)text.Length), text);
                    }
                }
            }
            return count;
        }

        void Done(byte token, ushort status, ushort curcmd, long rows) =>
            Write(new[] { token }, BitConverter.GetBytes(status), BitConverter.GetBytes(curcmd), BitConverter.GetBytes(rows));

        void Write(params byte[][] parts)
        {
            foreach (var part in parts) output.Write(part);
        }

        /// <summary>Sends the buffered tokens as one tabular-result message in packets of 4096 bytes.</summary>
        void Flush()
        {
            byte[] data = output.ToArray();
            output.SetLength(0);
            byte id = 1;
            for (int at = 0; at < data.Length; at += 4088)
            {
                int n = Math.Min(4088, data.Length - at);
                stream.Write(new byte[] { 0x04, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 53, id++, 0 });
                stream.Write(data, at, n);
            }
        }
    }
}
