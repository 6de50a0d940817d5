// MongoDB stand-in: wire-protocol listener on 127.0.0.1 (OP_MSG, plus the OP_QUERY handshake), documents kept in memory.
// Answers the handshake, ping, insert, find, count, update (replace/$set, upsert) and delete; filters are matched on stored documents.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

public static class MongoStub
{
    static readonly Dictionary<string, List<BsonDocument>> Data = new Dictionary<string, List<BsonDocument>>();
    static int lastId;

    public static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 27017);
        listener.Start();
        Console.WriteLine("MongoStub listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        int conn = Interlocked.Increment(ref lastId);
        try
        {
            using (client)
            {
                var s = client.GetStream();
                var r = new BinaryReader(s);
                while (true)
                {
                    int len = r.ReadInt32(), reqId = r.ReadInt32(); r.ReadInt32(); int op = r.ReadInt32();
                    var b = r.ReadBytes(len - 16);
                    if (b.Length < len - 16) return;
                    var ms = new MemoryStream();
                    var w = new BinaryWriter(ms);
                    w.Write(0); w.Write(Interlocked.Increment(ref lastId)); w.Write(reqId);
                    if (op == 2013)
                    {
                        // A checksum flagged by bit 0 is stepped over and never verified, while a
                        // MongoDB server checks that CRC-32C trailer and rejects a mismatch.
                        int flags = BitConverter.ToInt32(b, 0), pos = 4, end = b.Length - ((flags & 1) != 0 ? 4 : 0);
                        BsonDocument cmd = null;
                        while (pos < end)
                        {
                            if (b[pos++] == 0) { cmd = ReadDoc(b, ref pos); continue; }
                            int secEnd = pos + BitConverter.ToInt32(b, pos); pos += 4;
                            int nul = Array.IndexOf(b, (byte)0, pos);
                            string name = Encoding.UTF8.GetString(b, pos, nul - pos); pos = nul + 1;
                            var docs = new BsonArray();
                            while (pos < secEnd) docs.Add(ReadDoc(b, ref pos));
                            cmd[name] = docs;
                        }
                        var reply = Run(cmd, cmd.GetValue("$db", "admin").AsString, conn);
                        if ((flags & 2) != 0) continue;
                        w.Write(2013); w.Write(0); w.Write((byte)0); w.Write(reply.ToBson());
                    }
                    else if (op == 2004)
                    {
                        int pos = 4, nul = Array.IndexOf(b, (byte)0, pos);
                        string ns = Encoding.UTF8.GetString(b, pos, nul - pos); pos = nul + 9;
                        var q = ReadDoc(b, ref pos);
                        if (q.Contains("$query")) q = q["$query"].AsBsonDocument;
                        var reply = Run(q, ns.Substring(0, ns.IndexOf('.')), conn);
                        w.Write(1); w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(reply.ToBson());
                    }
                    else return;
                    w.Seek(0, SeekOrigin.Begin); w.Write((int)ms.Length);
                    s.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.WriteLine(e); }
    }

    static BsonDocument ReadDoc(byte[] b, ref int pos)
    {
        int l = BitConverter.ToInt32(b, pos);
        var d = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(b, pos, l));
        pos += l;
        return d;
    }

    static BsonDocument Run(BsonDocument cmd, string db, int conn)
    {
        string name = cmd.GetElement(0).Name;
        try
        {
            lock (Data)
            {
                var res = Exec(name, cmd, db, conn);
                res["ok"] = 1.0;
                return res;
            }
        }
        catch (Exception e)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", e.Message }, { "code", 2 }, { "codeName", "BadValue" } };
        }
    }

    static BsonDocument Exec(string name, BsonDocument cmd, string db, int conn)
    {
        List<BsonDocument> coll = null;
        if (cmd[0].IsString && !Data.TryGetValue(db + "." + cmd[0].AsString, out coll))
            coll = Data[db + "." + cmd[0].AsString] = new List<BsonDocument>();
        switch (name.ToLowerInvariant())
        {
            case "hello":
            case "ismaster":
                return new BsonDocument
                {
                    { "helloOk", true }, { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                    { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow }, { "connectionId", conn }, { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }
                };
            case "buildinfo":
                return new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } } };
            case "ping":
            case "endsessions":
                return new BsonDocument();
            case "insert":
            {
                int n = 0;
                var errors = new BsonArray();
                foreach (BsonDocument d in cmd["documents"].AsBsonArray)
                {
                    if (!d.Contains("_id")) d.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    if (coll.Any(x => x["_id"].Equals(d["_id"])))
                    {
                        errors.Add(new BsonDocument { { "index", n + errors.Count }, { "code", 11000 }, { "errmsg", "E11000 duplicate key error collection: " + db + "." + cmd[0] + " index: _id_ dup key: { _id: " + d["_id"] + " }" } });
                        if (cmd.GetValue("ordered", true).ToBoolean()) break;
                        continue;
                    }
                    coll.Add(d); n++;
                }
                var res = new BsonDocument("n", n);
                if (errors.Count > 0) res["writeErrors"] = errors;
                return res;
            }
            case "find":
            {
                // Only filter, skip and limit are read, so sort and projection are ignored and
                // documents come back whole in insertion order, unlike MongoDB.
                var found = coll.Where(d => Match(d, cmd.GetValue("filter", new BsonDocument()).AsBsonDocument)).Skip(cmd.GetValue("skip", 0).ToInt32());
                long limit = Math.Abs(cmd.GetValue("limit", 0).ToInt64());
                if (limit > 0) found = found.Take((int)limit);
                var batch = new BsonArray(found.Select(d => d.DeepClone()));
                // Every match goes into firstBatch with cursor id 0, while MongoDB caps the first
                // batch (101 documents by default) and returns a live cursor for the rest.
                return new BsonDocument("cursor", new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", db + "." + cmd[0] } });
            }
            case "count":
                return new BsonDocument("n", coll.Count(d => Match(d, cmd.GetValue("query", new BsonDocument()).AsBsonDocument)));
            case "update":
            {
                int n = 0, modified = 0, i = 0;
                var upserted = new BsonArray();
                foreach (BsonDocument u in cmd["updates"].AsBsonArray)
                {
                    var q = u["q"].AsBsonDocument;
                    var upd = u["u"].AsBsonDocument;
                    var hits = coll.Where(d => Match(d, q)).Take(u.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
                    foreach (var d in hits)
                    {
                        var nd = Apply(d, upd);
                        if (!nd.Equals(d)) { coll[coll.IndexOf(d)] = nd; modified++; }
                        n++;
                    }
                    if (hits.Count == 0 && u.GetValue("upsert", false).ToBoolean())
                    {
                        var seed = new BsonDocument();
                        foreach (var e in q.Where(e => !e.Name.StartsWith("$") && !IsOps(e.Value))) seed[e.Name] = e.Value;
                        var nd = Apply(seed, upd);
                        if (!nd.Contains("_id")) nd.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                        coll.Add(nd);
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", nd["_id"] } });
                        n++;
                    }
                    i++;
                }
                var res = new BsonDocument { { "n", n }, { "nModified", modified } };
                if (upserted.Count > 0) res["upserted"] = upserted;
                return res;
            }
            case "delete":
            {
                int n = 0;
                foreach (BsonDocument del in cmd["deletes"].AsBsonArray)
                {
                    var hits = coll.Where(d => Match(d, del["q"].AsBsonDocument)).ToList();
                    if (del.GetValue("limit", 0).ToInt32() == 1) hits = hits.Take(1).ToList();
                    foreach (var d in hits) coll.Remove(d);
                    n += hits.Count;
                }
                return new BsonDocument("n", n);
            }
            default:
                // Commands such as createIndexes, aggregate, getMore or authentication fail here
                // with code 2 BadValue, while MongoDB answers an unknown command with code 59
                // CommandNotFound.
                throw new NotSupportedException("no such command: '" + name + "'");
        }
    }

    static BsonDocument Apply(BsonDocument d, BsonDocument upd)
    {
        if (upd.ElementCount == 0 || !upd.GetElement(0).Name.StartsWith("$"))
        {
            var r = upd.DeepClone().AsBsonDocument;
            // The replacement's own _id is discarded in favour of the stored one, while MongoDB
            // fails a replacement whose _id differs.
            if (d.Contains("_id")) { r.Remove("_id"); r.InsertAt(0, new BsonElement("_id", d["_id"])); }
            return r;
        }
        var nd = d.DeepClone().AsBsonDocument;
        foreach (var op in upd)
        {
            // Operators other than $set, such as $inc, $unset or $push, throw and fail the command
            // with BadValue, though MongoDB supports them.
            if (op.Name != "$set") throw new NotSupportedException("unsupported update operator " + op.Name);
            foreach (var e in op.Value.AsBsonDocument)
            {
                var parts = e.Name.Split('.');
                var t = nd;
                foreach (var p in parts.Take(parts.Length - 1))
                {
                    if (!(t.GetValue(p, null) is BsonDocument c)) t[p] = c = new BsonDocument();
                    t = c;
                }
                t[parts.Last()] = e.Value;
            }
        }
        return nd;
    }

    static bool IsOps(BsonValue v) => v is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$");

    /// <summary>
    /// Only $and is handled as a top-level operator, so $or or $nor is looked up as a field, is not
    /// found and matches nothing, while MongoDB evaluates them.
    /// </summary>
    static bool Match(BsonDocument d, BsonDocument filter) => filter.All(e =>
        e.Name == "$and" ? e.Value.AsBsonArray.All(x => Match(d, x.AsBsonDocument)) :
        IsOps(e.Value) ? e.Value.AsBsonDocument.All(o => Test(Get(d, e.Name), o.Name, o.Value)) : Test(Get(d, e.Name), "$eq", e.Value));

    static BsonValue Get(BsonDocument d, string path)
    {
        BsonValue v = d;
        foreach (var p in path.Split('.'))
            if (!(v is BsonDocument x) || !x.TryGetValue(p, out v)) return null;
        return v;
    }

    /// <summary>
    /// Query operators such as $ne, $nin, $exists or $regex throw here and fail the command, though
    /// MongoDB supports them.
    /// </summary>
    static bool Test(BsonValue v, string op, BsonValue a)
    {
        switch (op)
        {
            case "$eq": return a.IsBsonNull && v == null || Any(v, x => Cmp(x, a) == 0);
            case "$in": return a.AsBsonArray.Any(x => Test(v, "$eq", x));
            case "$lt": return Any(v, x => Cmp(x, a) < 0);
            case "$lte": return Any(v, x => Cmp(x, a) <= 0);
            case "$gt": return Any(v, x => Cmp(x, a) > 0);
            case "$gte": return Any(v, x => Cmp(x, a) >= 0);
            default: throw new NotSupportedException("unsupported query operator " + op);
        }
    }

    static bool Any(BsonValue v, Func<BsonValue, bool> f) => v != null && (f(v) || v is BsonArray arr && arr.Any(f));

    static int? Cmp(BsonValue x, BsonValue a) => x.IsNumeric && a.IsNumeric || x.BsonType == a.BsonType ? x.CompareTo(a) : (int?)null;
}
