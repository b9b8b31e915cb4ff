// Stand-in for a MongoDB server, which no registry here serves.
// It speaks the MongoDB wire protocol on 127.0.0.1 (port from the first argument, 27017 by
// default), keeps its data in memory, and answers only the commands the MongoDB .NET driver sends
// for Breathe's repository: hello/isMaster, ping, getLastError, endSessions, killCursors, insert,
// find, aggregate ($match, $group with $sum, $sort, $skip, $limit), update with replacement
// documents, delete, createIndexes and drop. Any other command answers ok: 0.
using System.Net;
using System.Net.Sockets;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

// Serves each accepted connection on its own task against one MongoStandIn, so every client shares
// the same in-memory collections, keyed "database.collection". Run takes a lock around each
// command, so commands from different connections never interleave. A connection ends quietly when
// the client closes it or sends an opcode other than OP_QUERY or OP_MSG.
var port = args.Length > 0 ? int.Parse(args[0]) : 27017;
var server = new MongoStandIn();
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"mongod stand-in listening on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => server.ServeAsync(client));
}

internal class MongoStandIn
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private readonly Dictionary<string, List<BsonDocument>> _collections = new();
    private int _requestId, _connectionId;

    public async Task ServeAsync(TcpClient client)
    {
        var connectionId = Interlocked.Increment(ref _connectionId);
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            while (true)
            {
                var header = new byte[16];
                await stream.ReadExactlyAsync(header);
                var length = BitConverter.ToInt32(header, 0);
                var requestId = BitConverter.ToInt32(header, 4);
                var opCode = BitConverter.ToInt32(header, 12);
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body);
                byte[] reply = opCode switch
                {
                    OpQuery => ReplyToQuery(body, requestId, connectionId),
                    OpMsg => ReplyToMsg(body, requestId, connectionId),
                    _ => throw new NotSupportedException($"opCode {opCode}")
                };
                await stream.WriteAsync(reply);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or NotSupportedException)
        {
        }
    }

    // OP_QUERY is only used for the first handshake; it is answered with OP_REPLY.
    private byte[] ReplyToQuery(byte[] body, int requestId, int connectionId)
    {
        var position = 4;
        while (body[position] != 0) position++;
        position += 9; // the name's terminator, numberToSkip and numberToReturn
        var query = ReadDocument(body, ref position);
        if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
        var answer = Run(query, connectionId);
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write(0);
        writer.Write(Interlocked.Increment(ref _requestId));
        writer.Write(requestId);
        writer.Write(OpReply);
        writer.Write(0);
        writer.Write(0L);
        writer.Write(0);
        writer.Write(1);
        writer.Write(answer.ToBson());
        return Finish(output);
    }

    private byte[] ReplyToMsg(byte[] body, int requestId, int connectionId)
    {
        var flags = BitConverter.ToUInt32(body, 0);
        var end = (flags & 1) != 0 ? body.Length - 4 : body.Length;
        var position = 4;
        BsonDocument command = new();
        var sequences = new List<(string Name, BsonArray Documents)>();
        while (position < end)
        {
            var kind = body[position++];
            if (kind == 0)
            {
                command = ReadDocument(body, ref position);
                continue;
            }
            var sectionEnd = position + BitConverter.ToInt32(body, position);
            position += 4;
            var nameStart = position;
            while (body[position] != 0) position++;
            var name = System.Text.Encoding.UTF8.GetString(body, nameStart, position - nameStart);
            position++;
            var documents = new BsonArray();
            while (position < sectionEnd) documents.Add(ReadDocument(body, ref position));
            sequences.Add((name, documents));
        }
        foreach (var (name, documents) in sequences) command[name] = documents;
        var answer = Run(command, connectionId);
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write(0);
        writer.Write(Interlocked.Increment(ref _requestId));
        writer.Write(requestId);
        writer.Write(OpMsg);
        writer.Write(0u);
        writer.Write((byte)0);
        writer.Write(answer.ToBson());
        return Finish(output);
    }

    private static byte[] Finish(MemoryStream output)
    {
        var bytes = output.ToArray();
        BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 0);
        return bytes;
    }

    private static BsonDocument ReadDocument(byte[] data, ref int position)
    {
        var length = BitConverter.ToInt32(data, position);
        var document = BsonSerializer.Deserialize<BsonDocument>(data.AsSpan(position, length).ToArray());
        position += length;
        return document;
    }

    private BsonDocument Run(BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        var database = command.GetValue("$db", "admin").AsString;
        try
        {
            lock (_collections)
            {
                // createIndexes builds no index and always reports 1 before and 1 after, so a
                // unique index is never enforced here, unlike MongoDB, which counts the indexes
                // and rejects duplicate keys under a unique one.
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(connectionId),
                    "ping" or "endSessions" => Ok(),
                    "getLastError" => Ok().Add("err", BsonNull.Value).Add("n", 0),
                    "killCursors" => Ok().Add("cursorsKilled", new BsonArray()),
                    "insert" => Insert(Collection(database, command[0].AsString), command["documents"].AsBsonArray),
                    "find" => Find(database, command),
                    "aggregate" => Aggregate(database, command),
                    "update" => Update(Collection(database, command[0].AsString), command["updates"].AsBsonArray),
                    "delete" => Delete(Collection(database, command[0].AsString), command["deletes"].AsBsonArray),
                    "createIndexes" => Ok().Add("numIndexesBefore", 1).Add("numIndexesAfter", 1)
                        .Add("createdCollectionAutomatically", Collection(database, command[0].AsString).Count == 0),
                    "drop" => Drop(database, command[0].AsString),
                    _ => Error(59, "CommandNotFound", $"no such command: '{name}'")
                };
            }
        }
        catch (Exception ex)
        {
            return Error(2, "BadValue", ex.Message);
        }
    }

    private static BsonDocument Ok() => new() { { "ok", 1.0 } };

    private static BsonDocument Error(int code, string codeName, string message) =>
        new() { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };

    private static BsonDocument Hello(int connectionId) => new()
    {
        { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
        { "localTime", DateTime.UtcNow }, { "connectionId", connectionId },
        { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 }
    };

    private List<BsonDocument> Collection(string database, string name)
    {
        var key = $"{database}.{name}";
        if (!_collections.TryGetValue(key, out var documents)) _collections[key] = documents = new List<BsonDocument>();
        return documents;
    }

    private static BsonDocument Insert(List<BsonDocument> collection, BsonArray documents)
    {
        foreach (BsonDocument document in documents)
        {
            if (!document.Contains("_id")) document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            // MongoDB reports the failing document's position in the batch and counts the
            // documents inserted before it in n; this stub always reports index 0 and n 0,
            // although documents ahead of the duplicate in the batch stay inserted.
            if (collection.Any(d => d["_id"].Equals(document["_id"])))
                return Ok().Add("n", 0).Add("writeErrors", new BsonArray
                {
                    new BsonDocument { { "index", 0 }, { "code", 11000 }, { "errmsg", $"E11000 duplicate key error _id: {document["_id"]}" } }
                });
            collection.Add(document);
        }
        return Ok().Add("n", documents.Count);
    }

    /// <summary>
    /// Any projection in the command is ignored, so whole documents come back, where MongoDB
    /// returns only the projected fields.
    /// </summary>
    private BsonDocument Find(string database, BsonDocument command)
    {
        var name = command[0].AsString;
        IEnumerable<BsonDocument> found = Collection(database, name).Where(d => Filters.Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
        if (command.Contains("sort")) found = Filters.Sort(found, command["sort"].AsBsonDocument);
        if (command.Contains("skip")) found = found.Skip(command["skip"].ToInt32());
        var limit = command.GetValue("limit", 0).ToInt32();
        if (limit != 0) found = found.Take(Math.Abs(limit));
        return CursorReply(database, name, found);
    }

    private BsonDocument Aggregate(string database, BsonDocument command)
    {
        var name = command[0].AsString;
        IEnumerable<BsonDocument> documents = Collection(database, name).ToList();
        foreach (BsonDocument stage in command["pipeline"].AsBsonArray)
        {
            var argument = stage[0];
            documents = stage.GetElement(0).Name switch
            {
                "$match" => documents.Where(d => Filters.Matches(d, argument.AsBsonDocument)).ToList(),
                "$group" => Filters.Group(documents, argument.AsBsonDocument),
                "$sort" => Filters.Sort(documents, argument.AsBsonDocument).ToList(),
                "$skip" => documents.Skip(argument.ToInt32()).ToList(),
                "$limit" => documents.Take(argument.ToInt32()).ToList(),
                var other => throw new NotSupportedException($"Unsupported pipeline stage {other}")
            };
        }
        return CursorReply(database, name, documents);
    }

    /// <summary>
    /// Every match goes into firstBatch with cursor id 0, unlike MongoDB, which caps the first
    /// batch and returns a live cursor for getMore; a getMore sent here falls through to
    /// CommandNotFound.
    /// </summary>
    private static BsonDocument CursorReply(string database, string name, IEnumerable<BsonDocument> documents) =>
        new()
        {
            { "cursor", new BsonDocument
                {
                    { "firstBatch", new BsonArray(documents.Select(d => d.DeepClone())) }, { "id", 0L }, { "ns", $"{database}.{name}" }
                }
            },
            { "ok", 1.0 }
        };

    private static BsonDocument Update(List<BsonDocument> collection, BsonArray updates)
    {
        int matched = 0, modified = 0;
        foreach (BsonDocument update in updates)
        {
            var replacement = update["u"].AsBsonDocument;
            // MongoDB applies operator updates such as $set and inserts on upsert when nothing
            // matches; here an operator update fails with BadValue and upsert is ignored, so an
            // update that matches nothing changes nothing.
            if (replacement.ElementCount > 0 && replacement.GetElement(0).Name.StartsWith('$'))
                throw new NotSupportedException("Only replacement updates are supported.");
            var multi = update.GetValue("multi", false).ToBoolean();
            foreach (var index in Enumerable.Range(0, collection.Count).Where(i => Filters.Matches(collection[i], update["q"].AsBsonDocument)).ToList())
            {
                matched++;
                var next = replacement.DeepClone().AsBsonDocument;
                next.Remove("_id");
                next.InsertAt(0, new BsonElement("_id", collection[index]["_id"]));
                if (!next.Equals(collection[index])) modified++;
                collection[index] = next;
                if (!multi) break;
            }
        }
        return Ok().Add("n", matched).Add("nModified", modified);
    }

    private static BsonDocument Delete(List<BsonDocument> collection, BsonArray deletes)
    {
        var removed = 0;
        foreach (BsonDocument delete in deletes)
        {
            var matching = collection.Where(d => Filters.Matches(d, delete["q"].AsBsonDocument)).ToList();
            if (delete.GetValue("limit", 0).ToInt32() == 1) matching = matching.Take(1).ToList();
            foreach (var document in matching) collection.Remove(document);
            removed += matching.Count;
        }
        return Ok().Add("n", removed);
    }

    private BsonDocument Drop(string database, string name)
    {
        _collections.Remove($"{database}.{name}");
        return Ok().Add("ns", $"{database}.{name}");
    }
}

/// <summary>The query language subset that the driver's LINQ filters use.</summary>
internal static class Filters
{
    public static bool Matches(BsonDocument document, BsonDocument filter) => filter.All(element => element.Name switch
    {
        "$and" => element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)),
        "$or" => element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
        "$nor" => !element.Value.AsBsonArray.Any(f => Matches(document, f.AsBsonDocument)),
        _ => MatchesCondition(Lookup(document, element.Name), element.Value)
    });

    private static BsonValue? Lookup(BsonValue document, string path)
    {
        BsonValue? value = document;
        foreach (var part in path.Split('.'))
            value = value is BsonDocument d && d.TryGetValue(part, out var next) ? next : null;
        return value;
    }

    private static bool MatchesCondition(BsonValue? value, BsonValue condition)
    {
        if (condition is not BsonDocument operators || operators.ElementCount == 0 || !operators.GetElement(0).Name.StartsWith('$'))
            return AnyValue(value, v => v.Equals(condition)) || (value is null && condition.IsBsonNull);
        return operators.All(o => o.Name switch
        {
            "$eq" => MatchesCondition(value, o.Value),
            "$ne" => !MatchesCondition(value, o.Value),
            "$gt" => AnyValue(value, v => Compare(v, o.Value) is > 0),
            "$gte" => AnyValue(value, v => Compare(v, o.Value) is >= 0),
            "$lt" => AnyValue(value, v => Compare(v, o.Value) is < 0),
            "$lte" => AnyValue(value, v => Compare(v, o.Value) is <= 0),
            "$in" => o.Value.AsBsonArray.Any(c => MatchesCondition(value, c)),
            "$nin" => !o.Value.AsBsonArray.Any(c => MatchesCondition(value, c)),
            "$exists" => (value is not null) == o.Value.ToBoolean(),
            "$not" => !MatchesCondition(value, o.Value),
            _ => throw new NotSupportedException($"Unsupported query operator {o.Name}")
        });
    }

    private static bool AnyValue(BsonValue? value, Func<BsonValue, bool> test) =>
        value is not null && (test(value) || (value is BsonArray array && array.Any(test)));

    /// <summary>Compares values of one kind (numbers with numbers); null for values that don't compare.</summary>
    private static int? Compare(BsonValue value, BsonValue other) =>
        value.IsNumeric && other.IsNumeric || value.BsonType == other.BsonType ? value.CompareTo(other) : null;

    public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
    {
        var list = documents.ToList();
        list.Sort((a, b) =>
        {
            foreach (var key in sort)
            {
                var result = (Lookup(a, key.Name) ?? BsonNull.Value).CompareTo(Lookup(b, key.Name) ?? BsonNull.Value);
                if (result != 0) return key.Value.ToInt32() < 0 ? -result : result;
            }
            return 0;
        });
        return list;
    }

    public static List<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument group)
    {
        var groups = new List<(BsonValue Key, BsonDocument Result)>();
        foreach (var document in documents)
        {
            var key = Evaluate(document, group["_id"]);
            var entry = groups.FirstOrDefault(g => g.Key.Equals(key));
            if (entry.Result is null)
            {
                entry = (key, new BsonDocument("_id", key));
                groups.Add(entry);
            }
            foreach (var accumulator in group.Where(e => e.Name != "_id"))
            {
                var expression = accumulator.Value.AsBsonDocument;
                if (expression.GetElement(0).Name != "$sum")
                    throw new NotSupportedException($"Unsupported accumulator {expression.GetElement(0).Name}");
                var add = Evaluate(document, expression[0]);
                var sum = entry.Result.GetValue(accumulator.Name, 0);
                entry.Result[accumulator.Name] = add.IsNumeric
                    ? (sum.IsInt32 && add.IsInt32 ? sum.AsInt32 + add.AsInt32 : (BsonValue)(sum.ToDouble() + add.ToDouble()))
                    : sum;
            }
        }
        return groups.Select(g => g.Result).ToList();
    }

    private static BsonValue Evaluate(BsonDocument document, BsonValue expression) =>
        expression.IsString && expression.AsString.StartsWith('$') ? Lookup(document, expression.AsString[1..]) ?? BsonNull.Value : expression;
}
