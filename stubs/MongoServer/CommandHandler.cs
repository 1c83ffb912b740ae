// Stand-in for a MongoDB server: the in-memory databases and the commands run on them, written for this project's tests and local runs.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace NationalInstruments.Skyline.Stubs.MongoServer
{
    internal enum ErrorCode
    {
        InternalError = 1,
        BadValue = 2,
        FailedToParse = 9,
        TypeMismatch = 14,
        IllegalOperation = 20,
        NamespaceNotFound = 26,
        PathNotViable = 28,
        CursorNotFound = 43,
        NamespaceExists = 48,
        CommandNotFound = 59,
        ImmutableField = 66,
        DuplicateKey = 11000,
        UnrecognizedPipelineStage = 40324,
    }

    /// <summary>A command failure, answered as ok: 0 or as a write error.</summary>
    internal sealed class CommandException : Exception
    {
        public CommandException(ErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public ErrorCode Code { get; }

        public BsonDocument ToDocument()
        {
            return new BsonDocument { { "errmsg", Message }, { "code", (int)Code }, { "codeName", Code.ToString() } };
        }
    }

    /// <summary>Runs commands against databases -> collections -> ordered lists of documents, all under one lock.</summary>
    internal sealed class CommandHandler
    {
        private const int MaxBsonObjectSize = 16 * 1024 * 1024;

        private readonly object sync = new object();
        private readonly Dictionary<string, Dictionary<string, Collection>> databases = new Dictionary<string, Dictionary<string, Collection>>();
        /// <summary>
        /// Open cursors stay here until they are exhausted or killed, and nothing expires them. A
        /// MongoDB server closes idle cursors after a timeout.
        /// </summary>
        private readonly Dictionary<long, Cursor> cursors = new Dictionary<long, Cursor>();
        private long nextCursorId = 1;

        private sealed class Collection
        {
            public readonly List<BsonDocument> Documents = new List<BsonDocument>();
            public readonly List<BsonDocument> Indexes = new List<BsonDocument> { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } };
        }

        private sealed class Cursor
        {
            public string Namespace;
            public List<BsonDocument> Documents;
            public int Position;
        }

        /// <summary>Runs one command (its name is the first key, its database in $db) and returns the reply.</summary>
        public BsonDocument Execute(BsonDocument command, int connectionId)
        {
            string name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
            lock (sync)
            {
                BsonDocument reply;
                try
                {
                    reply = Dispatch(command, name, command.GetValue("$db", "admin").AsString, connectionId);
                }
                catch (CommandException ex)
                {
                    reply = ex.ToDocument();
                }
                catch (Exception ex)
                {
                    bool malformed = ex is InvalidCastException || ex is KeyNotFoundException || ex is ArgumentException || ex is FormatException || ex is OverflowException;
                    reply = new CommandException(malformed ? ErrorCode.BadValue : ErrorCode.InternalError, "Failed to run command '" + name + "': " + ex.Message).ToDocument();
                }
                reply.Add("ok", reply.Contains("errmsg") ? 0.0 : 1.0);
                return reply;
            }
        }

        private BsonDocument Dispatch(BsonDocument command, string name, string db, int connectionId)
        {
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    // Fixed values apart from localTime and connectionId, describing a writable
                    // standalone primary; a MongoDB server reports its own limits and role.
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true }, { "maxBsonObjectSize", MaxBsonObjectSize },
                        { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                        { "connectionId", connectionId }, { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false },
                    };
                case "ping":
                // endSessions is accepted with an empty reply because no session state is kept,
                // whereas MongoDB ends the listed sessions.
                case "endSessions":
                    return new BsonDocument();
                case "buildInfo":
                case "buildinfo":
                    return new BsonDocument { { "version", "6.0.0" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } }, { "bits", 64 }, { "maxBsonObjectSize", MaxBsonObjectSize } };
                case "getLastError":
                    return new BsonDocument { { "n", 0 }, { "err", BsonNull.Value } };
                case "insert":
                    return Insert(db, command);
                case "find":
                    return Find(db, command);
                case "getMore":
                    return GetMore(command);
                case "killCursors":
                    return KillCursors(command);
                case "aggregate":
                    return Aggregate(db, command);
                case "count":
                    return Count(db, command);
                case "findAndModify":
                    return FindAndModify(db, command);
                case "update":
                    return UpdateCommand(db, command);
                case "delete":
                    return Delete(db, command);
                case "createIndexes":
                    return CreateIndexes(db, command);
                case "listIndexes":
                    Collection indexed = GetCollection(db, command[name].AsString)
                        ?? throw new CommandException(ErrorCode.NamespaceNotFound, "ns does not exist: " + db + "." + command[name].AsString);
                    return CursorReply(db + ".$cmd.listIndexes." + command[name].AsString, indexed.Indexes.ToList(), BatchSize(command), false);
                case "listCollections":
                    return ListCollections(db, command);
                case "renameCollection":
                    return RenameCollection(command);
                case "drop":
                    Collection dropped = GetCollection(db, command[name].AsString);
                    databases.GetValueOrDefault(db)?.Remove(command[name].AsString);
                    return new BsonDocument { { "ns", db + "." + command[name].AsString }, { "nIndexesWas", dropped?.Indexes.Count ?? 0 } };
                case "dropDatabase":
                    databases.Remove(db);
                    return new BsonDocument("dropped", db);
                default:
                    throw new CommandException(ErrorCode.CommandNotFound, "no such command: '" + name + "'");
            }
        }

        private Collection GetCollection(string db, string name)
        {
            return databases.TryGetValue(db, out var collections) && collections.TryGetValue(name, out Collection collection) ? collection : null;
        }

        private Collection GetOrCreateCollection(string db, string name)
        {
            if (!databases.TryGetValue(db, out var collections))
                databases[db] = collections = new Dictionary<string, Collection>();
            if (!collections.TryGetValue(name, out Collection collection))
                collections[name] = collection = new Collection();
            return collection;
        }

        /// <summary>A document-valued option of a command (filter, sort, projection, ...), empty when absent.</summary>
        private static BsonDocument Option(BsonDocument command, string name)
        {
            return command.TryGetValue(name, out BsonValue value) && value.IsBsonDocument ? value.AsBsonDocument : new BsonDocument();
        }

        private static StringCollation Collation(BsonDocument command)
        {
            return StringCollation.From(command.GetValue("collation", BsonNull.Value));
        }

        private static int BatchSize(BsonDocument command)
        {
            return command.GetValue("batchSize", Option(command, "cursor").GetValue("batchSize", 0)).ToInt32();
        }

        private static List<BsonDocument> Select(Collection collection, BsonDocument filter, BsonDocument sort, StringCollation collation)
        {
            IEnumerable<BsonDocument> documents = collection == null ? Enumerable.Empty<BsonDocument>() : collection.Documents;
            return Query.Sort(documents.Where(document => Query.Matches(document, filter, collation)), sort, collation);
        }

        /// <summary>The first batch (101 documents unless batchSize says otherwise); the rest stays in a cursor for getMore.</summary>
        private BsonDocument CursorReply(string ns, List<BsonDocument> documents, int batchSize, bool singleBatch)
        {
            // Batches are cut by document count only. MongoDB also ends a batch before the reply
            // would exceed 16 MiB, so large documents come back in fewer batches here.
            int size = batchSize > 0 ? batchSize : 101;
            long id = 0;
            if (!singleBatch && documents.Count > size)
            {
                id = nextCursorId++;
                cursors[id] = new Cursor { Namespace = ns, Documents = documents, Position = size };
            }
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(documents.Take(size)) }, { "id", id }, { "ns", ns } });
        }

        private static CommandException DuplicateKey(string ns, BsonValue id)
        {
            return new CommandException(ErrorCode.DuplicateKey, "E11000 duplicate key error collection: " + ns + " index: _id_ dup key: { _id: " + id + " }");
        }

        private static bool ContainsId(Collection collection, BsonValue id)
        {
            return collection.Documents.Any(document => Query.AreEqual(document["_id"], id, StringCollation.Simple));
        }

        private static BsonDocument WriteReply(int n, BsonArray writeErrors)
        {
            var reply = new BsonDocument("n", n);
            if (writeErrors.Count > 0)
                reply.Add("writeErrors", writeErrors);
            return reply;
        }

        private BsonDocument Insert(string db, BsonDocument command)
        {
            string name = command["insert"].AsString;
            Collection collection = GetOrCreateCollection(db, name);
            var writeErrors = new BsonArray();
            int n = 0;
            BsonArray documents = command["documents"].AsBsonArray;
            for (int i = 0; i < documents.Count; i++)
            {
                BsonDocument document = Update.WithIdFirst(documents[i].AsBsonDocument);
                if (ContainsId(collection, document["_id"]))
                {
                    writeErrors.Add(new BsonDocument("index", i).AddRange(DuplicateKey(db + "." + name, document["_id"]).ToDocument())
                        .Add("keyPattern", new BsonDocument("_id", 1)).Add("keyValue", new BsonDocument("_id", document["_id"])));
                    if (command.GetValue("ordered", true).ToBoolean())
                        break;
                    continue;
                }
                // Only _id duplicates are refused. A document over 16 MiB, or one that breaks a
                // unique index made by createIndexes, is stored here, while MongoDB rejects both.
                collection.Documents.Add(document);
                n++;
            }
            return WriteReply(n, writeErrors);
        }

        private BsonDocument Find(string db, BsonDocument command)
        {
            string name = command["find"].AsString;
            IEnumerable<BsonDocument> documents = Select(GetCollection(db, name), Option(command, "filter"), Option(command, "sort"), Collation(command))
                .Skip(command.GetValue("skip", 0).ToInt32());
            long limit = command.GetValue("limit", 0).ToInt64();
            if (limit != 0)
                documents = documents.Take((int)Math.Abs(limit));
            BsonDocument projection = Option(command, "projection");
            bool singleBatch = limit < 0 || command.GetValue("singleBatch", false).ToBoolean();
            return CursorReply(db + "." + name, documents.Select(document => Query.Project(document, projection)).ToList(), BatchSize(command), singleBatch);
        }

        private BsonDocument GetMore(BsonDocument command)
        {
            long id = command["getMore"].ToInt64();
            if (!cursors.TryGetValue(id, out Cursor cursor))
                throw new CommandException(ErrorCode.CursorNotFound, "cursor id " + id + " not found");
            int size = command.GetValue("batchSize", 0).ToInt32();
            List<BsonDocument> batch = cursor.Documents.Skip(cursor.Position).Take(size > 0 ? size : int.MaxValue).ToList();
            cursor.Position += batch.Count;
            if (cursor.Position >= cursor.Documents.Count)
            {
                cursors.Remove(id);
                id = 0;
            }
            return new BsonDocument("cursor", new BsonDocument { { "nextBatch", new BsonArray(batch) }, { "id", id }, { "ns", cursor.Namespace } });
        }

        private BsonDocument KillCursors(BsonDocument command)
        {
            var killed = new BsonArray();
            var notFound = new BsonArray();
            foreach (BsonValue id in command["cursors"].AsBsonArray)
                (cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
            return new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() } };
        }

        /// <summary>Pipelines of $match, $sort, $skip, $limit, $project, $count and $group (as CountDocuments and LINQ send them).</summary>
        private BsonDocument Aggregate(string db, BsonDocument command)
        {
            if (!command["aggregate"].IsString)
                throw new CommandException(ErrorCode.BadValue, "Only aggregation on a collection is supported");
            string name = command["aggregate"].AsString;
            StringCollation collation = Collation(command);
            List<BsonDocument> documents = Select(GetCollection(db, name), new BsonDocument(), null, collation);
            foreach (BsonValue stage in command["pipeline"].AsBsonArray)
            {
                BsonElement element = stage.AsBsonDocument.GetElement(0);
                // Stages MongoDB supports beyond these, such as $unwind, $lookup or $addFields,
                // fail here with UnrecognizedPipelineStage. A $limit of 0 yields an empty list,
                // where MongoDB rejects a limit that is not positive.
                documents = element.Name switch
                {
                    "$match" => documents.Where(document => Query.Matches(document, element.Value.AsBsonDocument, collation)).ToList(),
                    "$sort" => Query.Sort(documents, element.Value.AsBsonDocument, collation),
                    "$skip" => documents.Skip(element.Value.ToInt32()).ToList(),
                    "$limit" => documents.Take(element.Value.ToInt32()).ToList(),
                    "$project" => documents.Select(document => Query.Project(document, element.Value.AsBsonDocument)).ToList(),
                    "$count" => documents.Count == 0 ? documents : new List<BsonDocument> { new BsonDocument(element.Value.AsString, documents.Count) },
                    "$group" => Group(documents, element.Value.AsBsonDocument, collation),
                    _ => throw new CommandException(ErrorCode.UnrecognizedPipelineStage, "Unrecognized pipeline stage name: '" + element.Name + "'"),
                };
            }
            return CursorReply(db + "." + name, documents, BatchSize(command), false);
        }

        /// <summary>$group with an _id expression and the accumulators $sum, $count, $min, $max, $first, $last, $push.</summary>
        private static List<BsonDocument> Group(List<BsonDocument> documents, BsonDocument spec, StringCollation collation)
        {
            var groups = new List<(BsonDocument Result, List<BsonDocument> Members)>();
            foreach (BsonDocument document in documents)
            {
                BsonValue key = Evaluate(document, spec["_id"]) ?? BsonNull.Value;
                int index = groups.FindIndex(group => Query.AreEqual(group.Result["_id"], key, collation));
                if (index < 0)
                    groups.Add((new BsonDocument("_id", key), new List<BsonDocument>()));
                groups[index < 0 ? groups.Count - 1 : index].Members.Add(document);
            }
            var comparer = Comparer<BsonValue>.Create((a, b) => Query.Compare(a, b, collation));
            foreach (var group in groups)
            {
                foreach (BsonElement field in spec.Where(field => field.Name != "_id"))
                {
                    BsonElement accumulator = field.Value.AsBsonDocument.GetElement(0);
                    List<BsonValue> values = group.Members.Select(member => Evaluate(member, accumulator.Value)).Where(value => value != null).ToList();
                    List<BsonValue> ordered = values.Where(value => !value.IsBsonNull).OrderBy(value => value, comparer).ToList();
                    // Accumulators MongoDB offers beyond these, such as $avg or $addToSet, fail
                    // here with BadValue.
                    group.Result[field.Name] = accumulator.Name switch
                    {
                        "$sum" => Sum(values.Where(value => value.IsNumeric)),
                        "$count" => group.Members.Count,
                        "$min" => ordered.FirstOrDefault() ?? BsonNull.Value,
                        "$max" => ordered.LastOrDefault() ?? BsonNull.Value,
                        "$first" => values.FirstOrDefault() ?? BsonNull.Value,
                        "$last" => values.LastOrDefault() ?? BsonNull.Value,
                        "$push" => new BsonArray(values),
                        _ => throw new CommandException(ErrorCode.BadValue, "unknown group operator '" + accumulator.Name + "'"),
                    };
                }
            }
            return groups.Select(group => group.Result).ToList();
        }

        /// <summary>Evaluates a "$path" reference, a document of expressions or a constant; null when a path is missing.</summary>
        private static BsonValue Evaluate(BsonDocument document, BsonValue expression)
        {
            if (expression.IsString && expression.AsString.StartsWith("$", StringComparison.Ordinal))
                return Query.Resolve(document, expression.AsString.Substring(1)).FirstOrDefault();
            // Operator expressions such as $add, $cond or $concat, which MongoDB evaluates, are
            // refused here with BadValue.
            if (Query.IsOperatorDocument(expression))
                throw new CommandException(ErrorCode.BadValue, "Unsupported expression: " + expression);
            if (!expression.IsBsonDocument)
                return expression;
            var result = new BsonDocument();
            foreach (BsonElement element in expression.AsBsonDocument)
            {
                BsonValue value = Evaluate(document, element.Value);
                if (value != null)
                    result.Add(element.Name, value);
            }
            return result;
        }

        private static BsonValue Sum(IEnumerable<BsonValue> values)
        {
            // Any double or Decimal128 input turns the whole sum into a double. MongoDB returns
            // Decimal128 when a Decimal128 takes part.
            if (values.Any(value => value.IsDouble || value.IsDecimal128))
                return values.Sum(value => value.ToDouble());
            long sum = values.Sum(value => value.ToInt64());
            return values.Any(value => value.IsInt64) || sum < int.MinValue || sum > int.MaxValue ? new BsonInt64(sum) : new BsonInt32((int)sum);
        }

        private BsonDocument Count(string db, BsonDocument command)
        {
            IEnumerable<BsonDocument> documents = Select(GetCollection(db, command["count"].AsString), Option(command, "query"), null, Collation(command))
                .Skip(command.GetValue("skip", 0).ToInt32());
            long limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
            return new BsonDocument("n", limit != 0 ? documents.Take((int)limit).Count() : documents.Count());
        }

        private static BsonDocument UpdateDocument(BsonValue update)
        {
            if (!update.IsBsonDocument)
                throw new CommandException(ErrorCode.BadValue, "Pipeline-style updates are not supported");
            return update.AsBsonDocument;
        }

        /// <summary>Inserts the document an upsert builds from its filter and update; creates the collection if needed.</summary>
        private BsonDocument InsertUpserted(string db, string name, BsonDocument filter, BsonDocument update)
        {
            Collection collection = GetOrCreateCollection(db, name);
            BsonDocument inserted = Update.Upsert(filter, update);
            if (ContainsId(collection, inserted["_id"]))
                throw DuplicateKey(db + "." + name, inserted["_id"]);
            collection.Documents.Add(inserted);
            return inserted;
        }

        private BsonDocument FindAndModify(string db, BsonDocument command)
        {
            string name = command["findAndModify"].AsString;
            Collection collection = GetCollection(db, name);
            BsonDocument found = Select(collection, Option(command, "query"), Option(command, "sort"), Collation(command)).FirstOrDefault();
            var lastError = new BsonDocument("n", found == null ? 0 : 1);
            BsonDocument value = found;
            if (command.GetValue("remove", false).ToBoolean())
            {
                collection?.Documents.Remove(found);
            }
            else
            {
                BsonDocument update = UpdateDocument(command["update"]);
                bool returnNew = command.GetValue("new", false).ToBoolean();
                lastError.Add("updatedExisting", found != null);
                if (found != null)
                {
                    BsonDocument updated = Update.Apply(found, update, false);
                    collection.Documents[collection.Documents.IndexOf(found)] = updated;
                    value = returnNew ? updated : found;
                }
                else if (command.GetValue("upsert", false).ToBoolean())
                {
                    BsonDocument inserted = InsertUpserted(db, name, Option(command, "query"), update);
                    lastError.Set("n", 1).Add("upserted", inserted["_id"]);
                    value = returnNew ? inserted : null;
                }
            }
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", value == null ? BsonNull.Value : Query.Project(value, Option(command, "fields")) } };
        }

        private BsonDocument UpdateCommand(string db, BsonDocument command)
        {
            string name = command["update"].AsString;
            var writeErrors = new BsonArray();
            var upserted = new BsonArray();
            int n = 0, modified = 0;
            BsonArray statements = command["updates"].AsBsonArray;
            for (int i = 0; i < statements.Count; i++)
            {
                BsonDocument statement = statements[i].AsBsonDocument;
                try
                {
                    BsonDocument filter = Option(statement, "q");
                    BsonDocument update = UpdateDocument(statement["u"]);
                    bool multi = statement.GetValue("multi", false).ToBoolean();
                    if (multi && !Update.IsOperatorUpdate(update))
                        throw new CommandException(ErrorCode.FailedToParse, "multi update is not supported for replacement-style update");
                    Collection collection = GetCollection(db, name);
                    List<BsonDocument> matches = Select(collection, filter, null, Collation(statement)).Take(multi ? int.MaxValue : 1).ToList();
                    if (matches.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
                    {
                        upserted.Add(new BsonDocument { { "index", i }, { "_id", InsertUpserted(db, name, filter, update)["_id"] } });
                        n++;
                    }
                    foreach (BsonDocument match in matches)
                    {
                        BsonDocument updated = Update.Apply(match, update, false);
                        n++;
                        // Byte comparison, as MongoDB's no-op check: BsonDocument.Equals finds 5 and 5L equal, which would drop a change of type.
                        if (!updated.ToBson().AsSpan().SequenceEqual(match.ToBson()))
                        {
                            collection.Documents[collection.Documents.IndexOf(match)] = updated;
                            modified++;
                        }
                    }
                }
                catch (CommandException ex)
                {
                    writeErrors.Add(new BsonDocument("index", i).AddRange(ex.ToDocument()));
                    if (command.GetValue("ordered", true).ToBoolean())
                        break;
                }
            }
            BsonDocument reply = WriteReply(n, writeErrors);
            reply.InsertAt(1, new BsonElement("nModified", modified));
            if (upserted.Count > 0)
                reply.InsertAt(2, new BsonElement("upserted", upserted));
            return reply;
        }

        private BsonDocument Delete(string db, BsonDocument command)
        {
            Collection collection = GetCollection(db, command["delete"].AsString);
            int n = 0;
            foreach (BsonDocument statement in command["deletes"].AsBsonArray.Select(statement => statement.AsBsonDocument))
            {
                int limit = statement.GetValue("limit", 0).ToInt32();
                foreach (BsonDocument match in Select(collection, Option(statement, "q"), null, Collation(statement)).Take(limit == 0 ? int.MaxValue : limit))
                {
                    collection.Documents.Remove(match);
                    n++;
                }
            }
            return WriteReply(n, new BsonArray());
        }

        /// <summary>Records index specifications (listed by listIndexes); they are not enforced.</summary>
        private BsonDocument CreateIndexes(string db, BsonDocument command)
        {
            string name = command["createIndexes"].AsString;
            bool created = GetCollection(db, name) == null;
            Collection collection = GetOrCreateCollection(db, name);
            int before = collection.Indexes.Count;
            foreach (BsonDocument spec in command["indexes"].AsBsonArray.Select(spec => spec.AsBsonDocument))
            {
                if (!collection.Indexes.Any(index => index["name"].Equals(spec["name"])))
                    collection.Indexes.Add(new BsonDocument("v", 2).Merge(spec, false));
            }
            return new BsonDocument { { "createdCollectionAutomatically", created }, { "numIndexesBefore", before }, { "numIndexesAfter", collection.Indexes.Count } };
        }

        private BsonDocument ListCollections(string db, BsonDocument command)
        {
            var entries = new List<BsonDocument>();
            foreach (var collection in databases.GetValueOrDefault(db) ?? new Dictionary<string, Collection>())
            {
                var entry = new BsonDocument { { "name", collection.Key }, { "type", "collection" } };
                if (!command.GetValue("nameOnly", false).ToBoolean())
                    entry.Add("options", new BsonDocument()).Add("info", new BsonDocument("readOnly", false)).Add("idIndex", collection.Value.Indexes[0]);
                if (Query.Matches(entry, Option(command, "filter"), StringCollation.Simple))
                    entries.Add(entry);
            }
            return CursorReply(db + ".$cmd.listCollections", entries, BatchSize(command), false);
        }

        private BsonDocument RenameCollection(BsonDocument command)
        {
            string source = command["renameCollection"].AsString, target = command["to"].AsString;
            string sourceDb = source.Substring(0, source.IndexOf('.')), sourceName = source.Substring(source.IndexOf('.') + 1);
            string targetDb = target.Substring(0, target.IndexOf('.')), targetName = target.Substring(target.IndexOf('.') + 1);
            Collection collection = GetCollection(sourceDb, sourceName) ?? throw new CommandException(ErrorCode.NamespaceNotFound, "Source collection " + source + " does not exist");
            if (source == target)
                throw new CommandException(ErrorCode.IllegalOperation, "Can't rename a collection to itself");
            if (GetCollection(targetDb, targetName) != null && !command.GetValue("dropTarget", false).ToBoolean())
                throw new CommandException(ErrorCode.NamespaceExists, "target namespace exists");
            databases[sourceDb].Remove(sourceName);
            GetOrCreateCollection(targetDb, targetName);
            databases[targetDb][targetName] = collection;
            return new BsonDocument();
        }
    }
}
