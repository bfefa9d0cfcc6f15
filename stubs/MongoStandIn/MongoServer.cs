// Stands in for a MongoDB server (the archive and alarm history databases) on loopback.
// It speaks the wire protocol (OP_QUERY handshake, OP_MSG) to MongoDB.Driver and does for real what the
// project's code sends: hello, insert, find/getMore, update (upsert; $set, $setOnInsert, $inc, $push/$each,
// $currentDate, dotted paths), aggregate ($match, $project, $unwind, $sort, $skip, $limit, $group/$count
// for a count), listCollections, listIndexes (the indexes createIndexes made), create, createIndexes, drop.
// As a server does, only insert, an upsert, create and createIndexes make a collection. Data stays in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace Ixvino.IMR.Stubs
{
    public class MongoServer
    {
        readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();
        readonly Dictionary<string, List<BsonDocument>> indexes = new Dictionary<string, List<BsonDocument>>();
        readonly TcpListener listener;
        int connectionid;

        public MongoServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new MongoServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
            server.Start();
            Console.WriteLine("MongoDB stand-in on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        int length = reader.ReadInt32(), requestid = reader.ReadInt32(), responseto = reader.ReadInt32(), opcode = reader.ReadInt32();
                        var body = reader.ReadBytes(length - 16);
                        byte[] reply;
                        lock (collections)
                            reply = opcode == 2013 ? OpMsg(body, requestid) : OpQuery(body, requestid);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        byte[] OpQuery(byte[] body, int requestid)
        {
            int pos = 4;
            while (body[pos] != 0) pos++;
            pos += 9;
            var query = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, pos, body.Length - pos));
            if (query.Contains("$query"))
                query = query["$query"].AsBsonDocument;
            var doc = Run(query, "admin", new Dictionary<string, BsonArray>()).ToBson();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(16 + 20 + doc.Length); w.Write(requestid + 1000000); w.Write(requestid); w.Write(1);
            w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(doc);
            return ms.ToArray();
        }

        byte[] OpMsg(byte[] body, int requestid)
        {
            uint flags = BitConverter.ToUInt32(body, 0);
            int end = body.Length - ((flags & 1) != 0 ? 4 : 0), pos = 4;
            BsonDocument command = null;
            var sequences = new Dictionary<string, BsonArray>();
            while (pos < end)
            {
                byte kind = body[pos++];
                int size = BitConverter.ToInt32(body, pos);
                if (kind == 0)
                    command = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, pos, size));
                else
                {
                    int p = pos + 4, start = p;
                    while (body[p] != 0) p++;
                    var id = System.Text.Encoding.UTF8.GetString(body, start, p - start);
                    var docs = new BsonArray();
                    for (p++; p < pos + size; p += BitConverter.ToInt32(body, p))
                        docs.Add(BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, p, BitConverter.ToInt32(body, p))));
                    sequences[id] = docs;
                }
                pos += size;
            }
            BsonDocument result;
            try
            {
                result = Run(command, command.GetValue("$db", "admin").AsString, sequences);
            }
            catch (Exception ex)
            {
                result = new BsonDocument { { "ok", 0 }, { "errmsg", ex.Message }, { "code", 2 } };
            }
            var doc = result.ToBson();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(16 + 5 + doc.Length); w.Write(requestid + 1000000); w.Write(requestid); w.Write(2013);
            w.Write(0); w.Write((byte)0); w.Write(doc);
            return ms.ToArray();
        }

        List<BsonDocument> Collection(string db, string name)
        {
            if (!collections.TryGetValue(db + "." + name, out var list))
            {
                collections[db + "." + name] = list = new List<BsonDocument>();
                indexes[db + "." + name] = new List<BsonDocument> { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } };
            }
            return list;
        }

        // a collection to read: one that does not exist reads as empty and is not made
        List<BsonDocument> Existing(string db, string name) =>
            collections.TryGetValue(db + "." + name, out var list) ? list : new List<BsonDocument>();

        /// <summary>
        /// Results go back whole in firstBatch with cursor id 0. A MongoDB server, by default,
        /// returns at most 101 documents in a first find batch and keeps a cursor open for the
        /// rest.
        /// </summary>
        static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> docs) =>
            new BsonDocument { { "cursor", new BsonDocument { { "firstBatch", new BsonArray(docs) }, { "id", 0L }, { "ns", ns } } }, { "ok", 1 } };

        BsonDocument Run(BsonDocument command, string db, Dictionary<string, BsonArray> sequences)
        {
            var name = command.GetElement(0).Name;
            var arg = command[0];
            BsonArray Items(string field) => sequences.TryGetValue(field, out var s) ? s : command.GetValue(field, new BsonArray()).AsBsonArray;
            switch (name.ToLowerInvariant())
            {
                case "hello":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true }, { "maxBsonObjectSize", 16 * 1024 * 1024 },
                        { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "connectionId", Interlocked.Increment(ref connectionid) }, { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "ok", 1 }
                    };
                case "ping":
                case "endsessions":
                    return new BsonDocument("ok", 1);
                case "create":
                    Collection(db, arg.AsString);
                    return new BsonDocument("ok", 1);
                case "createindexes":
                    Collection(db, arg.AsString);
                    foreach (BsonDocument index in Items("indexes"))
                        if (!indexes[db + "." + arg].Any(i => i["name"] == index["name"]))
                            indexes[db + "." + arg].Add(new BsonDocument("v", 2).AddRange(index));
                    return new BsonDocument("ok", 1);
                case "drop":
                    collections.Remove(db + "." + arg);
                    indexes.Remove(db + "." + arg);
                    return new BsonDocument("ok", 1);
                case "listcollections":
                    // Any filter in the command is ignored and every collection of the database is
                    // listed, whereas a server applies the filter.
                    return Cursor(db + ".$cmd.listCollections", collections.Keys.Where(k => k.StartsWith(db + "."))
                        .Select(k => new BsonDocument { { "name", k.Substring(db.Length + 1) }, { "type", "collection" } }));
                case "listindexes":
                    if (!indexes.TryGetValue(db + "." + arg, out var list))
                        return new BsonDocument { { "ok", 0 }, { "errmsg", "ns does not exist: " + db + "." + arg }, { "code", 26 }, { "codeName", "NamespaceNotFound" } };
                    return Cursor(db + "." + arg, list);
                case "insert":
                    {
                        var docs = Items("documents");
                        // Documents are stored as sent. No _id is added to one that lacks it, and
                        // duplicate _id values are accepted. A server adds an _id and rejects a
                        // duplicate with a duplicate key error.
                        Collection(db, arg.AsString).AddRange(docs.Select(d => d.AsBsonDocument));
                        return new BsonDocument { { "n", docs.Count }, { "ok", 1 } };
                    }
                case "find":
                    {
                        // Only filter, sort, skip and limit are read. A projection is ignored and
                        // whole documents come back, unlike a server, which applies it.
                        IEnumerable<BsonDocument> docs = Existing(db, arg.AsString).Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
                        if (command.Contains("sort"))
                            docs = Sort(docs, command["sort"].AsBsonDocument);
                        docs = docs.Skip(command.GetValue("skip", 0).ToInt32());
                        int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                        if (limit > 0)
                            docs = docs.Take(limit);
                        return Cursor(db + "." + arg, docs.Select(d => d.DeepClone().AsBsonDocument).ToList());
                    }
                case "getmore":
                    // Any cursor id gets an empty final batch, whereas a server answers an unknown
                    // cursor id with a CursorNotFound error.
                    return new BsonDocument { { "cursor", new BsonDocument { { "nextBatch", new BsonArray() }, { "id", 0L }, { "ns", db + "." + command["collection"] } } }, { "ok", 1 } };
                case "update":
                    return Update(db, arg.AsString, Items("updates"));
                case "aggregate":
                    {
                        IEnumerable<BsonDocument> docs = Existing(db, arg.AsString).Select(d => d.DeepClone().AsBsonDocument);
                        foreach (BsonDocument stage in command["pipeline"].AsBsonArray)
                            docs = Stage(docs, stage).ToList();
                        return Cursor(db + "." + arg, docs);
                    }
                default:
                    return new BsonDocument { { "ok", 0 }, { "errmsg", "no such command: " + name }, { "code", 59 } };
            }
        }

        BsonDocument Update(string db, string name, BsonArray updates)
        {
            var collection = Existing(db, name);
            int n = 0, modified = 0;
            var upserted = new BsonArray();
            for (int i = 0; i < updates.Count; i++)
            {
                var u = updates[i].AsBsonDocument;
                var filter = u["q"].AsBsonDocument;
                var matched = collection.Where(d => Matches(d, filter)).ToList();
                if (!u.GetValue("multi", false).ToBoolean())
                    matched = matched.Take(1).ToList();
                // Applying a replacement document or a pipeline given as u throws, which gives an
                // ok 0 reply, whereas a server accepts both forms.
                foreach (var d in matched)
                    Apply(d, u["u"].AsBsonDocument, false);
                n += matched.Count;
                // Each matched document counts as modified even when the update leaves it
                // unchanged. A server counts only documents it actually changed.
                modified += matched.Count;
                if (matched.Count == 0 && u.GetValue("upsert", false).ToBoolean())
                {
                    var d = new BsonDocument();
                    foreach (var e in filter)
                        if (!e.Name.StartsWith("$") && !(e.Value is BsonDocument q && q.ElementCount > 0 && q.GetElement(0).Name.StartsWith("$")))
                            d[e.Name] = e.Value;
                    Apply(d, u["u"].AsBsonDocument, true);
                    if (!d.Contains("_id"))
                        d.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    collection = Collection(db, name);
                    collection.Add(d);
                    upserted.Add(new BsonDocument { { "index", i }, { "_id", d["_id"] } });
                    n++;
                }
            }
            var result = new BsonDocument { { "n", n }, { "nModified", modified }, { "ok", 1 } };
            if (upserted.Count > 0)
                result["upserted"] = upserted;
            return result;
        }

        static void Apply(BsonDocument doc, BsonDocument update, bool insert)
        {
            foreach (var op in update)
                foreach (var e in op.Value.AsBsonDocument)
                {
                    switch (op.Name)
                    {
                        case "$setOnInsert":
                            if (insert) SetPath(doc, e.Name, e.Value);
                            break;
                        case "$set":
                            SetPath(doc, e.Name, e.Value);
                            break;
                        case "$inc":
                            {
                                var old = GetPath(doc, e.Name);
                                SetPath(doc, e.Name, old == null ? e.Value : Add(old, e.Value));
                                break;
                            }
                        case "$currentDate":
                            SetPath(doc, e.Name, new BsonDateTime(DateTime.UtcNow));
                            break;
                        case "$push":
                            {
                                // A field holding a non-array value is replaced by a new array,
                                // whereas a server rejects $push on a field that is not an array.
                                var array = GetPath(doc, e.Name) as BsonArray;
                                if (array == null)
                                    SetPath(doc, e.Name, array = new BsonArray());
                                if (e.Value is BsonDocument each && each.Contains("$each"))
                                    array.AddRange(each["$each"].AsBsonArray);
                                else
                                    array.Add(e.Value);
                                break;
                            }
                        default:
                            throw new NotSupportedException("update operator " + op.Name);
                    }
                }
        }

        static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.IsInt32 && b.IsInt32) return a.AsInt32 + b.AsInt32;
            if ((a.IsInt32 || a.IsInt64) && (b.IsInt32 || b.IsInt64)) return a.ToInt64() + b.ToInt64();
            return a.ToDouble() + b.ToDouble();
        }

        static BsonValue GetPath(BsonValue value, string path)
        {
            foreach (var part in path.Split('.'))
            {
                if (value is BsonDocument d)
                    value = d.Contains(part) ? d[part] : null;
                else if (value is BsonArray a && int.TryParse(part, out int i))
                    value = i < a.Count ? a[i] : null;
                else
                    return null;
            }
            return value;
        }

        static void SetPath(BsonDocument doc, string path, BsonValue value)
        {
            var parts = path.Split('.');
            BsonValue current = doc;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                if (current is BsonArray a)
                {
                    int index = int.Parse(parts[i]);
                    while (a.Count <= index) a.Add(BsonNull.Value);
                    if (last) a[index] = value;
                    else if (!(a[index] is BsonDocument || a[index] is BsonArray)) a[index] = new BsonDocument();
                    current = a[index];
                }
                else
                {
                    var d = current.AsBsonDocument;
                    if (last) d[parts[i]] = value;
                    else if (!d.Contains(parts[i]) || !(d[parts[i]] is BsonDocument || d[parts[i]] is BsonArray)) d[parts[i]] = new BsonDocument();
                    current = d[parts[i]];
                }
            }
        }

        static int Compare(BsonValue a, BsonValue b) => a.CompareTo(b);

        static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            foreach (var e in filter)
            {
                switch (e.Name)
                {
                    case "$and":
                        if (!e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument))) return false;
                        break;
                    case "$or":
                        if (!e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument))) return false;
                        break;
                    case "$nor":
                        if (e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument))) return false;
                        break;
                    default:
                        if (!FieldMatches(GetPath(doc, e.Name), e.Value)) return false;
                        break;
                }
            }
            return true;
        }

        static bool FieldMatches(BsonValue value, BsonValue condition)
        {
            if (condition is BsonDocument c && c.ElementCount > 0 && c.GetElement(0).Name.StartsWith("$"))
                return c.All(op => Operator(value, op.Name, op.Value));
            return Operator(value, "$eq", condition);
        }

        static bool Operator(BsonValue value, string op, BsonValue operand)
        {
            if (value is BsonArray array && op != "$exists" && array.Any(v => Operator(v, op, operand)))
                return true;
            switch (op)
            {
                case "$eq": return value == null ? operand.IsBsonNull : Compare(value, operand) == 0;
                case "$ne": return !Operator(value, "$eq", operand);
                case "$gt": return value != null && SameKind(value, operand) && Compare(value, operand) > 0;
                case "$gte": return value != null && SameKind(value, operand) && Compare(value, operand) >= 0;
                case "$lt": return value != null && SameKind(value, operand) && Compare(value, operand) < 0;
                case "$lte": return value != null && SameKind(value, operand) && Compare(value, operand) <= 0;
                case "$in": return operand.AsBsonArray.Any(o => Operator(value, "$eq", o));
                case "$nin": return !Operator(value, "$in", operand);
                case "$exists": return (value != null) == operand.ToBoolean();
                case "$not": return !FieldMatches(value, operand);
                default: throw new NotSupportedException("query operator " + op);
            }
        }

        // comparisons only hold between values of one kind (numbers with numbers, dates with dates, ...)
        static bool SameKind(BsonValue a, BsonValue b) => a.IsNumeric && b.IsNumeric || a.BsonType == b.BsonType;

        static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument sort)
        {
            var list = docs.ToList();
            list.Sort((x, y) =>
            {
                foreach (var e in sort)
                {
                    int r = Compare(GetPath(x, e.Name) ?? BsonNull.Value, GetPath(y, e.Name) ?? BsonNull.Value) * (e.Value.ToInt32() < 0 ? -1 : 1);
                    if (r != 0) return r;
                }
                return 0;
            });
            return list;
        }

        static IEnumerable<BsonDocument> Stage(IEnumerable<BsonDocument> docs, BsonDocument stage)
        {
            var arg = stage[0];
            switch (stage.GetElement(0).Name)
            {
                case "$match": return docs.Where(d => Matches(d, arg.AsBsonDocument));
                case "$sort": return Sort(docs, arg.AsBsonDocument);
                case "$skip": return docs.Skip(arg.ToInt32());
                case "$limit": return docs.Take(arg.ToInt32());
                case "$unwind":
                    {
                        var path = (arg is BsonDocument u ? u["path"] : arg).AsString.Substring(1);
                        // A document whose path is missing or not an array is dropped, and the
                        // options preserveNullAndEmptyArrays and includeArrayIndex are not read. A
                        // server turns a non-array, non-null value into one output document.
                        return docs.SelectMany(d => (GetPath(d, path) as BsonArray ?? new BsonArray()).Select(v =>
                        {
                            var copy = d.DeepClone().AsBsonDocument;
                            SetPath(copy, path, v);
                            return copy;
                        }));
                    }
                case "$project":
                    return docs.Select(d =>
                    {
                        var p = new BsonDocument();
                        var spec = arg.AsBsonDocument;
                        if (!spec.Contains("_id") || spec["_id"].ToBoolean())
                            p["_id"] = d.GetValue("_id", BsonNull.Value);
                        foreach (var e in spec)
                        {
                            if (e.Name == "_id") continue;
                            // A field set to 0 or false is only left out, so a spec such as { a: 0
                            // } yields just _id, while a server returns every field except a.
                            var v = e.Value.IsNumeric || e.Value.IsBoolean ? (e.Value.ToBoolean() ? GetPath(d, e.Name) : null) : Expression(d, e.Value);
                            if (v != null) SetPath(p, e.Name, v);
                        }
                        return p;
                    });
                case "$count":
                    // Empty input still gives one document with a count of 0, whereas a server's
                    // $count gives no document when nothing reaches it.
                    return new[] { new BsonDocument(arg.AsString, docs.Count()) };
                case "$group":
                    {
                        var spec = arg.AsBsonDocument;
                        return docs.GroupBy(d => Expression(d, spec["_id"])).Select(g =>
                        {
                            var r = new BsonDocument("_id", g.Key);
                            foreach (var e in spec.Where(e => e.Name != "_id"))
                            {
                                var acc = e.Value.AsBsonDocument.GetElement(0);
                                // Any accumulator other than $sum makes the whole aggregate fail
                                // with ok 0, though a server also supports $avg, $min, $max, $push
                                // and others.
                                if (acc.Name != "$sum") throw new NotSupportedException("accumulator " + acc.Name);
                                r[e.Name] = g.Select(d => Expression(d, acc.Value)).Aggregate((BsonValue)0, Add);
                            }
                            return r;
                        }).ToList();
                    }
                default:
                    throw new NotSupportedException("stage " + stage.GetElement(0).Name);
            }
        }

        static BsonValue Expression(BsonDocument doc, BsonValue expression)
        {
            if (expression.IsString && expression.AsString.StartsWith("$"))
                return GetPath(doc, expression.AsString.Substring(1)) ?? BsonNull.Value;
            if (expression is BsonDocument e && e.ElementCount == 1 && e.GetElement(0).Name == "$add")
                return e[0].AsBsonArray.Select(a => Expression(doc, a)).Aggregate((BsonValue)0, Add);
            return expression;
        }
    }
}
