/*
 * Tests how MigrationManager upgrades a file metadata collection in steps and records each version
 * it reaches in a second collection. Each test writes raw BsonDocuments, and sometimes version
 * records, into its own database. It then runs Migrate on a new manager and checks the document
 * shapes, the stored versions and the messages captured by the recording communicator. One test
 * checks the migrated data by reading it back through MetadataStore. The last test starts the
 * whole service process against the fixture's server and checks the indexes and version it leaves
 * behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.FileIngestion.Store;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// MigrationManager against the MongoDB stand-in, each test on a database of its own.
    /// </summary>
    [Collection("Mongo")]
    public class MigrationTests
    {
        private readonly MongoFixture _fixture;
        private readonly IMongoDatabase _database;
        private readonly RecordingCommunicator _communicator = new RecordingCommunicator();

        public MigrationTests(MongoFixture fixture)
        {
            _fixture = fixture;
            _database = fixture.NewDatabase();
        }

        /// <summary>
        /// Untyped view of the metadata collection, so tests can write old field names and check
        /// raw field names and BSON types.
        /// </summary>
        private IMongoCollection<BsonDocument> Metadata => _database.GetCollection<BsonDocument>("fileingestion");

        private IMongoCollection<DataVersionModel> Versions => _database.GetCollection<DataVersionModel>("dataversion");

        /// <summary>
        /// A new manager each time, so GetCurrentVersion reads what is stored, not state left from
        /// an earlier Migrate.
        /// </summary>
        private MigrationManager Manager()
        {
            return new MigrationManager(_database, "fileingestion", "dataversion", _communicator,
                new UserServicesFacadeFactory(MongoFixture.Logger), "service-key");
        }

        private List<int> RecordedVersions()
        {
            // Version numbers of every version record, in the order the server returns them.
            return Versions.Find(FilterDefinition<DataVersionModel>.Empty).ToList().Select(v => v.Version).ToList();
        }

        /// <summary>
        /// With nothing stored, Migrate runs every step and writes one version record per step, 1
        /// through 6.
        /// </summary>
        [Fact]
        public void EmptyDatabaseRecordsEachStepUpToSix()
        {
            var manager = Manager();

            manager.Migrate();

            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, RecordedVersions());
            Assert.Equal(6, Manager().GetCurrentVersion());
        }

        [Fact]
        public void OldShapeDocumentsReachTheCurrentShape()
        {
            // The documents have capitalised field names, a size stored both as Int32 and as
            // Int64, a missing workspace, a workspace of "default", and an encoded property key
            // "x%2Ey".
            var created = new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            Metadata.InsertMany(new[]
            {
                new BsonDocument { { "Path", "/a" }, { "Size", 5 }, { "Created", created }, { "serviceGroup", "Default" },
                    { "Properties", new BsonDocument { { "Name", "a.txt" }, { "x%2Ey", "1" } } } },
                new BsonDocument { { "Path", "/b" }, { "Size", 6_000_000_000L }, { "Created", created }, { "serviceGroup", "Default" },
                    { "Properties", new BsonDocument("Name", "b.txt") }, { "workspace", "default" } },
                new BsonDocument { { "Path", "/c" }, { "Size", 7 }, { "Created", created }, { "serviceGroup", "Default" },
                    { "Properties", new BsonDocument("Name", "c.txt") }, { "workspace", "ws-lab" } },
            });

            Manager().Migrate();

            var documents = Metadata.Find(FilterDefinition<BsonDocument>.Empty).ToList();
            // After migration every document has exactly these eight fields, in lower camel case,
            // with nothing extra.
            Assert.All(documents, d => Assert.Equal(new[] { "_id", "created", "metaDataRevision", "path", "properties", "serviceGroup", "size", "workspace" },
                d.Names.OrderBy(n => n, StringComparer.Ordinal)));
            Assert.All(documents, d => Assert.Equal(BsonType.Int64, d["size"].BsonType));
            Assert.All(documents, d => Assert.Equal(1, d["metaDataRevision"].AsInt32));
            // Both a missing workspace and "default" become "ws-default"; "ws-lab" is kept.
            Assert.Equal(new[] { "ws-default", "ws-default", "ws-lab" }, documents.Select(d => d["workspace"].AsString));
            // Reading through MetadataStore checks that migrated documents fit the typed model:
            // all sizes come back, and the encoded key decodes to "x.y".
            var listed = new MetadataStore(_communicator, _database.GetCollection<FileIngestionMetadataModel>("fileingestion"), MongoFixture.Logger)
                .ListFiles(null, "Default", 0, 0, "id", false, new[] { new ResourceId("*", "*") }, out _);
            Assert.Equal(new[] { 5L, 6_000_000_000L, 7L }, listed.Result.Select(m => m.Size));
            Assert.Equal("1", listed.Result.First().Properties["x.y"]);
            var audited = _communicator.Routed.Cast<AuditAddRoutedMessage>().SelectMany(m => m.Entries).ToList();
            // Migration sends one audit entry per document, whose Detail is the decoded properties
            // as JSON.
            Assert.Equal(new[] { "{\"Name\":\"a.txt\",\"x.y\":\"1\"}", "{\"Name\":\"b.txt\"}", "{\"Name\":\"c.txt\"}" }, audited.Select(a => a.Detail));
        }

        /// <summary>
        /// With version 5 already stored, only step 6 runs. It adds the default workspace, but
        /// leaves the Int32 size and revision 4 untouched, since earlier steps set those. Only the
        /// 6 is added to the version records.
        /// </summary>
        [Fact]
        public void StoredVersionRunsOnlyTheLaterSteps()
        {
            Versions.InsertOne(new DataVersionModel { Id = ObjectId.GenerateNewId().ToString(), Timestamp = DateTime.UtcNow, Version = 5 });
            Metadata.InsertOne(new BsonDocument { { "path", "/a" }, { "size", 5 }, { "metaDataRevision", 4 } });

            Manager().Migrate();

            var document = Metadata.Find(FilterDefinition<BsonDocument>.Empty).Single();
            Assert.Equal("ws-default", document["workspace"].AsString);
            Assert.Equal(4, document["metaDataRevision"].AsInt32);
            Assert.Equal(BsonType.Int32, document["size"].BsonType);
            Assert.Equal(new[] { 5, 6 }, RecordedVersions());
        }

        /// <summary>
        /// A stored version above 6 moves the whole collection to a name starting
        /// "fileingestion_backup_", with its one document. The original name is gone, and the
        /// current version then reads 6.
        /// </summary>
        [Fact]
        public void NewerStoredVersionBacksUpTheMetadata()
        {
            Versions.InsertOne(new DataVersionModel { Id = ObjectId.GenerateNewId().ToString(), Timestamp = DateTime.UtcNow.AddMinutes(-1), Version = 7 });
            Metadata.InsertOne(new BsonDocument("path", "/a"));

            Manager().Migrate();

            var names = _database.ListCollectionNames().ToList();
            Assert.DoesNotContain("fileingestion", names);
            var backup = Assert.Single(names, n => n.StartsWith("fileingestion_backup_", StringComparison.Ordinal));
            Assert.Equal(1, _database.GetCollection<BsonDocument>(backup).CountDocuments(FilterDefinition<BsonDocument>.Empty));
            Assert.Equal(6, Manager().GetCurrentVersion());
        }

        /// <summary>
        /// Starts the real service against the fixture's server. If it is not live, the assertion
        /// message shows the service output.
        /// </summary>
        [Fact]
        public void ServiceStartMigratesAndCreatesItsIndexes()
        {
            using var service = new ServiceProcess(_fixture.Server.Port);
            Assert.True(service.IsLive, service.Output);

            var database = _fixture.Client.GetDatabase(service.Group);
            var indexes = database.GetCollection<BsonDocument>("fileingestion").Indexes.List().ToList();
            // Exactly five indexes, in this order. The last one, on properties.Name, has collation
            // strength 1, so comparisons on it ignore case and diacritics.
            Assert.Equal(new[] { "{ \"_id\" : 1 }", "{ \"workspace\" : 1 }", "{ \"created\" : 1 }", "{ \"size\" : 1 }", "{ \"properties.Name\" : 1 }" },
                indexes.Select(i => i["key"].ToJson()));
            Assert.Equal(1, indexes.Last()["collation"]["strength"].ToInt32());
            Assert.Equal(6, database.GetCollection<DataVersionModel>("dataversion").Find(FilterDefinition<DataVersionModel>.Empty).ToList().Max(v => v.Version));
        }
    }
}
