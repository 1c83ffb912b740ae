/*
 * Hosts the file ingestion service as a managed service exported through MEF. A static builder
 * defines its instance and work message subscribers, and the constructor wires the AMQP
 * communicator, registers a BSON dictionary serializer and publishes the service's audit type.
 * Configuration arrives through TrySetConfiguration, which connects to MongoDB, runs migrations,
 * creates indexes and builds the storage provider list: a local folder provider, plus an S3
 * provider when S3 settings are present. GoLive then combines those results into the metadata
 * store, file store and AMQP handler, and starts the HTTP handler unless an environment variable
 * turns it off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.S3;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.Amqp;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.FileIngestion.Store;
using NationalInstruments.Skyline.FileIngestion.StorageProvider;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.AuditTrailMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.FileIngestion
{
    /// <summary>
    /// The exported metadata lets the host find this service by its Name and start it with the -fi
    /// option.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-fi")]
    public class FileIngestionService : ManagedServiceBase
    {
        /// <summary>
        /// Sub-types for audit entries logged under the FileIngestion audit type that the
        /// constructor registers.
        /// </summary>
        public enum AuditMessageFileIngestionSubTypes
        {
            Added,
            Deleted,
            MetadataModified
        }

        /// <summary>
        /// This name is used for the exported ServiceName, the message subscriber names and the
        /// configuration section read in TrySetConfiguration.
        /// </summary>
        public const string Name = "FileIngestion";
        public const string FileNameProperty = "Name";
        internal const String AuditMessageFileIngestionType = "FileIngestion";
        public const string RelativePathProperty = "RelativePath";
        /// <summary>
        /// These defaults go to MongoConnectionSettings in ConfigureDatabase, which falls back to
        /// them when the configuration section does not supply its own values.
        /// </summary>
        private const string DefaultMongoUser = "nifile";
        private const string DefaultMongoPassword = "<mongo-password>";
        private const string DefaultMongoDatabase = "nifile";
        /// <summary>
        /// The metadata collection holds FileIngestionMetadataModel documents and gets the indexes
        /// created in ConfigureDatabase. The data version collection is used by the migration
        /// manager and by the connection test.
        /// </summary>
        private const string MetadataCollectionName = "fileingestion";
        private const string DataVersionCollectionName = "dataversion";
        /// <summary>
        /// These limits go into the AmazonS3Config built in ReadS3Configuration. They cap each
        /// request's timeout and read/write timeout at 10 seconds and allow 2 retries after an
        /// error.
        /// </summary>
        private static readonly TimeSpan CloudStorageTimeout = TimeSpan.FromSeconds(10);
        private const int CloudStorageRetryCount = 2;
        private readonly TracePoint _traceMajorOps;

        private readonly AmqpServiceCommunicator _amqpServiceCommunicator;
        private FileIngestionStore _fileIngestionStore;
        private AmqpHandler _amqpHandler;
        private FileIngestionHttpHandler _httpHandler;
        /// <summary>
        /// Holds the protocol of the storage provider that new uploads go to. It starts as the
        /// local protocol and switches to S3 only when UseS3BackEnd is enabled.
        /// </summary>
        private string _ingestionStorageProviderProtocol;
        private readonly IUserServicesFacadeFactory _userServicesFacadeFactory;
        /// <summary>
        /// Read from the configuration in ConfigureDatabase, then passed to the migration manager
        /// and later to the AMQP handler.
        /// </summary>
        private string _whitelistedApiKey;

        /// <summary>
        /// In MongoDB, a primary-strength collation compares base letters only, ignoring case and
        /// diacritics. The properties.Name index is built with it so that queries using the same
        /// collation can use the index.
        /// </summary>
        private static readonly Collation DefaultPropertyQueryCollation =
            new Collation("en", strength: CollationStrength.Primary);

        /// <summary>
        /// ConfigureStorageProviders reads the S3 settings only for service groups not in this
        /// list. With the array empty as initialized, that check passes for every group name.
        /// </summary>
        private readonly string[] localServiceGroups = new string[0];

        internal static readonly Entity EmptyEntity = new Entity();

        /// <summary>
        /// Static because GetServiceBuilder sets it before the base constructor runs.
        /// ConfigureStorageProviders later uses it to qualify its configuration keys.
        /// </summary>
        private static string _configurationName;

        /// <summary>
        /// The instance subscriber gets 1 AMQP consumer and 1 local packet processing thread. The
        /// shared work subscriber gets 2 consumers.
        /// </summary>
        private const int NumInstanceConsumers = 1;
        private const int NumWorkConsumers = 2;
        private const int NumPacketProcessingThreads = 1;

        public const long MaxFileSize = 9007199254740992L;

        /// <summary>
        /// Static because its result is passed to the base constructor, so it cannot touch instance
        /// state. The instance subscriber's name combines the group/configuration name with a
        /// unique instance name, which keeps its queue separate per instance. The work subscriber
        /// uses only the group/configuration name. Both subscribers authenticate incoming messages
        /// with ApiKeyAuthHandler.
        /// </summary>
        private static ManagedServiceBuilder GetServiceBuilder()
        {
            var instanceName = GetUniqueInstanceName();
            _configurationName = Environment.GetEnvironmentVariable(SkylineEnvironmentConstants.ServiceGroupName);
            var serviceGroupAndConfigName = GetFullName(Name, _configurationName);
            return new ManagedServiceBuilder(Name)
            {
                InstanceName = instanceName,
                InstanceSubscriberBuilder = new MessageSubscriberBuilder(GetFullName(serviceGroupAndConfigName, instanceName))
                {
                    NumberOfAmqpConsumers = NumInstanceConsumers,
                    LocalQueueTaskThreads = NumPacketProcessingThreads,
                    CreateAuthHandler = traceLoggerProvider =>
                    {
                        return new ApiKeyAuthHandler(traceLoggerProvider);
                    }
                },
                WorkSubscriberBuilder  = new MessageSubscriberBuilder(serviceGroupAndConfigName)
                {
                    NumberOfAmqpConsumers = NumWorkConsumers,
                    CreateAuthHandler = traceLoggerProvider =>
                    {
                        return new ApiKeyAuthHandler(traceLoggerProvider);
                    }
                },
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> {Name}
            };
        }

        /// <summary>
        /// MEF builds the service through this constructor and supplies the shared shutdown event.
        /// </summary>
        [ImportingConstructor]
        public FileIngestionService([Import] ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            _traceMajorOps = TraceLogger.MakeTracePoint("MajorOps");

            // A standalone service has no group from the environment, so it falls back to the
            // default group name.
            if (Standalone)
            {
                ServiceGroupName = SkylineEnvironmentConstants.DefaultServiceGroupName;
            }

            _amqpServiceCommunicator = new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
            _userServicesFacadeFactory = new UserServicesFacadeFactory(TraceLogger);

            // Registers the serializer globally with the BSON library, so it applies to every
            // Dictionary<string, string> serialized in the process, not only in this service.
            BsonSerializer.RegisterSerializer(typeof(Dictionary<string, string>), new KeyEncodingDictionarySerializer<string>());

            // Registers the FileIngestion audit type before Initialize, so later audit entries
            // with the sub-types above refer to a known type.
            PublishRoutedMessage(
                new AuditTypeAddRoutedMessage(new AuditTypeEntry()
                {
                    ShortName = AuditMessageFileIngestionType
                }), true);

            Initialize();
        }

        /// <summary>
        /// Depends on fields set during configuration: the metadata collection, storage providers,
        /// storage protocol and whitelisted key. If this ran before TrySetConfiguration succeeded,
        /// those would still be null. The metadata store is built first because the file store and
        /// FileIngestionStore both take it.
        /// </summary>
        private void InitializeAmqpController()
        {
            var metadataStore = new MetadataStore(_amqpServiceCommunicator, _fileIngestionCollection, TraceLogger);
            var fileStore = new FileStore(_amqpServiceCommunicator, metadataStore, TraceLogger, _storageProviders, _ingestionStorageProviderProtocol);

            _fileIngestionStore = new FileIngestionStore(fileStore, metadataStore, TraceLogger, CreateAuthHelper());
            _amqpHandler = new AmqpHandler(_amqpServiceCommunicator, ServiceGroupName, _fileIngestionStore, TraceLogger, _userServicesFacadeFactory, _whitelistedApiKey);
        }

        /// <summary>
        /// The environment value is lowercased first, so "FALSE" and "False" also disable
        /// authorization checks. A missing variable or any other value selects the organization
        /// model helper.
        /// </summary>
        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private IAuthHelper CreateAuthHelper()
        {
            var authEnvironmentVariable = Environment.GetEnvironmentVariable(FileIngestionConstants.UseAuthEnvironmentVariable)?.ToLower();
            if (authEnvironmentVariable == "false")
            {
                return new NoCheckAuthHelper();
            }

            return new OrgModelAuthHelper();
        }

        private void StartHttpHandler()
        {
            var httpFacadeV1 = new HttpFacade(this, _fileIngestionStore);
            _httpHandler = new FileIngestionHttpHandler(MessageService, WorkSubscriber, InstanceSubscriber, httpFacadeV1);
        }

        private MongoClient _client;
        private IMongoDatabase _database;
        private IMongoCollection<FileIngestionMetadataModel> _fileIngestionCollection;

        private bool _useS3BackEnd;
        private List<IStorageProvider> _storageProviders;

        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        protected override void GoLive()
        {
            InitializeAmqpController();
            base.GoLive();

            // HTTP is exposed when the variable is unset or equals "true" in any letter case. Any
            // other value, such as "0" or "no", leaves _httpHandler null.
            var fileIngestionHttpEnvironmentVariable = Environment.GetEnvironmentVariable(FileIngestionConstants.ExposeHttpEnvironmentVariable)?.ToLower();
            if (fileIngestionHttpEnvironmentVariable == null || fileIngestionHttpEnvironmentVariable == "true")
            {
                StartHttpHandler();
            }
        }

        /// <summary>
        /// The state is set to Stopping and HTTP is shut down before base.Shutdown runs, so the
        /// HTTP side stops ahead of the base shutdown work. The null check covers the case where
        /// GoLive never started HTTP.
        /// </summary>
        protected override void Shutdown()
        {
            CurrentState = ServiceState.Stopping;
            _httpHandler?.Shutdown();
            base.Shutdown();
        }

        /// <summary>
        /// Returns null on success or the first error found. The database is configured before the
        /// storage providers, so a database failure means no storage providers are created.
        /// </summary>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var fileIngestionSection = ConfigurationManagerService.GetSection(sections, Name);
            if (fileIngestionSection == null)
            {
                TraceLogger.Error("FileIngestion Configuration Missing. Please check FileIngestion.json in Config directory");
                return new Error(ErrorCodes.FileIngestionInvalidConfiguration);
            }

            var configurationError = ConfigureDatabase(fileIngestionSection);
            if (configurationError != null)
            {
                return configurationError;
            }

            configurationError = ConfigureStorageProviders(fileIngestionSection);
            if (configurationError != null)
            {
                return configurationError;
            }

            return null;
        }

        /// <summary>
        /// A missing connection string is an error. A timeout during migration is only logged, and
        /// the method goes on, so the connection test that follows decides whether configuration
        /// fails.
        /// </summary>
        private Error ConfigureDatabase(Dictionary<string, string> fileIngestionSection)
        {
            var mongoSettings = new MongoConnectionSettings(fileIngestionSection, DefaultMongoUser, DefaultMongoPassword, DefaultMongoDatabase,
                TraceLogger);
            if (string.IsNullOrEmpty(mongoSettings.ConnectionString))
            {
                TraceLogger.Error("Please check FileIngestion.json in Config directory");
                return new Error(ErrorCodes.FileIngestionInvalidConfiguration);
            }

            _client = new MongoClient(mongoSettings.ConnectionString);
            _database = _client.GetDatabase(mongoSettings.Database);
           
            try
            {
                _whitelistedApiKey = ConfigurationManagerService.GetValue(fileIngestionSection, "WhitelistedApiKey", defaultValue: (string)null);
                var migrationManager = new MigrationManager(_database, MetadataCollectionName, DataVersionCollectionName, _amqpServiceCommunicator, _userServicesFacadeFactory, _whitelistedApiKey);
                UpdateStatusOnMigration(migrationManager);
                migrationManager.Migrate();
            }
            catch (TimeoutException e)
            {
                TraceLogger.Error(
                    "Unable to authenticate connection to Mongo database during migration. Please check FileIngestion.json in Config directory: {0}",
                    e.Message);
            }

            _fileIngestionCollection = _database.GetCollection<FileIngestionMetadataModel>(MetadataCollectionName);

            // Test the setup access
            try
            {
                // A timeout here, usually from bad credentials or an unreachable server, fails
                // configuration before any index is created.
                MongoDatabaseExtensions.TestConnection(_database, DataVersionCollectionName);
            }
            catch (TimeoutException e)
            {
                TraceLogger.Error(
                    "Unable to authenticate connection to Mongo database. Please check FileIngestion.json in Config directory: {0}",
                    e.Message);
                return new Error(ErrorCodes.FileIngestionInvalidConfiguration);
            }

            // create indexes
            _fileIngestionCollection.Indexes.CreateOne(
                new CreateIndexModel<FileIngestionMetadataModel>(Builders<FileIngestionMetadataModel>.IndexKeys.Ascending(m => m.Workspace)));
            _fileIngestionCollection.Indexes.CreateOne(
                new CreateIndexModel<FileIngestionMetadataModel>(Builders<FileIngestionMetadataModel>.IndexKeys.Ascending(m => m.Created)));
            _fileIngestionCollection.Indexes.CreateOne(
                new CreateIndexModel<FileIngestionMetadataModel>(Builders<FileIngestionMetadataModel>.IndexKeys.Ascending(m => m.Size)));
            // The properties.Name index uses the primary-strength collation so that file names can
            // be matched without regard to case.
            _fileIngestionCollection.Indexes.CreateOne(new CreateIndexModel<FileIngestionMetadataModel>(
                Builders<FileIngestionMetadataModel>.IndexKeys.Ascending("properties.Name"),
                new CreateIndexOptions { Collation = DefaultPropertyQueryCollation }));
            // The state is marked Ready here, before ConfigureStorageProviders runs. An error from
            // that step still reaches the caller through TrySetConfiguration.
            CurrentState = ServiceState.Ready;

            return null;
        }

        /// <summary>
        /// Always starts a fresh provider list and adds the local provider first. A relative
        /// OutputPath is resolved under the application data directory; for example, "data" becomes
        /// ApplicationDataDirectory/data. The ingestion folder comes from a configuration-qualified
        /// key, with a configuration-qualified default.
        /// </summary>
        private Error ConfigureStorageProviders(Dictionary<string, string> fileIngestionSection)
        {
            _storageProviders = new List<IStorageProvider>();
            var outputPath =  ConfigurationManagerService.GetValue(fileIngestionSection, "OutputPath", SettingsConstants.DefaultOutputDirectoryName);
            if (!Path.IsPathRooted(outputPath))
            {
                outputPath = Path.Combine(SkylinePathConstants.ApplicationDataDirectory, outputPath);
            }
            var fileIngestionFolder = Path.Combine(outputPath, ConfigurationManagerService.GetValue(fileIngestionSection, GetFullName("FileIngestionDirectory", _configurationName), GetFullName(Name, _configurationName)));
            var localExternalMetadataEnabled = ConfigurationManagerService.GetValue(fileIngestionSection, GetFullName("ExternalMetadata", _configurationName), false);
            try
            {
                var localStorageProvider = new LocalStorageProvider(TraceLogger, fileIngestionFolder, localExternalMetadataEnabled);
                _storageProviders.Add(localStorageProvider);
            }
            catch (UnauthorizedAccessException exception)
            {
                TraceLogger.Error(exception.Message + " Please check output path in the SystemLink Server Configuration utility.");
                return new Error(ErrorCodes.FileIngestionInvalidConfiguration);
            }
            
            // Local is the default protocol. ReadS3Configuration may switch it to S3.
            _ingestionStorageProviderProtocol = LocalStorageProvider.Protocol;
            if (!localServiceGroups.Contains(ServiceGroupName))
            {
               return ReadS3Configuration(fileIngestionSection);
            }

            return null;
        }

        /// <summary>
        /// The S3 provider is added only when at least one of region, bucket name, access key or
        /// secret key is set. Once any is set, region and bucket become required; for example,
        /// setting only an access key returns a configuration error.
        /// </summary>
        private Error ReadS3Configuration(Dictionary<string, string> fileIngestionSection)
        {   
            // enable S3 back end file ingestion
            if (ConfigurationManagerService.GetValue(fileIngestionSection, "UseS3BackEnd", false))
            {
                _useS3BackEnd = true;
                TraceLogger.Log(_traceMajorOps, "Enable S3 File Ingestion Backend: " + _useS3BackEnd);
            }

            #pragma warning disable SA1011 // Closing square bracket should be spaced correctly
            #pragma warning disable SA1025 // Code should not contain multiple whitespace in a row
            var s3BackEndBucketRegion = ConfigurationManagerService.GetValue(fileIngestionSection, "S3BackEndBucketRegion", String.Empty);
            var s3BackEndBucketName = ConfigurationManagerService.GetValue(fileIngestionSection, "S3BackEndBucketName", String.Empty);
            var s3BackEndAccessKeyId = ConfigurationManagerService.GetValue(fileIngestionSection, "S3BackEndAccessKeyId", String.Empty);
            var s3BackEndSecretKey = ConfigurationManagerService.GetValue(fileIngestionSection, "S3BackEndSecretKey", String.Empty);
            var s3BackEndFolderName = ConfigurationManagerService.GetValue(fileIngestionSection, "S3BackEndFolderName", String.Empty);
            var s3BackEndServiceUrl = ConfigurationManagerService.GetValue(fileIngestionSection, "S3BackEndServiceUrl", String.Empty);
            var s3ForcePathStyle = ConfigurationManagerService.GetValue(fileIngestionSection, "S3ForcePathStyle", false);
            #pragma warning restore SA1025 // Code should not contain multiple whitespace in a row
            #pragma warning restore SA1011 // Closing square bracket should be spaced correctly

            if (!string.IsNullOrEmpty(s3BackEndBucketRegion) || !string.IsNullOrEmpty(s3BackEndBucketName) ||
                !string.IsNullOrEmpty(s3BackEndAccessKeyId) || !string.IsNullOrEmpty(s3BackEndSecretKey))
            {
                if (string.IsNullOrEmpty(s3BackEndBucketRegion) || string.IsNullOrEmpty(s3BackEndBucketName))
                {
                    TraceLogger.Error("Invalid S3 Backend File Ingestion configuration. Please check FileIngestion.json in Config directory");
                    return new Error(ErrorCodes.FileIngestionInvalidConfiguration);
                }

                // The check below treats an endpoint whose text begins with "Unknown" as an
                // unrecognized region name and rejects it.
                var region = RegionEndpoint.GetBySystemName(s3BackEndBucketRegion);

                if (region.ToString().StartsWith("Unknown", StringComparison.Ordinal))
                {
                    TraceLogger.Error("Invalid S3 region.");
                    return new Error(ErrorCodes.FileIngestionInvalidConfiguration);
                }

                var s3Config = new AmazonS3Config
                {
                    RegionEndpoint = region,
                    ForcePathStyle = s3ForcePathStyle,
                    Timeout = CloudStorageTimeout,
                    ReadWriteTimeout = CloudStorageTimeout,
                    MaxErrorRetry = CloudStorageRetryCount
                };
                // A custom service URL, if given, is applied after the region settings. Together
                // with ForcePathStyle, this allows S3-compatible endpoints.
                if (!string.IsNullOrEmpty(s3BackEndServiceUrl))
                {
                    s3Config.ServiceURL = s3BackEndServiceUrl;
                }

                // Without an access key, the client uses the AWS SDK's default credential lookup.
                // With a key, the explicit key pair is used.
                var s3Client = string.IsNullOrEmpty(s3BackEndAccessKeyId)
                    ? new AmazonS3Client(s3Config)
                    : new AmazonS3Client(s3BackEndAccessKeyId, s3BackEndSecretKey, s3Config);
                var s3StorageProvider = new S3StorageProvider(TraceLogger, s3Client, s3BackEndBucketName, s3BackEndFolderName);
                _storageProviders.Add(s3StorageProvider);
            }

            // use S3 URLs if backend is S3
            if (_useS3BackEnd)
            {
                // Switching the protocol depends only on the UseS3BackEnd flag, independent of
                // whether the S3 provider was added above.
                _ingestionStorageProviderProtocol = S3StorageProvider.Protocol;
            }
            return null;
        }

        #region IDisposable

        private bool _disposed;

        /// <summary>
        /// The _disposed flag keeps a repeated Dispose from disposing the handlers twice. The
        /// storage provider list can be null if configuration never ran, so an empty list stands in
        /// for it then.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _amqpHandler?.Dispose();
                _httpHandler?.Dispose();
                foreach (var storageProvider in _storageProviders ?? new List<IStorageProvider>())
                {
                    storageProvider?.Dispose();
                }
                _disposed = true;
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
