// Stand-in for a MongoDB server: console entry point, written for this project's tests and local runs.
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace NationalInstruments.Skyline.Stubs.MongoServer
{
    internal static class Program
    {
        /// <summary>Serves on 127.0.0.1 at the port given as first argument, else MONGO_STUB_PORT, else 27017, until Ctrl+C or SIGTERM.</summary>
        private static int Main(string[] args)
        {
            string text = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("MONGO_STUB_PORT");
            int port = 27017;
            if (!string.IsNullOrEmpty(text) && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port > 65535))
            {
                Console.Error.WriteLine("Invalid port: " + text);
                return 2;
            }
            using var stopped = new ManualResetEventSlim();
            Action<PosixSignalContext> stop = context =>
            {
                context.Cancel = true;
                stopped.Set();
            };
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            using var server = new MongoServer(port);
            try
            {
                server.Start();
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("Cannot listen on 127.0.0.1:" + port + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:" + server.Port);
            stopped.Wait();
            return 0;
        }
    }
}
