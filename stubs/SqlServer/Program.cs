// SQL Server stand-in: a TDS 7.4 listener on 127.0.0.1 that runs every request on SQLite (Mono.Data.Sqlite).
// Usage: mono SqlServerStub.exe <port> <schema.sql> [dbfile]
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

namespace SqlServerStub
{
    public class Program
    {
        public static string DbPath;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            DbPath = args.Length > 2 ? Path.GetFullPath(args[2]) : Path.Combine(Path.GetTempPath(), "sqlserverstub-" + port + ".db");
            if (args.Length < 3) foreach (var s in new[] { "", "-wal", "-shm" }) File.Delete(DbPath + s);
            bool create = !File.Exists(DbPath) || new FileInfo(DbPath).Length == 0;
            TSql.Register();
            using (var db = Session.Open())
            {
                using (var cmd = new SqliteCommand("PRAGMA journal_mode=WAL", db)) cmd.ExecuteNonQuery();
                TSql.LoadSchema(File.ReadAllText(args[1]), db, create);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServerStub listening on 127.0.0.1:" + port + ", database " + DbPath);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    class Session
    {
        const int PacketSize = 4096;
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static long lastTran;
        readonly TcpClient client;
        readonly Stream net;
        SqliteConnection db;
        MemoryStream buf = new MemoryStream();
        BinaryWriter w;
        long tran;
        byte packetId;

        public Session(TcpClient c) { client = c; c.NoDelay = true; net = c.GetStream(); w = new BinaryWriter(buf); }

        public static SqliteConnection Open()
        {
            var c = new SqliteConnection("Data Source=" + Program.DbPath);
            c.Open();
            using (var cmd = new SqliteCommand("PRAGMA busy_timeout=30000; PRAGMA foreign_keys=ON", c)) cmd.ExecuteNonQuery();
            return c;
        }

        public void Run()
        {
            try
            {
                using (client) using (db = Open())
                    while (true)
                    {
                        var m = ReadMessage(out int type, out int status);
                        if (m == null) return;
                        try
                        {
                            // The reset-connection flag here only rolls back an open transaction;
                            // SQL Server also resets the session's SET options and other session
                            // state.
                            if ((status & 0x08) != 0 && tran != 0) { tran = 0; Exec("ROLLBACK"); }
                            switch (type)
                            {
                                case 0x12: Prelogin(); break;
                                case 0x10: Login(m); break;
                                case 0x01: Execute(Encoding.Unicode.GetString(m, BitConverter.ToInt32(m, 0), m.Length - BitConverter.ToInt32(m, 0)), new Dictionary<string, object>(), false); break;
                                case 0x03: Rpc(m); break;
                                case 0x0E: Transaction(m); break;
                                // An attention signal is answered at once with an acknowledging
                                // DONE and cancels nothing, since each request here has already
                                // run to its end before the next message is read.
                                case 0x06: Done(0xFD, 0x20, 0, 0); break;
                                default: throw new NotSupportedException("Unsupported TDS packet type " + type);
                            }
                        }
                        catch (Exception e) { Error(e.Message); Done(0xFD, 2, 0, 0); }
                        Send(0x04);
                    }
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }

        byte[] ReadMessage(out int type, out int status)
        {
            var ms = new MemoryStream(); var h = new byte[8]; type = status = -1; bool eom;
            do
            {
                if (!Fill(h)) return null;
                if (type < 0) { type = h[0]; status = h[1]; }
                var body = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(body)) return null;
                ms.Write(body, 0, body.Length); eom = (h[1] & 1) != 0;
            } while (!eom);
            return ms.ToArray();
        }

        bool Fill(byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r) if ((r = net.Read(b, n, b.Length - n)) <= 0) return false;
            return true;
        }

        void Send(byte type)
        {
            var data = buf.ToArray(); int off = 0;
            do
            {
                int len = Math.Min(PacketSize - 8, data.Length - off);
                var packet = new byte[len + 8]; Buffer.BlockCopy(data, off, packet, 8, len);
                new byte[] { type, (byte)(off + len == data.Length ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0x34, packetId++, 0 }.CopyTo(packet, 0);
                net.Write(packet, 0, packet.Length); off += len;
            } while (off < data.Length);
            buf.SetLength(0);
        }

        void Prelogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator; then the option data.
            byte[][] opts = { new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int off = opts.Length * 5 + 1;
            for (int i = 0; i < opts.Length; i++) { w.Write((byte)i); w.Write((byte)(off >> 8)); w.Write((byte)off); w.Write((byte)0); w.Write((byte)opts[i].Length); off += opts[i].Length; }
            w.Write((byte)0xFF);
            foreach (var o in opts) w.Write(o);
        }

        void Login(byte[] m)
        {
            // No user name or password is read or checked, so every login succeeds, unlike SQL
            // Server; any database name is accepted and all of them map to the one SQLite file.
            string dbName = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
            EnvChange(1, Bv(dbName == "" ? "master" : dbName), Bv("master"));
            EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            Token(0xAD, x => { x.Write((byte)1); x.Write(new byte[] { 0x74, 0, 0, 4 }); x.Write(Bv("SqlServerStub")); x.Write(new byte[] { 13, 0, 0x0F, 0xA1 }); });
            // The packet size is fixed at 4096, and the size the client asks for in its login is
            // ignored; SQL Server agrees on the client's size.
            EnvChange(4, Bv(PacketSize.ToString()), Bv(PacketSize.ToString()));
            Done(0xFD, 0, 0, 0);
        }

        void Transaction(byte[] m)
        {
            int req = BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0));
            var none = new byte[] { 0 }; var id = new byte[] { 8 }.Concat(BitConverter.GetBytes(tran)).ToArray();
            // BEGIN IMMEDIATE takes SQLite's write lock on the whole file, so one open transaction
            // holds back the writes of every other connection for up to the 30-second busy
            // timeout, unlike SQL Server's row and page locks; the isolation level in the request
            // is ignored, and save points fail as unsupported.
            if (req == 5) { Exec("BEGIN IMMEDIATE"); tran = Interlocked.Increment(ref lastTran); EnvChange(8, new byte[] { 8 }.Concat(BitConverter.GetBytes(tran)).ToArray(), none); }
            else if (req == 7) { Exec("COMMIT"); tran = 0; EnvChange(9, none, id); }
            else if (req == 8) { Exec("ROLLBACK"); tran = 0; EnvChange(10, none, id); }
            else throw new NotSupportedException("Unsupported transaction request " + req);
            Done(0xFD, 0, 0, 0);
        }

        void Rpc(byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0), nameLen = U16(m, ref p);
            string proc = nameLen == 0xFFFF ? (U16(m, ref p) == 10 ? "sp_executesql" : "") : Chars(m, ref p, nameLen);
            p += 2;
            var args = new List<KeyValuePair<string, object>>();
            while (p < m.Length && m[p] != 0xFF && m[p] != 0x80)
            {
                string name = Chars(m, ref p, m[p++]); p++;
                args.Add(new KeyValuePair<string, object>(name, Value(m, ref p)));
            }
            // Only sp_executesql and sp_reset_connection are known; sp_reset_connection answers
            // with a DONEPROC and resets nothing, and any other procedure fails with an error,
            // unlike SQL Server.
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                Execute((string)args[0].Value, args.Skip(2).ToDictionary(a => a.Key, a => a.Value), true);
            else if (proc.Equals("sp_reset_connection", StringComparison.OrdinalIgnoreCase)) Done(0xFE, 0, 0, 0);
            else { Error("Unsupported procedure " + proc); Done(0xFE, 2, 0, 0); }
        }

        void Execute(string sql, Dictionary<string, object> ps, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD; string text = sql;
            try
            {
                foreach (var st in TSql.Split(TSql.Tokens(sql)))
                {
                    string first = TSql.First(st);
                    // SET and USE statements are acknowledged and ignored, so session options and
                    // the current database never change.
                    if (first == "SET" || first == "USE") { Done(done, 1, 0, 0); continue; }
                    text = TSql.Translate(st);
                    var bits = Regex.Matches(text, @"as\s+bit\s*\)\s*(?:END\s+)?AS\s+""?(\w+)", RegexOptions.IgnoreCase).Cast<Match>().Select(x => x.Groups[1].Value).ToList();
                    using (var cmd = new SqliteCommand(text, db))
                    {
                        foreach (var p in ps) cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value));
                        using (var r = cmd.ExecuteReader())
                            if (r.FieldCount > 0) Done(done, 0x11, 0xC1, Result(r, bits));
                            else Done(done, 0x11, first == "INSERT" ? 0xC3 : first == "DELETE" ? 0xC4 : first == "UPDATE" ? 0xC5 : 0xC6, Math.Max(0, r.RecordsAffected));
                    }
                }
                // Every RPC reports a return status of 0.
                if (rpc) { w.Write((byte)0x79); w.Write(0); }
                Done(rpc ? (byte)0xFE : (byte)0xFD, 0, 0, 0);
            }
            catch (Exception e) { Console.Error.WriteLine("in: " + text); Error(Regex.Replace(e.Message, @"^SQLite error\s+", "")); Done(rpc ? (byte)0xFE : (byte)0xFD, 2, 0, 0); }
        }

        void Exec(string sql) { using (var cmd = new SqliteCommand(sql, db)) cmd.ExecuteNonQuery(); }

        // Expression columns have no declared type; EF's CAST(.. AS bit) AS [alias] ones are read as bit.
        int Result(SqliteDataReader r, List<string> bits)
        {
            var rows = new List<object[]>();
            while (r.Read()) { var v = new object[r.FieldCount]; r.GetValues(v); rows.Add(v); }
            var cols = Enumerable.Range(0, r.FieldCount).Select(i => new Column(r.GetDataTypeName(i) is var d && string.IsNullOrEmpty(d) && bits.Contains(r.GetName(i)) ? "bit" : d, rows.Select(v => v[i]))).ToArray();
            w.Write((byte)0x81); w.Write((ushort)cols.Length);
            for (int i = 0; i < cols.Length; i++) { w.Write(0); w.Write((ushort)1); cols[i].WriteType(w); w.Write(Bv(r.GetName(i))); }
            foreach (var v in rows) { w.Write((byte)0xD1); for (int i = 0; i < cols.Length; i++) cols[i].WriteValue(w, v[i]); }
            return rows.Count;
        }

        void Done(byte token, int status, int cmd, long count) { w.Write(token); w.Write((ushort)status); w.Write((ushort)cmd); w.Write(count); }

        void Error(string msg)
        {
            Console.Error.WriteLine("SQL error: " + msg);
            Token(0xAA, x => { x.Write(50000); x.Write((byte)1); x.Write((byte)16); x.Write((ushort)msg.Length); x.Write(Encoding.Unicode.GetBytes(msg)); x.Write(Bv("SqlServerStub")); x.Write((byte)0); x.Write(1); });
        }

        void EnvChange(byte type, byte[] now, byte[] old) => Token(0xE3, x => { x.Write(type); x.Write(now); x.Write(old); });

        void Token(byte token, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream(); body(new BinaryWriter(ms));
            w.Write(token); w.Write((ushort)ms.Length); w.Write(ms.ToArray());
        }

        static byte[] Bv(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();
        static int U16(byte[] m, ref int p) { p += 2; return BitConverter.ToUInt16(m, p - 2); }
        static string Chars(byte[] m, ref int p, int n) { p += n * 2; return Encoding.Unicode.GetString(m, p - n * 2, n * 2); }

        // One RPC parameter: TYPE_INFO then the value, as SQLite values (dates as text in TSql.DateFmt, Guids as text).
        static object Value(byte[] m, ref int p)
        {
            int t = m[p++], len, scale = 0;
            var fixedTypes = new Dictionary<int, int[]> { [0x30] = new[] { 0x26, 1 }, [0x34] = new[] { 0x26, 2 }, [0x38] = new[] { 0x26, 4 }, [0x7F] = new[] { 0x26, 8 }, [0x32] = new[] { 0x68, 1 },
                [0x3E] = new[] { 0x6D, 8 }, [0x3B] = new[] { 0x6D, 4 }, [0x3D] = new[] { 0x6F, 8 }, [0x3A] = new[] { 0x6F, 4 }, [0x3C] = new[] { 0x6E, 8 }, [0x7A] = new[] { 0x6E, 4 }, [0x1F] = new[] { 0x1F, 0 } };
            if (fixedTypes.TryGetValue(t, out var ft)) { t = ft[0]; len = ft[1]; }
            else if (t == 0x6A || t == 0x6C) { scale = m[p + 2]; p += 3; len = m[p++]; }
            else if (t == 0x29 || t == 0x2A || t == 0x2B) { scale = m[p++]; len = m[p++]; }
            else if (t == 0x28) len = m[p++];
            else if (t == 0x26 || t == 0x68 || t == 0x6D || t == 0x6E || t == 0x6F || t == 0x24) { p++; len = m[p++]; }
            else
            {
                bool chars = t == 0xE7 || t == 0xEF || t == 0xA7 || t == 0xAF || t == 0x63 || t == 0x23, wide = t == 0xE7 || t == 0xEF || t == 0x63;
                bool longType = t == 0x63 || t == 0x23 || t == 0x22;
                if (!chars && t != 0xA5 && t != 0xAD && t != 0x22) throw new NotSupportedException("Unsupported parameter type 0x" + t.ToString("X2"));
                int max = longType ? BitConverter.ToInt32(m, p) : BitConverter.ToUInt16(m, p); p += longType ? 4 : 2;
                if (chars) p += 5;
                byte[] data;
                if (max == 0xFFFF && !longType)
                {
                    ulong total = BitConverter.ToUInt64(m, p); p += 8;
                    if (total == ulong.MaxValue) return DBNull.Value;
                    var ms = new MemoryStream();
                    for (int c; (c = BitConverter.ToInt32(m, p)) != 0; p += 4 + c) ms.Write(m, p + 4, c);
                    p += 4; data = ms.ToArray();
                }
                else
                {
                    len = longType ? BitConverter.ToInt32(m, p) : BitConverter.ToUInt16(m, p); p += longType ? 4 : 2;
                    if (len == -1 || len == 0xFFFF && !longType) return DBNull.Value;
                    data = new byte[len]; Array.Copy(m, p, data, 0, len); p += len;
                }
                if (!chars) return data;
                return wide ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(28591).GetString(data);
            }
            if (len == 0) return DBNull.Value;
            int at = p; p += len;
            switch (t)
            {
                case 0x26: return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : BitConverter.ToInt64(m, at);
                case 0x68: return m[at] != 0 ? 1L : 0L;
                case 0x6D: return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                case 0x6E: return (len == 4 ? BitConverter.ToInt32(m, at) : (long)BitConverter.ToInt32(m, at) << 32 | BitConverter.ToUInt32(m, at + 4)) / 10000.0;
                case 0x6F:
                    var dt = len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, at)).AddMinutes(BitConverter.ToUInt16(m, at + 2))
                                      : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0));
                    return dt.ToString(TSql.DateFmt);
                case 0x24: var g = new byte[16]; Array.Copy(m, at, g, 0, 16); return new Guid(g).ToString().ToUpperInvariant();
                case 0x6A: case 0x6C:
                    // Decimal and numeric parameters are stored as double, so they do not keep the
                    // exact precision SQL Server gives them.
                    return (double)new decimal(BitConverter.ToInt32(m, at + 1), BitConverter.ToInt32(m, at + 5), BitConverter.ToInt32(m, at + 9), m[at] == 0, (byte)scale);
                case 0x28: return Day(m, at).ToString(TSql.DateFmt);
                default:
                    int tl = len - (t == 0x29 ? 0 : t == 0x2A ? 3 : 5); long units = 0;
                    for (int i = tl - 1; i >= 0; i--) units = units << 8 | m[at + i];
                    var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                    if (t == 0x29) return time.ToString();
                    var d = Day(m, at + tl) + time;
                    if (t == 0x2B) d = d.AddMinutes(BitConverter.ToInt16(m, at + tl + 3));
                    return d.ToString(TSql.DateFmt);
            }
        }

        static DateTime Day(byte[] m, int at) => new DateTime(1, 1, 1).AddDays(m[at] | m[at + 1] << 8 | m[at + 2] << 16);
    }

    // A result column: its TDS type from the type the schema declared (SQLite's decltype), else from the values SQLite returned.
    class Column
    {
        static readonly Regex DateText = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");
        byte type, size, prec, scale;

        public Column(string decl, IEnumerable<object> values)
        {
            var m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+))?)?", RegexOptions.IgnoreCase);
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "int": case "integer": Set(0x26, 4); break;
                case "bigint": Set(0x26, 8); break;
                case "smallint": Set(0x26, 2); break;
                case "tinyint": Set(0x26, 1); break;
                case "bit": Set(0x68, 1); break;
                case "float": Set(0x6D, 8); break;
                case "real": Set(0x6D, 4); break;
                case "decimal": case "numeric":
                    Set(0x6A, 17); prec = byte.Parse(m.Groups[2].Success ? m.Groups[2].Value : "18"); scale = byte.Parse(m.Groups[3].Success ? m.Groups[3].Value : "0"); break;
                // money and smallmoney columns are sent as decimal(19,4), not as the TDS money
                // types SQL Server uses.
                case "money": case "smallmoney": Set(0x6A, 17); prec = 19; scale = 4; break;
                // smalldatetime columns are sent as full datetime values.
                case "datetime": case "smalldatetime": Set(0x6F, 8); break;
                // datetime2 is always sent with scale 7, whatever scale the column declared.
                case "datetime2": Set(0x2A, 7); break;
                case "date": Set(0x28, 0); break;
                case "uniqueidentifier": Set(0x24, 16); break;
                case "varbinary": case "binary": case "image": case "timestamp": case "rowversion": Set(0xA5, 0); break;
                case "": Infer(values.Where(v => !(v is DBNull)).ToList()); break;
                default: Set(0xE7, 0); break;
            }
        }

        void Set(byte t, byte s) { type = t; size = s; }

        void Infer(List<object> v)
        {
            if (v.All(x => x is long || x is int || x is bool)) Set(0x26, (byte)(v.All(x => !(x is long l) || l >= int.MinValue && l <= int.MaxValue) ? 4 : 8));
            else if (v.All(x => x is long || x is int || x is double)) Set(0x6D, 8);
            else if (v.All(x => x is byte[])) Set(0xA5, 0);
            else if (v.All(x => x is DateTime || x is string s && DateText.IsMatch(s))) Set(0x6F, 8);
            else Set(0xE7, 0);
        }

        public void WriteType(BinaryWriter w)
        {
            w.Write(type);
            if (type == 0xE7 || type == 0xA5) { w.Write((ushort)0xFFFF); if (type == 0xE7) w.Write(Session.Collation); }
            else if (type == 0x2A) w.Write(size);
            else if (type != 0x28) { w.Write(size); if (type == 0x6A) { w.Write(prec); w.Write(scale); } }
        }

        public void WriteValue(BinaryWriter w, object v)
        {
            bool plp = type == 0xE7 || type == 0xA5;
            if (v == null || v is DBNull) { if (plp) w.Write(ulong.MaxValue); else w.Write((byte)0); return; }
            switch (type)
            {
                case 0x26:
                    long l = Convert.ToInt64(v); w.Write(size);
                    if (size == 1) w.Write((byte)l); else if (size == 2) w.Write((short)l); else if (size == 4) w.Write((int)l); else w.Write(l);
                    break;
                case 0x68: w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
                case 0x6D: w.Write(size); if (size == 4) w.Write(Convert.ToSingle(v)); else w.Write(Convert.ToDouble(v)); break;
                case 0x6A:
                    decimal d = decimal.Round(Convert.ToDecimal(v), scale);
                    int[] bits = decimal.GetBits(decimal.Truncate(d * (decimal)Math.Pow(10, scale)));
                    w.Write((byte)17); w.Write((byte)(d < 0 ? 0 : 1)); w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
                    break;
                case 0x6F:
                    var dt = TSql.ToDate(v); var ms = (long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3);
                    w.Write((byte)8); w.Write((dt.Date - new DateTime(1900, 1, 1)).Days); w.Write((uint)ms);
                    break;
                case 0x2A: case 0x28:
                    var t = TSql.ToDate(v);
                    if (type == 0x2A) { w.Write((byte)8); var ticks = BitConverter.GetBytes(t.TimeOfDay.Ticks); w.Write(ticks, 0, 5); } else w.Write((byte)3);
                    w.Write(BitConverter.GetBytes((t.Date - DateTime.MinValue).Days), 0, 3);
                    break;
                case 0x24: w.Write((byte)16); w.Write((v is Guid g ? g : new Guid(Convert.ToString(v))).ToByteArray()); break;
                default:
                    var b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ulong)b.Length); if (b.Length > 0) { w.Write(b.Length); w.Write(b); } w.Write(0);
                    break;
            }
        }
    }
}
