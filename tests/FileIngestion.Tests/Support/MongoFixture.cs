using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Logging;
using NationalInstruments.Skyline.Stubs.MongoServer;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests.Support
{
    /// <summary>
    /// One in-process MongoDB stand-in on a free port, shared by the tests of the "Mongo"
    /// collection; each test takes a database of its own.
    /// </summary>
    public sealed class MongoFixture : IDisposable
    {
        public MongoFixture()
        {
            Server = new MongoServer(0);
            Server.Start();
            var section = new Dictionary<string, string>
            {
                ["Mongo.ConnectionString"] = $"mongodb://127.0.0.1:{Server.Port}/?serverSelectionTimeoutMS=5000"
            };
            var settings = new MongoConnectionSettings(section, null, null, "unused", Logger);
            Client = new MongoClient(settings.ConnectionString);
        }

        public static ITraceLogger Logger { get; } = new ConsoleTraceLogger("tests");

        public MongoServer Server { get; }

        public MongoClient Client { get; }

        /// <summary>
        /// The service registers this serializer once per process, before any collection is opened.
        /// A module initializer runs once, when the test assembly loads, so every test of this
        /// process (of this collection or not) sees Dictionary&lt;string, string&gt; through it.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterKeyEncodingSerializer()
        {
            BsonSerializer.RegisterSerializer(typeof(Dictionary<string, string>), new KeyEncodingDictionarySerializer<string>());
        }

        public IMongoDatabase NewDatabase()
        {
            return Client.GetDatabase("t" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("Mongo")]
    public class MongoCollection : ICollectionFixture<MongoFixture>
    {
    }

    /// <summary>
    /// Records what the stores publish (broadcasts and audit-trail entries) instead of sending it.
    /// </summary>
    internal sealed class RecordingCommunicator : IAmqpServiceCommunicator
    {
        public List<RoutedMessage> Routed { get; } = new List<RoutedMessage>();

        public List<BroadcastMessage> Broadcasts { get; } = new List<BroadcastMessage>();

        public void PublishRouted(RoutedMessage message)
        {
            Routed.Add(message);
        }

        public void PublishGenericResponse(RoutedMessage message, Error error = null)
        {
        }

        public void PublishResponse(ResponseMessage message)
        {
        }

        public void PublishBroadcast(BroadcastMessage message)
        {
            Broadcasts.Add(message);
        }

        public void RegisterWorkCallbackForMessage(Type messageType, Action<GenericMessage> callback)
        {
        }

        public void RegisterInstanceCallbackForMessage(Type messageType, Action<GenericMessage> callback)
        {
        }
    }
}
