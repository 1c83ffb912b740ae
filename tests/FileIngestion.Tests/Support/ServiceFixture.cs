using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.Stubs.MongoServer;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests.Support
{
    /// <summary>
    /// One MongoDB stand-in, one running service (auth checks on) and one bus client, shared by the
    /// tests of the "Service" collection.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public ServiceFixture()
        {
            Mongo = new MongoServer(0);
            Mongo.Start();
            Service = new ServiceProcess(Mongo.Port);
            Bus = new BusClient();
        }

        public MongoServer Mongo { get; }

        internal ServiceProcess Service { get; }

        internal BusClient Bus { get; }

        /// <summary>
        /// Another service process on the same MongoDB stand-in.
        /// </summary>
        internal ServiceProcess StartService(Dictionary<string, string> settings = null, Dictionary<string, string> environment = null)
        {
            return new ServiceProcess(Mongo.Port, settings, environment);
        }

        public void Dispose()
        {
            Bus.Dispose();
            Service.Dispose();
            Mongo.Dispose();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
