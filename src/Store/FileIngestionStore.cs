using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MongoDB.Bson;
using NationalInstruments.Skyline.FileIngestion.Http.V1;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Errors;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.FileIngestion.Store
{
    /// <summary>
    /// Coordinates the metadata store, the file store and the auth helper so that every public
    /// operation checks permissions and archived workspaces before touching stored content or
    /// metadata.
    /// </summary>
    public class FileIngestionStore
    {

        #region Private Members

        private readonly IFileStore _fileStore;

        private readonly IMetadataStore _metadataStore;

        private readonly ITraceLogger _traceLogger;

        private readonly TracePoint _fileIngestionStoreTracePoint;

        private readonly IAuthHelper _authHelper;

        /// <summary>
        /// The wildcard resource id matches every resource, so lookups with it are not limited by
        /// the caller's scope.
        /// </summary>
        private readonly ResourceId[] allResourceIds = new[] { new ResourceId("*", "*") };
        #endregion

        #region Method

        /// <summary>
        /// File ingestion store constructor.
        /// </summary>
        /// <param name="fileStore">File store.</param>
        /// <param name="metadataStore">Metadata store.</param>
        /// <param name="traceLogger">Trace logger.</param>
        /// <param name="authHelper">Auth helper.</param>
        public FileIngestionStore(IFileStore fileStore, IMetadataStore metadataStore, ITraceLogger traceLogger, IAuthHelper authHelper)
        {
            _fileStore = fileStore;
            _metadataStore = metadataStore;
            _traceLogger = traceLogger;
            _authHelper = authHelper;

            _fileIngestionStoreTracePoint = _traceLogger.MakeTracePoint("FileIngestionStore");
        }

        /// <summary>
        /// List files.
        /// </summary>
        /// <param name="ids">The ids of the file entries to get. If the user is not allowed to query the file with the requested id, then no results will be returned for that id.</param>
        /// <param name="serviceGroup">The service group id.</param>
        /// <param name="skip">Skip.</param>
        /// <param name="take">Take.</param>
        /// <param name="orderBy">Order results by.</param>
        /// <param name="orderByDescending">Order results by descending.</param>
        /// <param name="authResult">Auth result.</param>
        /// <param name="totalCount">Total number of items.</param>
        /// <returns>Metadata model.</returns>
        public ResultTuple<ICollection<FileIngestionMetadataModel>> ListFiles(List<string> ids, string serviceGroup, int skip, int take,
            string orderBy, bool orderByDescending, AuthResult authResult, out long totalCount)
        {
            totalCount = 0;
            // The resource ids granted here limit which entries the metadata store returns.
            if (!_authHelper.IsFileQueryAllowed(authResult, out var resourceIds))
            {
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(
                    new Error(WebServicesErrorCodes.Unauthorized));
            }

            return _metadataStore.ListFiles(ids, serviceGroup, skip, take, orderBy, orderByDescending, resourceIds, out totalCount);
        }

        /// <summary>
        /// Query files.
        /// </summary>
        /// <param name="serviceGroup">The service group id.</param>
        /// <param name="skip">Skip.</param>
        /// <param name="take">Take.</param>
        /// <param name="workspace">The workspace containing the entity.</param>
        /// <param name="idsQuery">Ids query.</param>
        /// <param name="createdQuery">Created query.</param>
        /// <param name="sizeMinQuery">Size minimum query.</param>
        /// <param name="sizeMaxQuery">Size maximum query</param>
        /// <param name="pathQuery">Path query.</param>
        /// <param name="extensionQuery">Extension query.</param>
        /// <param name="idQuery">Id.</param>
        /// <param name="propertiesQuery">Properties.</param>
        /// <param name="authResult">Auth result.</param>
        /// <param name="totalCount">Total number of items.</param>
        /// <returns>Metadata model.</returns>
        public ResultTuple<ICollection<FileIngestionMetadataModel>> QueryFiles(string serviceGroup, int? skip, int? take, string workspace,
            IdsQuery idsQuery, DateQueryEntry createdQuery, IntQueryEntry sizeMinQuery, IntQueryEntry sizeMaxQuery,
            StringQueryEntry pathQuery, StringQueryEntry extensionQuery, StringQueryEntry idQuery,
            List<StringQueryEntry> propertiesQuery, AuthResult authResult, out long totalCount)
        {
            _traceLogger.Log(_fileIngestionStoreTracePoint, "Query Files.");

            totalCount = 0;
            if (!_authHelper.IsFileQueryAllowed(authResult, out var resourceIds))
            {
                return new ResultTuple<ICollection<FileIngestionMetadataModel>>(
                    new Error(WebServicesErrorCodes.Unauthorized));
            }

            return _metadataStore.QueryFiles(serviceGroup, skip, take, workspace, idsQuery, createdQuery, sizeMinQuery, sizeMaxQuery,
                pathQuery, extensionQuery, idQuery, propertiesQuery, resourceIds, out totalCount);
        }

        /// <summary>
        /// Query files, including checking the user's privilege to read the file path.
        /// </summary>
        /// <param name="serviceGroup">The service group id.</param>
        /// <param name="skip">Skip.</param>
        /// <param name="take">Take.</param>
        /// <param name="workspace">The workspace containing the entity.</param>
        /// <param name="idsQuery">Ids query.</param>
        /// <param name="createdQuery">Created query.</param>
        /// <param name="sizeMinQuery">Size minimum query.</param>
        /// <param name="sizeMaxQuery">Size maximum query</param>
        /// <param name="pathQuery">Path query.</param>
        /// <param name="extensionQuery">Extension query.</param>
        /// <param name="idQuery">Id.</param>
        /// <param name="propertiesQuery">Properties.</param>
        /// <param name="authResult">Auth result.</param>
        /// <param name="totalCount">Total number of items.</param>
        /// <returns>Metadata model.</returns>
        public ResultTuple<ICollection<FileIngestionMetadataModel>> QueryFilesWithPathAccessCheck(string serviceGroup, int? skip, int? take, string workspace,
            IdsQuery idsQuery, DateQueryEntry createdQuery, IntQueryEntry sizeMinQuery, IntQueryEntry sizeMaxQuery,
            StringQueryEntry pathQuery, StringQueryEntry extensionQuery, StringQueryEntry idQuery,
            List<StringQueryEntry> propertiesQuery, AuthResult authResult, out long totalCount)
        {
            var queriedFiles = QueryFiles(serviceGroup, skip, take, workspace, idsQuery, createdQuery, sizeMinQuery, sizeMaxQuery,
                pathQuery, extensionQuery, idQuery, propertiesQuery, authResult, out totalCount);
            if (queriedFiles.Error != null)
            {
                return queriedFiles;
            }

            // The path is judged per file. Files the caller may query but whose path it may not
            // read are still returned, with Path set to null.
            foreach (var metadataModel in queriedFiles.Result)
            {
                metadataModel.Path = _authHelper.IsFilePathsReadAllowed(new List<FileIngestionMetadataModel> { metadataModel }, authResult)
                    ? metadataModel.Path
                    : null;
            }
            return queriedFiles;
        }

        /// <summary>
        /// Update metadata properties to the store.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <param name="serviceGroup">The service group id.</param>
        /// <param name="replaceExisting">Replace existing properties.</param>
        /// <param name="properties">Properties.</param>
        /// <param name="expectedRevision">Expect the entry to match this revision or else fail the operation</param>
        /// <param name="workspace">The workspace containing the entity. If updating the workspace,
        /// then this is checked against the original workspace, which is allowed to differ.</param>
        /// <param name="entity">The enitity which triggered this update to FileIngestion. If the
        /// trigger of the update was another microservice. If the user or automated process caused the upload, this can be left null.</param>
        /// <param name="authResult">Authorization result.</param>
        /// <returns>The existing metadata.</returns>
        public ResultTuple<FileIngestionMetadata> UpdateMetadataProperties(string id, string serviceGroup, bool replaceExisting, Dictionary<string, string> properties, int? expectedRevision, string workspace, Entity entity, AuthResult authResult)
        {
            // The lookup uses the wildcard resource set so the original entry is found regardless
            // of the caller's scope. Authorization happens afterwards, explicitly, in
            // AuthorizeUpdateMetadata.
            var queryFilesResult = _metadataStore.QueryFiles(serviceGroup, skip: 0, take: 1, workspace: null, idsQuery: new IdsQuery { Ids = new List<string> { id } }, createdQuery: null,
                sizeMinQuery: null, sizeMaxQuery: null, pathQuery: null, extensionQuery: null, idQuery: null, propertiesQuery: null, resourceIds: allResourceIds, out _);
            if (queryFilesResult.Error != null)
            {
                return new ResultTuple<FileIngestionMetadata>(queryFilesResult.Error);
            }

            FileIngestionMetadataModel originalMetadataModel = queryFilesResult.Result.FirstOrDefault();
            if (originalMetadataModel == null)
            {
                return new ResultTuple<FileIngestionMetadata>(new Error(ErrorCodes.FileIngestionIdNotFound, id));
            }

            // The negation matters: onlyWorkspaceUpdate is true when no property change needs the
            // update privilege. On a workspace move, IsFileUpdateAllowed is then skipped.
            var onlyWorkspaceUpdate = !IsUpdatePrivilegeRequired(originalMetadataModel.Properties, properties, replaceExisting);
            var authErrors = AuthorizeUpdateMetadata(originalMetadataModel, workspace, onlyWorkspaceUpdate, authResult);
            if (authErrors != null)
            {
                return authErrors;
            }
            return _metadataStore.UpdateMetadataProperties(originalMetadataModel, replaceExisting, properties, expectedRevision, workspace, entity);
        }

        /// <summary>
        /// Create file path
        /// </summary>
        /// <param name="metadata">Metadata.</param>
        /// <param name="authResult">Authorization result.</param>
        /// <returns>A file path.</returns>
        public ResultTuple<string> CreateFilePath(FileIngestionMetadata metadata, AuthResult authResult)
        {
            var metadataModel = new FileIngestionMetadataModel(null, metadata);

            // The workspace is validated before upload permission is checked, which is the reverse
            // of the order in UploadFile.
            if (!_authHelper.ValidWorkspace(metadataModel.Workspace, authResult, out var authError))
            {
                return new ResultTuple<string>(authError);
            }

            if (!_authHelper.IsFileUploadAllowed(new[] { metadataModel }, authResult))
            {
                return new ResultTuple<string>(new Error(WebServicesErrorCodes.Unauthorized));
            }

            // Missing Name or RelativePath values reach the file store as null.
            metadataModel.Properties.TryGetValue(FileIngestionService.FileNameProperty, out var name);
            metadataModel.Properties.TryGetValue(FileIngestionService.RelativePathProperty, out var relativePath);

            // The workspace name, not its id, is handed to the file store for building the path.
            var workspaceName = _authHelper.GetWorkspaceName(metadata.Workspace, authResult);

            return new ResultTuple<string>(_fileStore.CreateFilePath(metadataModel.Id, name, relativePath, workspaceName));
        }

        /// <summary>
        /// Determines if a file exists.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <returns>True when file is present.</returns>
        public ResultTuple<bool> IsFilePresent(string filePath)
        {
            return _fileStore.IsFilePresent(filePath);
        }

        /// <summary>
        /// Upload file to the file store.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <param name="serviceGroup">The service group id.</param>
        /// <param name="stream">File stream.</param>
        /// <param name="mode">File mode.</param>
        /// <param name="metadata">Metadata.</param>
        /// <param name="entity">The enitity which triggered this update to FileIngestion. If the
        /// trigger of the update was another microservice. If the user or automated process caused the upload, this can be left null.</param>
        /// <param name="authResult">Auth result.</param>
        /// <returns>Number of bytes uploaded.</returns>
        public ResultTuple<long> UploadFile(string filePath, string serviceGroup, Stream stream, FileMode mode, FileIngestionMetadata metadata, Entity entity, AuthResult authResult)
        {
            // Permission is checked before the workspace is validated or its archived state read,
            // so an unauthorized caller gets Unauthorized whatever the workspace state.
            if (!_authHelper.IsFileUploadAllowed(new[] {new FileIngestionMetadataModel(filePath, metadata)}, authResult))
            {
                return new ResultTuple<long>(new Error(WebServicesErrorCodes.Unauthorized));
            }

            if (!_authHelper.ValidWorkspace(metadata.Workspace, authResult, out var authError))
            {
                return new ResultTuple<long>(authError);
            }

            if (IsWorkspaceArchived(metadata.Workspace, authResult))
            {
                var workspaceName = _authHelper.GetWorkspaceName(metadata.Workspace, authResult);
                return new ResultTuple<long>(new Error(SkylineErrorCodes.WorkspaceDisabled, workspaceName));
            }

            // Content is written before metadata. If a later step fails, the uploaded content
            // stays in the file store.
            var uploadResult = _fileStore.UploadFile(filePath, serviceGroup, stream, mode, metadata, entity);
            if (uploadResult.Error != null)
            {
                return uploadResult;
            }

            // Size is an int, so files too large for it store -1 while Size64 keeps the real
            // count. For example, 3,000,000,000 bytes gives Size = -1 and Size64 = 3000000000.
            metadata.Size = uploadResult.Result > Int32.MaxValue ? -1 : (int)uploadResult.Result;
            metadata.Size64 = uploadResult.Result;

            // Internal metadata is stored before the external copy. If StoreExternalMetadata
            // fails, the internal metadata record still exists.
            var metadataError = _metadataStore.StoreMetadata(new FileIngestionMetadataModel(filePath, metadata), entity);
            if (metadataError != null)
            {
                return new ResultTuple<long>(metadataError);
            }

            var externalError = _fileStore.StoreExternalMetadata(filePath, metadata);
            if (externalError != null)
            {
                return new ResultTuple<long>(externalError);
            }

            return new ResultTuple<long>(metadata.Size64);
        }

        /// <summary>
        /// Download a file by ID.
        /// </summary>
        /// <param name="id">Id.</param>
        /// <param name="serviceGroup">The service group id.</param>
        /// <param name="authResult">Authorization result.</param>
        /// <param name="fileName">Filename.</param>
        /// <param name="fileSize">File size.</param>
        /// <param name="stream">File stream.</param>
        /// <returns>Error.</returns>
        public Error DownloadFile(string id, string serviceGroup, AuthResult authResult, out string fileName, out long fileSize, out Stream stream)
        {
            fileName = null;
            // -1 marks an unknown size for callers when the method returns early with an error.
            fileSize = -1;
            stream = null;

            // As in the update path, the entry is fetched with the wildcard resource set. Access
            // is decided by IsFileDownloadAllowed below.
            var queryFilesResult = _metadataStore.QueryFiles(serviceGroup, skip: 0, take: 1, workspace: null, idsQuery: new IdsQuery { Ids = new List<string> { id } }, createdQuery: null,
                sizeMinQuery: null, sizeMaxQuery: null, pathQuery: null, extensionQuery: null, idQuery: null, propertiesQuery: null, resourceIds: allResourceIds, out _);
            if (queryFilesResult.Error != null)
            {
                return queryFilesResult.Error;
            }

            var metadataModel = queryFilesResult.Result.FirstOrDefault();
            if (metadataModel == null)
            {
                return new Error(ErrorCodes.FileIngestionIdNotFound, id);
            }

            if (!_authHelper.IsFileDownloadAllowed(new[] { metadataModel }, authResult))
            {
                return new Error(WebServicesErrorCodes.Unauthorized);
            }

            String filePath = metadataModel.Path;
            // Without a Name property, the id is the suggested download name.
            if (!metadataModel.Properties.TryGetValue(FileIngestionService.FileNameProperty, out fileName))
            {
                fileName = id;
            }

            // Size is stored as a long, so a file above Int32.MaxValue reports its real size.
            fileSize = metadataModel.Size;
            _traceLogger.Log(_fileIngestionStoreTracePoint, "Suggested filename: " + fileName);

            var fileDataResult = _fileStore.DownloadFile(id, authResult, filePath);
            if (fileDataResult.Error != null)
            {
                return fileDataResult.Error;
            }

            stream = fileDataResult.Result;

            return null;
        }

        /// <summary>
        /// Delete file(s)
        /// </summary>
        /// <param name="ids">Ids.</param>
        /// <param name="force">Force deletion if true.</param>
        /// <param name="serviceGroup">The service group id.</param>
        /// <param name="entity">The enitity which triggered this delete to FileIngestion. If the
        /// trigger of the delete was another microservice. If the user or automated process caused the upload, this can be left null.</param>
        /// <param name="authResult">Authorization result.</param>
        /// <returns>Error.</returns>
        public HttpError DeleteFiles(ICollection<string> ids, bool force, string serviceGroup, Entity entity, AuthResult authResult)
        {
            // This can occur after calling upload with failure. In that case, we want to clean up the half-uploaded file.
            if (!ids.Any())
            {
                return null;
            }

            var idsQuery = new IdsQuery
            {
                Ids = ids.ToList()
            };

            // take equals the number of requested ids. Duplicate ids make the count exceed the
            // distinct matches, and the mismatch check below then logs.
            var queryFilesResult = _metadataStore.QueryFiles(serviceGroup, skip: 0, take: ids.Count, workspace: null, idsQuery: idsQuery, createdQuery: null,
                sizeMinQuery: null, sizeMaxQuery: null, pathQuery: null, extensionQuery: null, idQuery: null, propertiesQuery: null, resourceIds: allResourceIds, out _);
            if (queryFilesResult.Error != null)
            {
                return new HttpError(queryFilesResult.Error);
            }

            var fileIngestionMetadataModels = queryFilesResult.Result;

            // Missing ids are logged only. Deletion continues with the entries that were found.
            if (fileIngestionMetadataModels.Count != ids.Count)
            {
                _traceLogger.Error("Not all specified file ids in the delete request exist.");
            }

            // Authorization covers only the found entries, and the whole request is rejected if
            // any one of them is not allowed.
            if (!_authHelper.IsFileDeleteAllowed(fileIngestionMetadataModels, authResult))
            {
                _traceLogger.Log(_fileIngestionStoreTracePoint, $"Unauthorized to delete files: {string.Join(",", fileIngestionMetadataModels.Select(q => q.Id))}");
                return new HttpError(new Error(WebServicesErrorCodes.Unauthorized));
            }

            // One archived workspace among the files blocks the entire delete before anything is
            // removed.
            if (IsAnyWorkspaceArchived(fileIngestionMetadataModels, authResult, out var archivedWorkspace))
            {
                var workspaceName = _authHelper.GetWorkspaceName(archivedWorkspace, authResult);
                return new HttpError(new Error(SkylineErrorCodes.WorkspaceDisabled, workspaceName));
            }

            var fileStoreErrors = _fileStore.DeleteFiles(fileIngestionMetadataModels, force, entity, out var deletedModelIds);
            // By now, some file specified by id may have been deleted. We track the unique ids, and use results to generate
            // respective errors for failed-to-delete files.
            var httpErrors = new HttpError(new Error(SkylineErrorCodes.OneOrMoreErrorsOccurred));
            if (fileStoreErrors != null && fileStoreErrors.Any())
            {
                // These are the found ids the file store did not delete, kept in input order. Each
                // is paired with its file store error.
                var notDeletedIds = fileIngestionMetadataModels.Select(qr => qr.Id).Except(deletedModelIds);
                // Since DeleteFiles will return in the same order as the input, we can just do a zip.
                foreach (var res in fileStoreErrors.Zip(notDeletedIds, (err, id) => new { Error = err, Id = id }))
                {
                    httpErrors.AddInnerError(res.Error, "file", res.Id);
                }
            }

            Error metadataError = null;
            // Metadata is removed only for ids whose content was deleted. Failed files keep their
            // metadata, so the file store and metadata stay in step.
            if (deletedModelIds.Any())
            {
                metadataError = _metadataStore.DeleteMetadata(deletedModelIds);
                if (metadataError != null)
                {
                    // A metadata failure covers the whole batch, so it carries no specific id.
                    httpErrors.AddInnerError(metadataError, "file", string.Empty);
                }
            }

            // The aggregate error is created up front but returned only when it gathered inner
            // errors; otherwise success is null.
            if (!httpErrors.InnerErrors.Any())
            {
                return null;
            }

            return httpErrors;
        }
        #endregion

        /// <summary>
        /// Returns false only when the request leaves the properties effectively unchanged. The
        /// caller reads false as a request that changes just the workspace.
        /// </summary>
        private bool IsUpdatePrivilegeRequired(Dictionary<string, string> originalProperties, Dictionary<string, string> newProperties, bool replaceExisting)
        {
            var isUpdatingName = newProperties.TryGetValue(FileIngestionService.FileNameProperty, out var updatingName);
            // The name check runs first and on its own. Its result is reused in the deletion rule
            // below.
            if (isUpdatingName && updatingName != originalProperties.GetValueOrDefault(FileIngestionService.FileNameProperty))
            {
                return true;
            }

            // Except on dictionaries compares whole key/value pairs. A key that is added, or an
            // existing key given a different value, therefore counts here and requires update
            // privilege.
            var hasDifferentMetadataKeys = newProperties.Except(originalProperties).Any();
            if (hasDifferentMetadataKeys)
            {
                return true;
            }

            if (replaceExisting)
            {
                var removedProperties = originalProperties.Except(newProperties);

                // Under replace mode, original pairs missing from the new set are removals.
                // Removing exactly one pair needs no update privilege unless the name is also
                // being changed. Removing two or more pairs, or one pair alongside a name change,
                // needs the privilege. For example, original {Name=a, X=1} with new {Name=a}
                // leaves one removal and no name change, so the result is false.
                if (removedProperties.Any() && (removedProperties.Count() != 1 || isUpdatingName))
                {
                    return true;
                }
            }
            return false;
        }

        private ResultTuple<FileIngestionMetadata> AuthorizeUpdateMetadata(FileIngestionMetadataModel metadata,
            string workspace, bool onlyWorkspaceUpdate, AuthResult authResult)
        {
            // A real move happens only when a workspace is given and differs from the stored one.
            // A null or unchanged workspace takes the plain update branch instead.
            if (workspace != null && metadata.Workspace != workspace)
            {
                // If changing workspaces, check FileDelete on original workspace
                if (!_authHelper.IsFileDeleteAllowed(new[] { metadata }, authResult))
                {
                    return new ResultTuple<FileIngestionMetadata>(new Error(WebServicesErrorCodes.Unauthorized));
                }

                // Also check FileUpload on new workspace
                // check workspace exists
                if (!_authHelper.ValidWorkspace(workspace, authResult, out var authError))
                {
                    return new ResultTuple<FileIngestionMetadata>(authError);
                }
                if (IsWorkspaceArchived(workspace, authResult))
                {
                    var workspaceName = _authHelper.GetWorkspaceName(workspace, authResult);
                    return new ResultTuple<FileIngestionMetadata>(new Error(SkylineErrorCodes.WorkspaceDisabled, workspaceName));
                }
                // Upload and update permissions are checked against a copy carrying the target
                // workspace, so the stored model's workspace is not altered before the metadata
                // store applies the change.
                var newMetadataModel = new FileIngestionMetadataModel(metadata.Path, metadata.ToFileIngestionMetadata())
                {
                    Workspace = workspace
                };
                if (!_authHelper.IsFileUploadAllowed(new[] { newMetadataModel }, authResult))
                {
                    return new ResultTuple<FileIngestionMetadata>(
                        new Error(WebServicesErrorCodes.Unauthorized));
                }

                // If updating properties/name, check update
                if (!onlyWorkspaceUpdate)
                {
                    if (!_authHelper.IsFileUpdateAllowed(new[] { newMetadataModel }, authResult))
                    {
                        return new ResultTuple<FileIngestionMetadata>(
                            new Error(WebServicesErrorCodes.Unauthorized));
                    }
                }
            }
            else
            {
                // In the non-move branch, archived and update checks apply to the file's current
                // workspace.
                if (IsWorkspaceArchived(metadata.Workspace, authResult))
                {
                    var workspaceName = _authHelper.GetWorkspaceName(metadata.Workspace, authResult);
                    return new ResultTuple<FileIngestionMetadata>(new Error(SkylineErrorCodes.WorkspaceDisabled, workspaceName));
                }
                if (!_authHelper.IsFileUpdateAllowed(new[] { metadata }, authResult))
                {
                    return new ResultTuple<FileIngestionMetadata>(
                        new Error(WebServicesErrorCodes.Unauthorized));
                }
            }
            return null;
        }

        private bool IsWorkspaceArchived(string workspace, AuthResult authResult)
        {
            return _authHelper.IsWorkspaceArchived(workspace, authResult);
        }

        private bool IsAnyWorkspaceArchived(ICollection<FileIngestionMetadataModel> metadataModels, AuthResult authResult, out string archivedWorkspace)
        {
            archivedWorkspace = null;
            // Each distinct workspace is checked once, however many files it holds. HashSet order
            // is not specified, so when several are archived, any one of them may be reported.
            var uniqueWorkspaces = new HashSet<string>();
            foreach (var metadataModel in metadataModels)
            {
                uniqueWorkspaces.Add(metadataModel.Workspace);
            }
            foreach (var workspace in uniqueWorkspaces)
            {
                if (IsWorkspaceArchived(workspace, authResult))
                {
                    archivedWorkspace = workspace;
                    return true;
                }
            }
            return false;
        }
    }
}
