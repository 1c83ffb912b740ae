// Stand-in for the service host: composes the plug-ins beside it with MEF, supplies the shutdown
// event, runs the service whose Option matches the command line (e.g. -fi) until Ctrl+C or
// SIGTERM, then shuts it down and disposes it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.Stubs.ServiceHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var option = args.FirstOrDefault() ?? "-fi";
            var shutdownEvent = new ManualResetEvent(false);
            using var catalog = new DirectoryCatalog(AppContext.BaseDirectory, "NationalInstruments.Skyline.*.dll");
            using var container = new CompositionContainer(catalog);
            container.ComposeExportedValue(shutdownEvent);

            var export = container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .FirstOrDefault(e => e.Metadata.TryGetValue("Option", out var value) && (string)value == option);
            if (export == null)
            {
                Console.Error.WriteLine($"No service answers to {option}.");
                return 2;
            }

            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                shutdownEvent.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                shutdownEvent.Set();
            });

            var service = export.Value;
            Console.WriteLine(service.IsLive ? $"{export.Metadata["ServiceName"]} is live." : $"{export.Metadata["ServiceName"]} did not go live.");
            shutdownEvent.WaitOne();
            service.Dispose();
            Console.WriteLine("Stopped.");
            return 0;
        }
    }
}
