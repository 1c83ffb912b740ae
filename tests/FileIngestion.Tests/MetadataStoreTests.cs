/*
 * Tests how file metadata records are stored, listed, queried, updated and deleted in a MongoDB
 * collection. Some tests call MetadataStore directly; others go through FileIngestionStore, which
 * also checks the caller's rights. The constructor gives each test an empty database from the
 * shared fixture. Most tests call Seed first, which stores four known records and then empties the
 * recording communicator. Outcome turns each result into one string: the error code name, or the
 * record names joined by commas. One expected string can therefore cover both found records and
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.FileIngestion.Store;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// MetadataStore and FileIngestionStore against the MongoDB stand-in. Each test has a database
    /// of its own; Seed stores four records whose ids sort A &lt; B &lt; C &lt; D.
    /// </summary>
    [Collection("Mongo")]
    public class MetadataStoreTests
    {
        /// <summary>
        /// Ids are valid 24-digit hex object ids, so the stores accept them, and their string order
        /// matches their constant names.
        /// </summary>
        private const string A = "65a000000000000000000001";
        private const string B = "65a000000000000000000002";
        private const string C = "65a000000000000000000003";
        private const string D = "65a000000000000000000004";
        /// <summary>
        /// The seeded names, newest first, which is the order the stores return when no sort field
        /// is given.
        /// </summary>
        private const string All = "delta.bin,public-gamma.txt,beta.CSV,alpha.txt";

        /// <summary>
        /// Seeded records are created T0 plus 0 to 3 days, so a filter of "created after T0" leaves
        /// out only alpha.txt, which was created at exactly T0.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// One wildcard resource, passed to the store calls so that no record is hidden by resource
        /// rights.
        /// </summary>
        private static readonly ResourceId[] AllResources = { new ResourceId("*", "*") };

        /// <summary>
        /// Keeps every broadcast and routed message the store sends, so tests can count
        /// FileAvailable, FileUpdated and audit messages.
        /// </summary>
        private readonly RecordingCommunicator _communicator = new RecordingCommunicator();
        private readonly IMongoCollection<FileIngestionMetadataModel> _collection;
        private readonly MetadataStore _store;

        public MetadataStoreTests(MongoFixture fixture)
        {
            // Both the typed collection and the store use the collection "fileingestion" in a new
            // database, so tests can check documents the store wrote.
            _collection = fixture.NewDatabase().GetCollection<FileIngestionMetadataModel>("fileingestion");
            _store = new MetadataStore(_communicator, _collection, MongoFixture.Logger);
        }

        /// <summary>
        /// The arguments of one QueryFiles call; unset ones are not applied.
        /// </summary>
        public class Query
        {
            /// <summary>
            /// Each field feeds the matching QueryFiles argument, and a null field is passed as
            /// null.
            /// </summary>
            public DateQueryEntry Created;
            public IntQueryEntry SizeMin;
            public IntQueryEntry SizeMax;
            public StringQueryEntry Path;
            public StringQueryEntry Extension;
            public StringQueryEntry Id;
            public IdsQuery Ids;
            public string Workspace;
            /// <summary>
            /// A single property entry; the test wraps it in a one-item list before the call.
            /// </summary>
            public StringQueryEntry Property;
        }

        /// <summary>
        /// Builds a string filter; key is needed only for property filters, where it names the
        /// property.
        /// </summary>
        private static StringQueryEntry Entry(QueryOperator operation, string value, string key = null)
        {
            return new StringQueryEntry { Key = key, Operation = operation, Value = value };
        }

        /// <summary>
        /// Each row is a query and the Outcome it should give against the seeded records. Rows show
        /// these rules: Value64 wins over Value, since LessThan 1 would match nothing, yet only the
        /// 3000000000-byte beta.CSV is dropped. Extension matching ignores case and a leading dot.
        /// Property values compare without case. A bad id in Ids is skipped, not rejected. A
        /// workspace list is split on commas.
        /// </summary>
        public static TheoryData<Query, string> Filters => new TheoryData<Query, string>
        {
            { new Query { Created = new DateQueryEntry { Operation = QueryOperator.GreaterThan, Value = T0 } }, "delta.bin,public-gamma.txt,beta.CSV" },
            { new Query { SizeMin = new IntQueryEntry { Operation = QueryOperator.GreaterThanOrEqual, Value = 20 } }, "delta.bin,public-gamma.txt,beta.CSV" },
            { new Query { SizeMax = new IntQueryEntry { Operation = QueryOperator.LessThan, Value = 1, Value64 = 3_000_000_000 } }, "delta.bin,public-gamma.txt,alpha.txt" },
            { new Query { Path = Entry(QueryOperator.Contains, "/sub/") }, "beta.CSV" },
            { new Query { Path = Entry(QueryOperator.NotEqual, "/data/alpha.txt") }, "delta.bin,public-gamma.txt,beta.CSV" },
            { new Query { Path = Entry(QueryOperator.GreaterThan, "/") }, "UnsupportedQueryOperator" },
            { new Query { Extension = Entry(QueryOperator.Equal, "csv") }, "beta.CSV" },
            { new Query { Extension = Entry(QueryOperator.NotEqual, ".TXT") }, "delta.bin,beta.CSV" },
            { new Query { Id = Entry(QueryOperator.Equal, A) }, "alpha.txt" },
            { new Query { Id = Entry(QueryOperator.NotEqual, "not-an-id") }, All },
            { new Query { Ids = new IdsQuery { Operation = IdsQuery.OperationEnum.Equal, Ids = new List<string> { A, C, "not-an-id" } } }, "public-gamma.txt,alpha.txt" },
            { new Query { Ids = new IdsQuery { Operation = IdsQuery.OperationEnum.NotEqual, Ids = new List<string> { A } } }, "delta.bin,public-gamma.txt,beta.CSV" },
            { new Query { Workspace = "ws-lab,ws-archived" }, "delta.bin,beta.CSV" },
            { new Query { Workspace = "*" }, All },
            { new Query { Property = Entry(QueryOperator.Equal, "RED", "Color") }, "alpha.txt" },
            { new Query { Property = Entry(QueryOperator.NotEqual, "red", "Color") }, "delta.bin,public-gamma.txt,beta.CSV" },
            { new Query { Property = Entry(QueryOperator.Contains, "lu", "Color") }, "beta.CSV" },
            { new Query { Property = Entry(QueryOperator.Equal, "x", "") }, "QueryEntryKeyCannotBeNullOrEmpty" },
        };

        /// <summary>
        /// Stores one record through StoreMetadata and asserts that no error comes back. The Name
        /// property is always overwritten with name. That write lands in the caller's own
        /// dictionary, so a test can compare that dictionary with what was stored.
        /// </summary>
        private void Add(string id, string name, long size, int day, string workspace = "ws-default", string group = "Default",
            string path = null, Dictionary<string, string> properties = null)
        {
            properties ??= new Dictionary<string, string>();
            properties["Name"] = name;
            var metadata = new FileIngestionMetadata
            {
                Id = id,
                Size64 = size,
                Created = T0.AddDays(day),
                Workspace = workspace,
                ServiceGroup = group,
                Properties = properties
            };
            // The path defaults to "/data/" plus the name; beta.CSV takes a custom path so that a
            // Contains "/sub/" filter picks only it.
            Assert.Null(_store.StoreMetadata(new FileIngestionMetadataModel(path ?? "/data/" + name, metadata), null));
        }

        /// <summary>
        /// The four records cover these cases: a property key with a dot and a dollar (alpha), a
        /// size above the Int32 range with a null group (beta), an empty group (gamma), and a
        /// second workspace and group (delta).
        /// </summary>
        private void Seed()
        {
            Add(A, "alpha.txt", 10, 0, properties: new Dictionary<string, string> { ["Color"] = "Red", ["dot.key$"] = "v1" });
            Add(B, "beta.CSV", 3_000_000_000, 1, "ws-lab", null, "/data/sub/beta.CSV", new Dictionary<string, string> { ["Color"] = "blue" });
            Add(C, "public-gamma.txt", 500, 2, group: "");
            Add(D, "delta.bin", 20, 3, "ws-archived", "Other");
            // Seeding sends messages of its own; clearing them lets a later test count only the
            // messages its own call caused.
            _communicator.Broadcasts.Clear();
            _communicator.Routed.Clear();
        }

        /// <summary>
        /// The error's name, else the names of the records found, in order.
        /// </summary>
        private static string Outcome(ResultTuple<ICollection<FileIngestionMetadataModel>> result)
        {
            // An empty result gives an empty string, and a failed call gives the error code name.
            return result.Error?.Code.Name ?? string.Join(",", result.Result.Select(m => m.Properties["Name"]));
        }

        private static string Text(Dictionary<string, string> properties)
        {
            // Keys are sorted ordinally, so capitals come before lower case, and two dictionaries
            // match even if their keys were added in a different order.
            return string.Join(",", properties.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
        }

        private FileIngestionStore FileStore()
        {
            // Wraps the same MetadataStore, so updates and rights checks act on this test's
            // collection and communicator.
            return new FileIngestionStore(null, _store, MongoFixture.Logger, new OrgModelAuthHelper());
        }

        private static AuthResult SignIn(string apiKey)
        {
            return new ApiKeyAuthHandler(MongoFixture.Logger).Authenticate(apiKey);
        }

        /// <summary>
        /// Percent-encodes '.', a leading '$' and '%' in keys: "a.b" becomes "a%2Eb", "$c" becomes
        /// "%24c" and "%2E" becomes "%252E". Reading back turns each key into the original again.
        /// </summary>
        [Fact]
        public void StoredKeysWithDotAndDollarAreEncodedAndRoundTrip()
        {
            var properties = new Dictionary<string, string> { ["a.b"] = "1", ["$c"] = "2", ["%2E"] = "3" };
            Add(A, "alpha.txt", 10, 0, properties: properties);

            var raw = _collection.Database.GetCollection<BsonDocument>("fileingestion").Find(FilterDefinition<BsonDocument>.Empty).Single();
            // Name comes last because Add puts it in after the given keys, and the stored document
            // keeps that order.
            Assert.Equal(new[] { "a%2Eb", "%24c", "%252E", "Name" }, raw["properties"].AsBsonDocument.Names);
            Assert.Equal(Text(properties), Text(_collection.Find(m => m.Id == A).Single().Properties));
            Assert.IsType<FileAvailableBroadcast>(Assert.Single(_communicator.Broadcasts));
            // One stored record gives exactly one broadcast and one audit message holding one
            // entry of subtype "Added".
            Assert.Equal("Added", Assert.Single(Assert.IsType<AuditAddRoutedMessage>(Assert.Single(_communicator.Routed)).Entries).SubType);
        }

        /// <summary>
        /// A null or empty group counts as "Default" (beta and gamma sit there with alpha). Group
        /// matching is case-sensitive, so "default" finds nothing.
        /// </summary>
        [Theory]
        [InlineData("Default", "public-gamma.txt,beta.CSV,alpha.txt")]
        [InlineData("Other", "delta.bin")]
        [InlineData("default", "")]
        public void ListFilesCountsRecordsWithoutGroupInDefaultGroupOnly(string group, string expected)
        {
            Seed();

            var result = _store.ListFiles(null, group, 0, 0, null, false, AllResources, out var total);

            Assert.Equal(expected, Outcome(result));
            // With no skip or take, the total equals the number of records returned.
            Assert.Equal(result.Result.Count, total);
        }

        /// <summary>
        /// The sort field name ignores case, and a take of 0 means no limit. Example: sorting "ID"
        /// descending gives C, B, A; skip 1 and take 1 then leave B. The total stays 3, the size of
        /// the Default group, whatever the paging.
        /// </summary>
        [Theory]
        [InlineData("id", false, 0, 0, "alpha.txt,beta.CSV,public-gamma.txt")]
        [InlineData("ID", true, 1, 1, "beta.CSV")]
        [InlineData("size", true, 0, 2, "beta.CSV,public-gamma.txt")]
        [InlineData("created", false, 2, 5, "public-gamma.txt")]
        [InlineData(null, false, 0, 2, "public-gamma.txt,beta.CSV")]
        public void ListFilesOrdersSkipsAndTakesButCountsAll(string orderBy, bool descending, int skip, int take, string expected)
        {
            Seed();

            var result = _store.ListFiles(null, "Default", skip, take, orderBy, descending, AllResources, out var total);

            Assert.Equal(expected, Outcome(result));
            Assert.Equal(3, total);
        }

        /// <summary>
        /// Keeps only the listed ids, in the default newest-first order. An empty list matches
        /// nothing, unlike null, which means no id filter. One malformed id makes the whole call
        /// fail with InvalidIdFormat.
        /// </summary>
        [Theory]
        [InlineData(new[] { A, C }, "public-gamma.txt,alpha.txt")]
        [InlineData(new string[0], "")]
        [InlineData(new[] { A, "not-an-id" }, "InvalidIdFormat")]
        public void ListFilesKeepsOnlyTheGivenIds(string[] ids, string expected)
        {
            Seed();

            Assert.Equal(expected, Outcome(_store.ListFiles(ids.ToList(), "Default", 0, 0, null, false, AllResources, out _)));
        }

        [Theory]
        [MemberData(nameof(Filters))]
        public void QueryFilesAppliesEachFilter(Query query, string expected)
        {
            Seed();
            // QueryFiles takes a list of property filters; null skips that filter entirely.
            var properties = query.Property == null ? null : new List<StringQueryEntry> { query.Property };

            var result = _store.QueryFiles(null, null, null, query.Workspace, query.Ids, query.Created, query.SizeMin, query.SizeMax,
                query.Path, query.Extension, query.Id, properties, AllResources, out var total);

            Assert.Equal(expected, Outcome(result));
            // On an error the total is 0.
            Assert.Equal(result.Result?.Count ?? 0, total);
        }

        /// <summary>
        /// Inserts 1001 records straight into the collection, so this test does not seed. A take
        /// that is missing, negative, 0 or above 1000 returns 1000 records. Skip 1000 leaves the
        /// last one. A negative skip fails. On success the total counts all 1001 records.
        /// </summary>
        [Theory]
        [InlineData(0, null, "1000")]
        [InlineData(0, -1, "1000")]
        [InlineData(0, 5000, "1000")]
        [InlineData(0, 0, "1000")]
        [InlineData(1000, 0, "1")]
        [InlineData(-1, null, "ValueCannotBeNegative")]
        public void QueryFilesClampsTakeAndRejectsNegativeSkip(int skip, int? take, string expected)
        {
            _collection.InsertMany(Enumerable.Range(0, 1001).Select(i => new FileIngestionMetadataModel("/p", new FileIngestionMetadata
            {
                Id = ObjectId.GenerateNewId().ToString(),
                Properties = new Dictionary<string, string> { ["Name"] = "f" + i }
            })));

            var result = _store.QueryFiles(null, skip, take, null, null, null, null, null, null, null, null, null, AllResources, out var total);

            Assert.Equal(expected, result.Error?.Code.Name ?? result.Result.Count.ToString());
            Assert.Equal(result.HasError ? 0 : 1001, total);
        }

        /// <summary>
        /// Uses real sign-in results in place of AllResources. The restricted key sees only gamma
        /// and beta, still newest first.
        /// </summary>
        [Theory]
        [InlineData("full-access-key", All)]
        [InlineData("restricted-key", "public-gamma.txt,beta.CSV")]
        public void QueryFilesSeesOnlyTheCallersResources(string apiKey, string expected)
        {
            Seed();

            var result = FileStore().QueryFiles(null, null, null, null, null, null, null, null, null, null, null, null, SignIn(apiKey), out _);

            Assert.Equal(expected, Outcome(result));
        }

        /// <summary>
        /// Merging (replace false) keeps alpha's old properties and adds x.y. Replacing drops them
        /// but still keeps Name. A null workspace keeps the old one, and a named workspace moves
        /// the record there. Either way the revision goes from 0 to 1, the timestamp moves forward,
        /// and one FileUpdated broadcast is sent.
        /// </summary>
        [Theory]
        [InlineData(false, null, "Color=Red,Name=alpha.txt,dot.key$=v1,x.y=1", "ws-default")]
        [InlineData(true, "ws-lab", "Name=alpha.txt,x.y=1", "ws-lab")]
        public void UpdateMergesOrReplacesAndRaisesRevisionAndTimestamp(bool replace, string workspace, string expected, string expectedWorkspace)
        {
            Seed();
            // Starts a second back, so an update timestamp that equals the current time to the
            // clock's precision still counts as later.
            var before = DateTime.UtcNow.AddSeconds(-1);

            var result = FileStore().UpdateMetadataProperties(A, "Default", replace, new Dictionary<string, string> { ["x.y"] = "1" }, null,
                workspace, null, SignIn("full-access-key"));

            Assert.Null(result.Error);
            var stored = _collection.Find(m => m.Id == A).Single();
            Assert.Equal(expected, Text(stored.Properties));
            Assert.Equal(expectedWorkspace, stored.Workspace);
            Assert.Equal(1, stored.MetaDataRevision);
            Assert.True(stored.LastUpdatedTimestamp > before);
            Assert.Equal(expected, Text(result.Result.Properties));
            Assert.IsType<FileUpdatedBroadcast>(Assert.Single(_communicator.Broadcasts));
        }

        /// <summary>
        /// The seeded revision is 0. An expected revision of 0 lets the update through and raises
        /// it to 1; an expected revision of 3 is rejected and leaves the revision at 0.
        /// </summary>
        [Theory]
        [InlineData(0, null, 1)]
        [InlineData(3, "MetadataRevisionMismatch", 0)]
        public void UpdateHappensOnlyAtTheExpectedRevision(int expectedRevision, string error, int storedRevision)
        {
            Seed();

            var result = FileStore().UpdateMetadataProperties(A, "Default", false, new Dictionary<string, string> { ["k"] = "v" }, expectedRevision,
                null, null, SignIn("full-access-key"));

            Assert.Equal(error, result.Error?.Code.Name);
            Assert.Equal(storedRevision, _collection.Find(m => m.Id == A).Single().MetaDataRevision);
        }

        /// <summary>
        /// Inserts a record with no Name property directly, bypassing Add; an update that supplies
        /// Name succeeds and merges it with the old Color.
        /// </summary>
        [Fact]
        public void UpdateNamesAFileStoredWithoutName()
        {
            _collection.InsertOne(new FileIngestionMetadataModel("/p", new FileIngestionMetadata
            {
                Id = A, Workspace = "ws-default", ServiceGroup = "Default", Properties = new Dictionary<string, string> { ["Color"] = "red" }
            }));

            var result = FileStore().UpdateMetadataProperties(A, "Default", false, new Dictionary<string, string> { ["Name"] = "named.txt" }, null,
                null, null, SignIn("full-access-key"));

            Assert.Null(result.Error);
            Assert.Equal("Color=red,Name=named.txt", Text(result.Result.Properties));
        }

        /// <summary>
        /// A key without rights to alpha's workspace, a disabled target workspace and an unknown
        /// one each fail with their own code and leave the revision at 0.
        /// </summary>
        [Theory]
        [InlineData("restricted-key", null, "Unauthorized")]
        [InlineData("full-access-key", "ws-archived", "WorkspaceDisabled")]
        [InlineData("full-access-key", "ws-unknown", "UnknownWorkspace")]
        public void UpdateIsRefusedWithoutRightsOrUsableWorkspace(string apiKey, string workspace, string error)
        {
            Seed();

            var result = FileStore().UpdateMetadataProperties(A, "Default", false, new Dictionary<string, string> { ["k"] = "v" }, null,
                workspace, null, SignIn(apiKey));

            Assert.Equal(error, result.Error?.Code.Name);
            Assert.Equal(0, _collection.Find(m => m.Id == A).Single().MetaDataRevision);
        }

        /// <summary>
        /// Deletion is all or nothing. With one malformed id it fails with InvalidIdFormat, and all
        /// four records stay, including the valid A.
        /// </summary>
        [Theory]
        [InlineData(new[] { A, B }, null, "delta.bin,public-gamma.txt")]
        [InlineData(new[] { A, "not-an-id" }, "InvalidIdFormat", All)]
        public void DeleteRemovesTheGivenIdsOrNothing(string[] ids, string error, string remaining)
        {
            Seed();

            Assert.Equal(error, _store.DeleteMetadata(ids)?.Code.Name);
            Assert.Equal(remaining, Outcome(_store.QueryFiles(null, null, null, null, null, null, null, null, null, null, null, null, AllResources, out _)));
        }
    }
}
