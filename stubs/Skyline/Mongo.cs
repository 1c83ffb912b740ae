// Stand-in for the framework's MongoDB helpers: connection settings, connection test, key
// encoding for dictionary fields, and data migrations.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    /// The MongoDB connection from a settings section: "Mongo.ConnectionString" when given, else
    /// "Mongo.Host", "Mongo.Port", "Mongo.User", "Mongo.Password"; the database from "Mongo.Database".
    /// </summary>
    public class MongoConnectionSettings
    {
        public MongoConnectionSettings(Dictionary<string, string> section, string defaultUser, string defaultPassword, string defaultDatabase, ITraceLogger traceLogger)
        {
            Database = ConfigurationManagerService.GetValue(section, "Mongo.Database", defaultDatabase);
            var connectionString = ConfigurationManagerService.GetValue(section, "Mongo.ConnectionString", string.Empty);
            if (!string.IsNullOrEmpty(connectionString))
            {
                ConnectionString = connectionString;
                return;
            }

            var host = ConfigurationManagerService.GetValue(section, "Mongo.Host", "localhost");
            var port = ConfigurationManagerService.GetValue(section, "Mongo.Port", 27017);
            var user = ConfigurationManagerService.GetValue(section, "Mongo.User", defaultUser);
            var password = ConfigurationManagerService.GetValue(section, "Mongo.Password", defaultPassword);
            if (string.IsNullOrEmpty(host) || port <= 0)
            {
                traceLogger.Error("Invalid MongoDB host or port.");
                return;
            }

            var builder = new MongoUrlBuilder { Server = new MongoServerAddress(host, port), DatabaseName = Database };
            if (!string.IsNullOrEmpty(user))
            {
                builder.Username = user;
                builder.Password = password;
            }

            ConnectionString = builder.ToString();
        }

        public string ConnectionString { get; }

        public string Database { get; }
    }

    public static class MongoDatabaseExtensions
    {
        /// <summary>
        /// Reads from the collection; throws TimeoutException when the server cannot be reached.
        /// </summary>
        public static void TestConnection(this IMongoDatabase database, string collectionName)
        {
            database.GetCollection<BsonDocument>(collectionName).Find(FilterDefinition<BsonDocument>.Empty).Limit(1).FirstOrDefault();
        }
    }

    public static class MongoKeyExtensions
    {
        /// <summary>
        /// Reverses EncodeKeyForMongo.
        /// </summary>
        public static string DecodeMongoKey(this string key)
        {
            return key == null ? null : Regex.Replace(key, "%(25|2E|24)", match => match.Value switch
            {
                "%2E" => ".",
                "%24" => "$",
                _ => "%",
            });
        }
    }

    /// <summary>
    /// Stores a string-keyed dictionary as a document whose keys have '.' and '$' (and the escape '%') encoded.
    /// </summary>
    public class KeyEncodingDictionarySerializer<TValue> : SerializerBase<Dictionary<string, TValue>>, IBsonDictionarySerializer
    {
        private readonly IBsonSerializer<TValue> _valueSerializer = BsonSerializer.LookupSerializer<TValue>();

        public DictionaryRepresentation DictionaryRepresentation => DictionaryRepresentation.Document;

        public IBsonSerializer KeySerializer => new StringSerializer();

        public IBsonSerializer ValueSerializer => _valueSerializer;

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, Dictionary<string, TValue> value)
        {
            var writer = context.Writer;
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteStartDocument();
            foreach (var pair in value)
            {
                writer.WriteName(Extensions.StringExtensions.EncodeKeyForMongo(pair.Key));
                _valueSerializer.Serialize(context, pair.Value);
            }

            writer.WriteEndDocument();
        }

        public override Dictionary<string, TValue> Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            var reader = context.Reader;
            if (reader.GetCurrentBsonType() == BsonType.Null)
            {
                reader.ReadNull();
                return null;
            }

            var result = new Dictionary<string, TValue>();
            reader.ReadStartDocument();
            while (reader.ReadBsonType() != BsonType.EndOfDocument)
            {
                var key = reader.ReadName(Utf8NameDecoder.Instance).DecodeMongoKey();
                result[key] = _valueSerializer.Deserialize(context);
            }

            reader.ReadEndDocument();
            return result;
        }
    }

    /// <summary>
    /// One recorded data version.
    /// </summary>
    public class DataVersionModel
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        public DateTime Timestamp { get; set; }

        public int Version { get; set; }
    }

    /// <summary>
    /// Brings stored data up to LatestVersion one step at a time, recording each version reached;
    /// data of a newer version is handed to HandleDowngrade.
    /// </summary>
    public abstract class DataMigrationManager
    {
        /// <summary>
        /// Raised with the version reached and the latest version after each step.
        /// </summary>
        public event Action<int, int> VersionUpdated;

        public abstract int LatestVersion { get; }

        public abstract int GetCurrentVersion();

        public abstract void UpdateVersion(int version);

        public abstract Func<int> GetMigration(int version);

        public abstract void HandleDowngrade();

        public void Migrate()
        {
            var version = GetCurrentVersion();
            if (version > LatestVersion)
            {
                HandleDowngrade();
                return;
            }

            while (version < LatestVersion)
            {
                var migration = GetMigration(version);
                if (migration == null)
                {
                    throw new InvalidOperationException($"No data migration from version {version}.");
                }

                version = migration();
                UpdateVersion(version);
                VersionUpdated?.Invoke(version, LatestVersion);
            }
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Encodes '%', '.' and '$' so the key can be a MongoDB field name and a dotted path segment.
        /// </summary>
        public static string EncodeKeyForMongo(this string key)
        {
            return key?.Replace("%", "%25").Replace(".", "%2E").Replace("$", "%24");
        }

        public static bool EqualsIgnoringCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
