// Stand-in for the framework's managed-service lifecycle and configuration: the base class a
// service host runs, its builder, and the settings read from <config dir>/<service>.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Logging;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>
    /// One named section of a service's settings.
    /// </summary>
    public class SectionKeyValues
    {
        public string Name { get; set; }

        public Dictionary<string, string> KeyValues { get; set; } = new Dictionary<string, string>();
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    public enum ServiceState
    {
        Starting,
        Migrating,
        Ready,
        Stopping
    }

    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public string InstanceName { get; set; }

        public MessageSubscriberBuilder InstanceSubscriberBuilder { get; set; }

        public MessageSubscriberBuilder WorkSubscriberBuilder { get; set; }

        public bool NoConfigurationRequest { get; set; }

        public List<string> ConfigurationSections { get; set; } = new List<string>();
    }

    /// <summary>
    /// A service run by the host: it connects to the bus on construction, reads its settings in
    /// Initialize, goes live when they are accepted, and shuts down when the host's event is set.
    /// </summary>
    public abstract class ManagedServiceBase : IDisposable
    {
        public const string ConfigDirectorySetting = "SKYLINE_CONFIG_DIR";

        private readonly ManagedServiceBuilder _builder;
        private readonly RegisteredWaitHandle _shutdownWait;
        private readonly object _stateLock = new object();
        private bool _shutDown;
        private bool _disposed;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            TraceLogger = new ConsoleTraceLogger(builder.ServiceName);
            var serviceGroup = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.ServiceGroupName);
            Standalone = string.IsNullOrEmpty(serviceGroup);
            ServiceGroupName = Standalone ? SkylineEnvironmentConstants.DefaultServiceGroupName : serviceGroup;
            CurrentState = ServiceState.Starting;

            MessageService = new MessageService(TraceLogger);
            WorkSubscriber = builder.WorkSubscriberBuilder.Build(MessageService, TraceLogger);
            InstanceSubscriber = builder.InstanceSubscriberBuilder.Build(MessageService, TraceLogger);
            WorkSubscriber.InstanceQueue = InstanceSubscriber.QueueName;
            InstanceSubscriber.InstanceQueue = InstanceSubscriber.QueueName;

            if (shutdownEvent != null)
            {
                _shutdownWait = ThreadPool.RegisterWaitForSingleObject(shutdownEvent, (state, timedOut) => StopOnce(), null, Timeout.Infinite, true);
            }
        }

        public ITraceLogger TraceLogger { get; }

        /// <summary>
        /// True when no service group is set, so the service runs in the default group.
        /// </summary>
        protected bool Standalone { get; }

        public string ServiceGroupName { get; protected set; }

        public ServiceState CurrentState { get; protected set; }

        /// <summary>
        /// Whether the settings were accepted and the subscribers consume.
        /// </summary>
        public bool IsLive { get; private set; }

        protected MessageService MessageService { get; }

        protected MessageSubscriber WorkSubscriber { get; }

        protected MessageSubscriber InstanceSubscriber { get; }

        protected static string GetUniqueInstanceName()
        {
            return Environment.MachineName + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The name with its suffix, e.g. "FileIngestion.Lab"; the name alone when there is no suffix.
        /// </summary>
        protected static string GetFullName(string name, string suffix)
        {
            return string.IsNullOrEmpty(suffix) ? name : name + "." + suffix;
        }

        /// <summary>
        /// Reads the configured sections and goes live when the service accepts them.
        /// </summary>
        protected void Initialize()
        {
            var sections = ReadConfiguration();
            var error = TrySetConfiguration(sections);
            if (error != null)
            {
                TraceLogger.Error("The configuration was not accepted; the service does not go live: {0}", error);
                return;
            }

            GoLive();
        }

        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        protected virtual void GoLive()
        {
            WorkSubscriber.Start();
            InstanceSubscriber.Start();
            IsLive = true;
        }

        protected virtual void Shutdown()
        {
            WorkSubscriber.Stop();
            InstanceSubscriber.Stop();
            IsLive = false;
        }

        protected void PublishRoutedMessage(RoutedMessage message, bool persistent)
        {
            MessageService.PublishRouted(message, InstanceSubscriber.QueueName, persistent);
        }

        /// <summary>
        /// Reports each data migration step in the service status.
        /// </summary>
        protected void UpdateStatusOnMigration(DataMigrationManager manager)
        {
            manager.VersionUpdated += (version, latestVersion) =>
            {
                CurrentState = version < latestVersion ? ServiceState.Migrating : ServiceState.Starting;
                TraceLogger.Log(TraceLogger.MakeTracePoint("MajorOps"), "Data migrated to version {0} of {1}.", version, latestVersion);
            };
        }

        private List<SectionKeyValues> ReadConfiguration()
        {
            var directory = Environment.GetEnvironmentVariable(ConfigDirectorySetting);
            if (string.IsNullOrEmpty(directory))
            {
                directory = Path.Combine(AppContext.BaseDirectory, "Config");
            }

            var path = Path.Combine(directory, _builder.ServiceName + ".json");
            var sections = new List<SectionKeyValues>();
            if (!File.Exists(path))
            {
                TraceLogger.Error("No settings file at {0}.", path);
                return sections;
            }

            var settings = JObject.Parse(File.ReadAllText(path));
            foreach (var sectionName in _builder.ConfigurationSections)
            {
                if (settings[sectionName] is JObject section)
                {
                    sections.Add(new SectionKeyValues
                    {
                        Name = sectionName,
                        KeyValues = section.Properties().ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString())
                    });
                }
            }

            return sections;
        }

        private void StopOnce()
        {
            lock (_stateLock)
            {
                if (_shutDown)
                {
                    return;
                }

                _shutDown = true;
            }

            Shutdown();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                StopOnce();
                _shutdownWait?.Unregister(null);
                MessageService.Dispose();
            }
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public static class ConfigurationManagerService
    {
        /// <summary>
        /// The keys and values of the named section; null when it is absent.
        /// </summary>
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string sectionName)
        {
            return sections?.FirstOrDefault(section => section.Name == sectionName)?.KeyValues;
        }

        /// <summary>
        /// The value of the key converted to T; the default when the key is absent or does not convert.
        /// </summary>
        public static T GetValue<T>(Dictionary<string, string> section, string key, T defaultValue)
        {
            if (section == null || !section.TryGetValue(key, out var value) || value == null)
            {
                return defaultValue;
            }

            try
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return defaultValue;
            }
        }
    }

    public static class SkylineEnvironmentConstants
    {
        /// <summary>
        /// The name of the setting (environment variable) that names the service group.
        /// </summary>
        public const string ServiceGroupName = "SKYLINE_SERVICE_GROUP";

        public const string DefaultServiceGroupName = "Default";
    }

    public static class SettingsConstants
    {
        public const string DefaultOutputDirectoryName = "Output";
    }

    public static class SkylinePathConstants
    {
        public const string ApplicationDataSetting = "SKYLINE_APP_DATA";

        /// <summary>
        /// Base of relative data paths: the setting SKYLINE_APP_DATA, else the user's local application data folder.
        /// </summary>
        public static string ApplicationDataDirectory
        {
            get
            {
                var directory = Environment.GetEnvironmentVariable(ApplicationDataSetting);
                return string.IsNullOrEmpty(directory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Skyline")
                    : directory;
            }
        }
    }

    public static class PathUtilities
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// The last count characters (the whole string when shorter).
        /// </summary>
        public static string GetLast(this string value, int count)
        {
            return value == null || value.Length <= count ? value : value.Substring(value.Length - count);
        }
    }
}
