using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NationalInstruments.Skyline.FileIngestion.Tests.Support
{
    /// <summary>
    /// The S3 stand-in (stubs/s3, installed by `npm ci` there) on a free port with the given buckets.
    /// </summary>
    internal sealed class S3StandIn : IDisposable
    {
        private readonly Process _process;

        public S3StandIn(params string[] buckets)
        {
            Port = ServiceProcess.FreePort();
            Folder = Path.Combine(Path.GetTempPath(), "s3-" + Guid.NewGuid().ToString("N"));
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "s3")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            var start = new ProcessStartInfo("node", Path.Combine(root, "stubs", "s3", "start.js"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.Environment["S3_STUB_PORT"] = Port.ToString();
            start.Environment["S3_STUB_DIR"] = Folder;
            start.Environment["S3_STUB_BUCKETS"] = string.Join(",", buckets);
            _process = Process.Start(start);
            var line = _process.StandardOutput.ReadLine();
            if (line == null || !line.Contains("listening"))
            {
                throw new InvalidOperationException("The S3 stand-in did not start: " + _process.StandardError.ReadToEnd());
            }
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}";

        /// <summary>
        /// Where the stand-in keeps its buckets.
        /// </summary>
        public string Folder { get; }

        public void Dispose()
        {
            _process.Kill(true);
            _process.WaitForExit();
            Thread.Sleep(100);
            Directory.Delete(Folder, true);
        }
    }
}
