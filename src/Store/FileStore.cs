using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.FileIngestion.Amqp;
using NationalInstruments.Skyline.FileIngestion.StorageProvider;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Model;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// This class is responsible for the backend storage  for a file in the IA and executing the storage of the metadata
    /// corresponding to the file
    /// </summary>
    public class FileStore : IFileStore
    {
        private readonly IAmqpServiceCommunicator _amqpServiceCommunicator;
        private readonly ITraceLogger _traceLogger;
        private readonly TracePoint _fileStoreTracePoint;
        private readonly List<IStorageProvider> _storageProviders;
        private readonly string _ingestionStorageProviderProtocol;
        private readonly IStorageProvider _ingestionStorageProvider;
        #region Constructor
        /// <summary>
        /// This is the constructor for the FileStore
        /// </summary>
        /// <param name="amqpServiceCommunicator">The means by which to communicate over AMQP</param>
        /// <param name="metadataStore">The metadata store</param>
        /// <param name="traceLogger">Trace Logger</param>
        /// <param name="storageProviders">The different storage providers for the service</param>
        /// <param name="ingestionStorageProviderProtocol">The storage provider that will be used for new file ingestion</param>
        public FileStore(IAmqpServiceCommunicator amqpServiceCommunicator, IMetadataStore metadataStore, ITraceLogger traceLogger, List<IStorageProvider> storageProviders, string ingestionStorageProviderProtocol) 
        {
            //Initialize the amqp communicator
            _amqpServiceCommunicator = amqpServiceCommunicator;
            //Initialize the trace logger
            _traceLogger = traceLogger;
            _fileStoreTracePoint = _traceLogger.MakeTracePoint("FileStore");
            //Initialize the storage providers
            _storageProviders = storageProviders;
            //Initialize the ingest storage provider protocol variable
            _ingestionStorageProviderProtocol = ingestionStorageProviderProtocol;
            //Initialize the protocol for ingestion storage
            _ingestionStorageProvider = GetIngestionStorageProvider();
        }

        #endregion
        #region Public methods
        /// <summary>
        /// This method gets the storage provider based upon the file path
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <returns>The corresponding storage provider</returns>
        private IStorageProvider GetStorageProvider(string filePath)
        {
            IStorageProvider localStorageProvider = null;
            //Go through the storage providers to find the storage provider that corresponds to the file path
            foreach (var storageProvider in _storageProviders)
            {
                //If the storage provider protocol is fis then it is local, in the case where the storage provider protocol 
                //is local and the file path is a full URI complete with protocol then that protocol will override 
                //and the case would fall through to the "else" below.
                if (storageProvider.ProviderProtocol.Equals(LocalStorageProvider.Protocol))
                {
                    localStorageProvider = storageProvider;
                }
                // The first provider whose protocol prefixes the path wins, matched
                // case-insensitively, so the order of the provider list decides between
                // overlapping protocols.
                if (filePath.StartsWith(storageProvider.ProviderProtocol, StringComparison.InvariantCultureIgnoreCase))
                {
                    return storageProvider;
                }
            }
            //Unable to find an exact protocol match, return the default provider
            if (localStorageProvider == null)
            {
                throw new SkylineException("No available storage providers.");
            }
            else
            {
                return localStorageProvider;
            }

        }

        /// <summary>
        /// This method gets the storage provider based upon the configured ingestion storage provider protocol
        /// </summary>
        /// <returns>The storage provider used for new file ingestion</returns>
        private IStorageProvider GetIngestionStorageProvider()
        {
            foreach (var storageProvider in _storageProviders)
            {
                // Unlike path matching, this is an exact comparison ignoring case, so the
                // configured protocol must equal a provider's protocol string, not just be its
                // prefix.
                if (storageProvider.ProviderProtocol.Equals(_ingestionStorageProviderProtocol, StringComparison.OrdinalIgnoreCase))
                {
                    return storageProvider;
                }
            }
            // Thrown from the constructor, so a FileStore cannot be built without a provider for
            // the ingestion protocol.
            throw new SkylineException("Ingestion storage provider not available");
        }

        public string CreateFilePath(string fileId, string fileName, string relativePath, string workspaceName)
        {
            return _ingestionStorageProvider.CreateFilePath(fileId, fileName, relativePath, workspaceName);
        }

        /// <summary>
        /// Checks if file is present
        /// </summary>
        /// <param name="filePath">The path of the file</param>
        /// <returns>Indication of whether or not the file is present</returns>
        public ResultTuple<bool> IsFilePresent(string filePath)
        {
            var storageProvider = GetStorageProvider(filePath);
            return storageProvider.IsFilePresent(filePath);
        }
        #region UploadFile
        /// <summary>
        /// Method responsible for coordinating the storage of the file and its metadata
        /// </summary>
        /// <param name="filePath">The path of the file</param>
        /// <param name="serviceGroup">The service group</param>
        /// <param name="stream">The stream contains the content of the file</param>
        /// <param name="mode">The mode used to open the file</param>
        /// <param name="metadata">The metadata corresponding to the file</param>
        /// <param name="entity">The entity performing the upload</param>
        /// <returns>An error if there was a problem uploading the file</returns>
        public ResultTuple<long> UploadFile(string filePath,
                                                string serviceGroup,
                                                Stream stream,
                                                FileMode mode,
                                                FileIngestionMetadata metadata,
                                                Entity entity)
        {
            _traceLogger.Log(_fileStoreTracePoint, "Uploading file.");
            // New uploads always go to the ingestion provider, whatever protocol the given path
            // carries.
            ResultTuple<long> uploadedSizeResult = _ingestionStorageProvider.StoreFile(filePath, stream, mode, metadata);
            // On a storage error the metadata is returned untouched, so size, timestamps and
            // revision are set only for stored files.
            if (uploadedSizeResult.Error != null)
            {
                return uploadedSizeResult;
            }
            //We're using int because the underlying msg model doesn't support 64 bit yet.
            metadata.Size = (uploadedSizeResult.Result > int.MaxValue) ? -1 : (int)uploadedSizeResult.Result;
            metadata.Size64 = uploadedSizeResult.Result;
            // Created and LastUpdatedTimestamp come from two separate UtcNow reads, so they can
            // differ by a few ticks.
            metadata.Created = DateTime.UtcNow;
            // A new upload always starts at revision 1.
            metadata.MetaDataRevision = 1;
            metadata.LastUpdatedTimestamp = DateTime.UtcNow;

            return uploadedSizeResult;
        }
        #endregion
        /// <summary>
        /// Goes to the ingestion provider even if filePath carries another provider's protocol.
        /// </summary>
        public Error StoreExternalMetadata(string filePath, FileIngestionMetadata metadata)
        {
            return _ingestionStorageProvider.StoreExternalMetadata(filePath, metadata);
        }

        #region DownloadFile
        /// <summary>
        /// Method responsible for coordinating the download of a file from the IA
        /// </summary>
        /// <param name="id">The id of the file</param>
        /// <param name="filePath">The path of the file</param>
        /// <returns>A stream representing the file if there is no error, otherwise an error</returns>
        public ResultTuple<Stream> DownloadFile(string id, AuthResult authResult, string filePath)
        {
            _traceLogger.Log(_fileStoreTracePoint, "Downloading file.");
            // Provider lookup sits outside the try, so a SkylineException for a path with no
            // provider reaches the caller instead of being turned into an error.
            var storageProvider = GetStorageProvider(filePath);
            try
            {
                return storageProvider.GetFileStream(filePath);
            }
            catch (IOException)
            {
                return new ResultTuple<Stream>(new Error(ErrorCodes.FileIngestionCouldNotLocateFile,
                    filePath));
            }
        }
        #endregion

        #region DeleteFiles
        /// <summary>
        /// Method responsible for delete a list of files on a best effort basis
        /// </summary>
        /// <param name="filesToDelete">Metadata of the files to delete</param>
        /// <param name="force">Value indicating whether or not to force the deletion or treat a missing file as error</param>
        /// <returns>List of files that are deleted along with the list of errors encountered in deleting a file</returns>
        public IEnumerable<Error> DeleteFiles(ICollection<FileIngestionMetadataModel> filesToDelete, bool force, Entity entity, out IEnumerable<string> filesDeleted)
        { 
            var errors = new List<Error>();

            var filesDeletedList = new List<string>();
            foreach (var metadata in filesToDelete)
            {
                var filePath = metadata.Path;
                //Only attempt deletion if there is a file path that is associated with the metadata
                if (!string.IsNullOrEmpty(filePath))
                {
                    bool deletedFile = false;
                    // Throws if no provider matches the path, which ends the whole loop and leaves
                    // filesDeleted unassigned.
                    var storageProvider = GetStorageProvider(filePath);
                    //Check if the file path exists
                    var filePresentResult = storageProvider.IsFilePresent(filePath);
                    //If there is an error obtaining whether or not the file is present add an error to the list of errors
                    if (filePresentResult.Error != null)
                    {
                        // A presence-check failure is reported, but the file is neither deleted
                        // nor listed, even when force is set.
                        errors.Add(filePresentResult.Error);
                    }
                    //Otherwise if the file exists for the file id attempt to delete it.
                    else if (filePresentResult.Result)
                    {
                        var error = storageProvider.DeleteFile(filePath, metadata.Id);
                        if (error != null)
                        {
                            errors.Add(error);
                            // Any delete error other than FileIngestionErrorDeletingFile still
                            // counts the file as deleted: the error is reported, but the id is
                            // listed and the audit event is sent, so callers may drop its
                            // metadata.
                            if (error.Code != ErrorCodes.FileIngestionErrorDeletingFile)
                            {
                                //Add file id to list of files deleted
                                filesDeletedList.Add(metadata.Id);
                                //Indicate the file was deleted
                                deletedFile = true;
                            }
                        }
                        else
                        {
                            //Add file id to list of files deleted
                            filesDeletedList.Add(metadata.Id);
                            //Indicate the file was deleted
                            deletedFile = true;
                        }
                    }
                    //Otherwise if the user has indicated a forced deletion,
                    //then allow the metadata to be deleted regardless of whether or not the file exists.
                    else if (force)
                    {
                        //Add file id to list of files deleted
                        filesDeletedList.Add(metadata.Id);
                        //Indicate the file was deleted
                        deletedFile = true;
                    }
                    else
                    {
                        // The error carries the file id, not its path, unlike DownloadFile's
                        // error.
                        var fileNotFoundError = new Error(ErrorCodes.FileIngestionCouldNotLocateFile, metadata.Id);
                        _traceLogger.Error(fileNotFoundError);
                        errors.Add(fileNotFoundError);
                    }

                    //Notify via audit message that the file was deleted
                    if (deletedFile)
                    {
                        // Sent once per file counted as deleted, right after its own step, so
                        // earlier events stand even if a later file throws.
                        _amqpServiceCommunicator.NotifyEventOccurred(entity, metadata.ToFileIngestionMetadata(), FileIngestionService.AuditMessageFileIngestionSubTypes.Deleted);
                    }
                }
            }

            // filesDeleted and the error list are independent; one file can appear in both.
            filesDeleted = filesDeletedList;

            return errors;
        }
        #endregion
        #endregion
    }
}
