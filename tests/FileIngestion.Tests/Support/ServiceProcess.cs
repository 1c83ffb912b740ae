using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.FileIngestion.Tests.Support
{
    /// <summary>
    /// The service run by the host example in its own process, with its own settings file, data
    /// folder, database and service group (so its queues are its own).
    /// </summary>
    internal sealed class ServiceProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public ServiceProcess(int mongoPort, Dictionary<string, string> settings = null, Dictionary<string, string> environment = null)
        {
            Group = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Folder = Path.Combine(Path.GetTempPath(), "fi-" + Group);
            var configFolder = Path.Combine(Folder, "Config");
            Directory.CreateDirectory(configFolder);
            var section = new JObject
            {
                ["Mongo.ConnectionString"] = $"mongodb://127.0.0.1:{mongoPort}/?serverSelectionTimeoutMS=5000",
                ["Mongo.Database"] = Group,
                ["WhitelistedApiKey"] = "service-key"
            };
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                // Setting names that carry the service group are written with "{group}".
                section[setting.Key.Replace("{group}", Group)] = setting.Value;
            }

            File.WriteAllText(Path.Combine(configFolder, "FileIngestion.json"), new JObject { ["FileIngestion"] = section }.ToString());

            var start = new ProcessStartInfo("dotnet", $"\"{HostPath}\" -fi")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.Environment["SKYLINE_CONFIG_DIR"] = configFolder;
            start.Environment["SKYLINE_APP_DATA"] = Path.Combine(Folder, "data");
            start.Environment["SKYLINE_SERVICE_GROUP"] = Group;
            start.Environment["SKYLINE_HTTP_URL"] = HttpUrl = $"http://127.0.0.1:{FreePort()}/";
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                start.Environment[variable.Key] = variable.Value;
            }

            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (sender, e) => Append(e.Data);
            _process.ErrorDataReceived += (sender, e) => Append(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            IsLive = WaitForOutput("is live.", "did not go live.") == "is live.";
        }

        public string Group { get; }

        /// <summary>
        /// The queue shared by the service's instances.
        /// </summary>
        public string WorkQueue => "FileIngestion." + Group;

        public string Folder { get; }

        /// <summary>
        /// Where the service's HTTP API listens, e.g. "http://127.0.0.1:PORT/".
        /// </summary>
        public string HttpUrl { get; }

        public string DataFolder => Path.Combine(Folder, "data");

        public bool IsLive { get; }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        private static string HostPath
        {
            get
            {
                var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
                var root = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(root, "stubs", "ServiceHost")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
                }

                return Path.Combine(root, "stubs", "ServiceHost", "bin", configuration, "net10.0", "ServiceHost.dll");
            }
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string WaitForOutput(params string[] texts)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            lock (_output)
            {
                while (DateTime.UtcNow < deadline && !_process.HasExited)
                {
                    foreach (var text in texts)
                    {
                        if (_output.ToString().Contains(text))
                        {
                            return text;
                        }
                    }

                    Monitor.Wait(_output, 500);
                }
            }

            throw new TimeoutException("The service printed none of the awaited lines:\n" + Output);
        }

        private void Append(string line)
        {
            if (line == null)
            {
                return;
            }

            lock (_output)
            {
                _output.AppendLine(line);
                Monitor.PulseAll(_output);
            }
        }

        /// <summary>
        /// Stops the service as the host's Ctrl+C or SIGTERM does and waits for it to exit.
        /// </summary>
        public int Stop()
        {
            if (!_process.HasExited)
            {
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                if (!_process.WaitForExit(20000))
                {
                    _process.Kill(true);
                }
            }

            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            Stop();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
