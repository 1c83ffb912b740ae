/*
 * Keeps the file metadata collection in MongoDB at schema version 6 through numbered migration
 * steps. The constructor maps versions 0 to 5 to step methods, and each step changes the stored
 * documents (or nothing) and returns the version it brings the data to. Versions are kept as an
 * append-only log in a separate collection. UpdateVersion inserts a timestamped entry, and
 * GetCurrentVersion reads the newest one. HandleDowngrade renames the metadata collection to a
 * backup name and then records the latest version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.Amqp;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.FileIngestion
{
    public class MigrationManager : DataMigrationManager
    {
        /// <summary>
        /// Must stay one above the highest key in _migrations, since RunMigrationFive returns 6.
        /// </summary>
        public override int LatestVersion => 6;

        private readonly string _metadataCollectionName;
        private readonly string _whitelistedApiKey;
        private readonly IMongoDatabase _database;
        private readonly IMongoCollection<DataVersionModel> _dataVersionCollection;
        private readonly IUserServicesFacadeFactory _userServicesFacadeFactory;
        private readonly IAmqpServiceCommunicator _amqpServiceCommunicator;
        private readonly IMongoCollection<BsonDocument> _fileIngestionMetadataCollection;
        /// <summary>
        /// Maps a stored version to the step that upgrades it from that version.
        /// </summary>
        private Dictionary<int, Func<int>> _migrations;

        public MigrationManager(IMongoDatabase database, string metadataCollectionName, string dataVersionCollectionName, IAmqpServiceCommunicator amqpServiceCommunicator, IUserServicesFacadeFactory userServicesFacadeFactory, string whitelistedApiKey)
        {
            _amqpServiceCommunicator = amqpServiceCommunicator;
            _database = database;
            _metadataCollectionName = metadataCollectionName;
            _dataVersionCollection = _database.GetCollection<DataVersionModel>(dataVersionCollectionName);
            _fileIngestionMetadataCollection = _database.GetCollection<BsonDocument>(_metadataCollectionName);
            _userServicesFacadeFactory = userServicesFacadeFactory;
            _whitelistedApiKey = whitelistedApiKey;

            _migrations = new Dictionary<int, Func<int>>
            {
                {0, RunMigrationZero},
                {1, RunMigrationOne},
                {2, RunMigrationTwo},
                {3, RunMigrationThree},
                {4, RunMigrationFour},
                {5, RunMigrationFive}
            };
        }

        public override int GetCurrentVersion()
        {
            var filter = Builders<DataVersionModel>.Filter.Empty;
            // Every version entry is read and sorted in memory, so the newest Timestamp wins
            // whatever the insertion order; for entries (3, 10:00) and (5, 11:00) the result is 5.
            var result = _dataVersionCollection.Find(filter).ToEnumerable().OrderByDescending(t => t.Timestamp).FirstOrDefault();
            if (result == null)
            {
                // An empty log counts as version 0, so every step from RunMigrationZero onward
                // applies.
                return 0;
            }

            return result.Version;
        }

        public override void UpdateVersion(int version)
        {
            // A new entry is inserted on each call rather than one being updated, so the full
            // version history stays in the collection.
            var entry = new DataVersionModel
            {
                Id = ObjectId.GenerateNewId().ToString(),
                Timestamp = DateTime.UtcNow,
                Version = version
            };

            _dataVersionCollection.InsertOne(entry);
        }

        public override Func<int> GetMigration(int version)
        {
            if (!_migrations.TryGetValue(version, out var migration))
            {
                // Versions without a step, such as 6 or any negative number, yield null.
                return null;
            }

            return migration;
        }

        public override void HandleDowngrade()
        {
            BackupCollection(_metadataCollectionName);
            // Recording LatestVersion after the rename makes GetCurrentVersion return 6 from then
            // on.
            UpdateVersion(LatestVersion);
        }

        private void BackupCollection(string collectionName)
        {
            var filter = Builders<BsonDocument>.Filter.Eq("name", collectionName);

            // The rename runs only when a collection with exactly that name exists, so a missing
            // collection is left alone. The backup name appends the default string form of the
            // current UTC time.
            if (_database.ListCollections(new ListCollectionsOptions { Filter = filter }).ToEnumerable().Any())
            {
                _database.RenameCollection(collectionName, $"{collectionName}_backup_{DateTime.UtcNow}");
            }
        }

        private int RunMigrationZero()
        {
            // No data change is made at this version; the step only advances to 1.
            return 1;
        }

        private int RunMigrationOne()
        {
            var filter = Builders<BsonDocument>.Filter.Empty;
            var update = new List<UpdateDefinition<BsonDocument>>
            {
                Builders<BsonDocument>.Update.Rename("Path", "path"),
                Builders<BsonDocument>.Update.Rename("Size", "size"),
                Builders<BsonDocument>.Update.Rename("Created", "created"),
                Builders<BsonDocument>.Update.Rename("Properties", "properties")
            };

            // A single UpdateMany renames the capitalized fields in every document. A document
            // lacking one of these fields is left unchanged for that field.
            _fileIngestionMetadataCollection.UpdateMany(filter, Builders<BsonDocument>.Update.Combine(update));

            return 2; // Next migration version after this one.
        }

        private int RunMigrationTwo()
        {
            return 3;
        }

        private int RunMigrationThree()
        {
            // Every document gets revision 1, overwriting any revision it already had.
            var update = Builders<BsonDocument>.Update.Set("metaDataRevision", 1);
            var filter = Builders<BsonDocument>.Filter.Empty;

            _fileIngestionMetadataCollection.UpdateMany(filter, update);

            return 4;
        }

        private int RunMigrationFour()
        {
            // Wait blocks the calling thread until the async step ends, and a failure surfaces as
            // an AggregateException.
            RunMigrationFourAsync(_fileIngestionMetadataCollection, _amqpServiceCommunicator).Wait();
            return 5;
        }

        private static async Task RunMigrationFourAsync(IMongoCollection<BsonDocument> metadataCollection, IAmqpServiceCommunicator amqpServiceCommunicator)
        {
            var bulkSetSizeToInt64 = new List<WriteModel<BsonDocument>>();
            var allRecordsFilter = Builders<BsonDocument>.Filter.Empty;
            // Each document is read once. A document whose size is not Int32 gets no write but
            // still produces an audit entry.
            await metadataCollection.Find(allRecordsFilter).ForEachAsync(bsonDoc => {
                var id = bsonDoc.GetValue("_id").AsObjectId;
                long sizeAsInt64;
                var sizeValue = bsonDoc.GetValue("size");
                if (sizeValue.IsInt32) {
                    sizeAsInt64 = sizeValue.AsInt32;

                    // The batch list is touched only under its lock. Once it reaches 1000 updates
                    // it is written as an unordered bulk write and cleared, which keeps each write
                    // bounded.
                    lock (bulkSetSizeToInt64)
                    {
                        bulkSetSizeToInt64.Add(new UpdateOneModel<BsonDocument>(
                            Builders<BsonDocument>.Filter.Eq("_id", id),
                            Builders<BsonDocument>.Update.Set("size", sizeAsInt64)));

                        if (bulkSetSizeToInt64.Count == 1000)
                        {
                            metadataCollection.BulkWrite(bulkSetSizeToInt64, new BulkWriteOptions { IsOrdered = false });
                            bulkSetSizeToInt64.Clear();
                        }
                    }
                } else {
                    sizeAsInt64 = sizeValue.AsInt64;
                }

                // Size falls back to -1 when the value does not fit an int; for example,
                // 3,000,000,000 bytes gives Size -1 and Size64 3,000,000,000.
                var fileMetadata = new FileIngestionMetadata
                {
                    Id = id.ToString(),
                    Size = sizeAsInt64 < int.MinValue || sizeAsInt64 > int.MaxValue ? -1 : (int)sizeAsInt64,
                    Created = bsonDoc.GetValue("created").ToUniversalTime(),
                    ServiceGroup = bsonDoc.GetValue("serviceGroup").AsString,
                    Size64 = sizeAsInt64,
                    Properties = ConvertDictionary(bsonDoc.GetValue("properties").AsBsonDocument.ToDictionary()),
                    MetaDataRevision = bsonDoc.GetValue("metaDataRevision").AsInt32
                };

                // Every record is reported to the audit trail as Added, with an empty entity.
                amqpServiceCommunicator.AddToAuditTrail(FileIngestionService.EmptyEntity, fileMetadata, FileIngestionService.AuditMessageFileIngestionSubTypes.Added);
            }).ConfigureAwait(false);

            // Writes the last partial batch; for example, 2,500 Int32 sizes produce writes of 1000
            // and 1000 inside the loop and then 500 here.
            if (bulkSetSizeToInt64.Any())
            {
                metadataCollection.BulkWrite(bulkSetSizeToInt64, new BulkWriteOptions { IsOrdered = false });
            }
        }

        private int RunMigrationFive()
        {
            // Add workspace field to metadata records missing it
            var filter = Builders<BsonDocument>.Filter.Or(
                Builders<BsonDocument>.Filter.Eq("workspace", BsonNull.Value),
                Builders<BsonDocument>.Filter.Eq("workspace", "default"));
            // The global default workspace is looked up once through a facade with a long
            // wait-and-retry policy, using the configured API key. Its Id then replaces workspace
            // values that are null, missing or "default".
            var defaultWorkspace = _userServicesFacadeFactory.CreateWithLongWaitAndRetryPolicy().GetGlobalDefaultWorkspace(_whitelistedApiKey);
            _fileIngestionMetadataCollection.UpdateMany(
                filter,
                Builders<BsonDocument>.Update.Set("workspace", defaultWorkspace.Id));

            return 6;
        }

        /// <summary>
        /// The C# MongoDB driver does not decode the '.' characters so we need to do this before transmitting the metadata
        /// </summary>
        /// <param name="propertiesRaw">The backend metadata already retrieved from MongoDB.</param>
        /// <returns>A new dictionary with the keys correctly decoded.</returns>
        private static Dictionary<string, string> ConvertDictionary(Dictionary<string, object> propertiesRaw)
        {
            var properties = new Dictionary<string, string>();
            foreach (var item in propertiesRaw)
            {
                // Each key is decoded with DecodeMongoKey and each value is turned into a string.
                // Two raw keys that decode to the same key make Add throw.
                properties.Add(item.Key.DecodeMongoKey(), item.Value.ToString());
            }

            return properties;
        }
    }
}
