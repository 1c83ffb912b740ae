/*
 * Serves the version 1 HTTP endpoints of a file service. Each interface method logs to one trace
 * point, checks its query or multipart input, and passes the work to FileIngestionStore together
 * with the service group name and the caller's auth result. It then turns the store's result into
 * a response object or an error. Errors reach the client in one of two ways: some methods send
 * them through request.SendResponse and return null, and others return them as an HttpResponse.
 * The listing and query endpoints share BuildAvailableFilesResponse. GetEntity builds the acting
 * user from server variables for deletes, metadata updates and uploads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Amazon.S3;
using MongoDB.Bson;
using NationalInstruments.Internal;
using NationalInstruments.Skyline.FileIngestion.Extensions;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Model;
using NationalInstruments.Skyline.FileIngestion.Store;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;


namespace NationalInstruments.Skyline.FileIngestion.Http.V1

{
    /// <summary>
    /// Implements IFileIngestionWebService explicitly, so these endpoint methods can only be called
    /// through the interface and not on an HttpFacade reference.
    /// </summary>
    internal class HttpFacade : IFileIngestionWebService
    {
        private readonly ITraceLogger _traceLogger;
        /// <summary>
        /// The null initializer never holds at run time, because the constructor always assigns a
        /// trace point.
        /// </summary>
        private readonly TracePoint _httpV1InfoPoint = null;
        /// <summary>
        /// Supplies the ServiceGroupName that every store call is scoped to, and the trace logger.
        /// </summary>
        private readonly FileIngestionService _fileIngestionService;
        private readonly FileIngestionStore _fileIngestionStore;

        /// <summary>
        /// Root of every URL this class builds: the service-groups self link and the Uri returned
        /// after an upload.
        /// </summary>
        public const string BaseUrlSegment = "/nifile/v1/service-groups";
        public const string FilesUrlSegment = "/files";
        public const string QueryUrlSegment = "/query-files";
        public const string DeleteFilesUrlSegment = "/delete-files";
        public const string UploadUrlSegment = "/upload-files";
        public const string UpdateMetadataUrlSegment = "/update-metadata";
        public const string DataUrlSegment = "/data";
        public const string DefaultServiceGroup = "Default";

        /// <summary>
        /// Multipart field names that Upload uses to sort request parts into file, metadata and id
        /// parts.
        /// </summary>
        public const string FileFieldName = "file";
        public const string MetadataFieldName = "metadata";
        public const string IdFieldName = "id";

        public HttpFacade(FileIngestionService service, FileIngestionStore fileIngestionStore)
        {
            _fileIngestionService = service;
            _fileIngestionStore = fileIngestionStore;
            _traceLogger = service.TraceLogger;
            // The trace point is created once here and reused by every endpoint's log call.
            _httpV1InfoPoint = _traceLogger.MakeTracePoint("HttpV1Info");
        }

        /// <inheritdoc />
        RootEndpointResponse IFileIngestionWebService.RootEndpoint(IHttpRequest request)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Root endpoint request.", Thread.CurrentThread.ManagedThreadId);
            // The reported version is the assembly's file version, not the "v1" route segment.
            return new RootEndpointResponse() { Version = NIAssemblyInfo.FileVersion, V1 = new V1Operations() };
        }

        void IFileIngestionWebService.Ping(IHttpRequest request)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Ping request.", Thread.CurrentThread.ManagedThreadId);
        }

        /// <inheritdoc />
        ListServiceGroupsResponse IFileIngestionWebService.ListServiceGroups(IHttpRequest request)
        {
            _traceLogger.Log(_httpV1InfoPoint, "List service groups request.", Thread.CurrentThread.ManagedThreadId);
            // Only one group is ever listed: the default one, named from
            // SkylineEnvironmentConstants and built with the caller's auth result.
            var defaultServiceGroup = new ServiceGroup(request.AuthResult)
            {
                Name = SkylineEnvironmentConstants.DefaultServiceGroupName
            };

            return new ListServiceGroupsResponse()
            {
                Links = new ListServiceGroupsResponseLinks()
                {
                    Self = new Link
                    {
                        Href = BaseUrlSegment
                    }
                },
                ServiceGroups = new List<ServiceGroup>
                {
                    defaultServiceGroup
                }
            };
        }

        /// <inheritdoc />
        QueryResponse IFileIngestionWebService.ListAvailableFilesGET(IHttpRequest request, int skip, int take, string orderBy, bool orderByDescending, string id)
        {
            _traceLogger.Log(_httpV1InfoPoint, "List available files request.", Thread.CurrentThread.ManagedThreadId);

            // Only negative values are rejected, so skip and take of zero pass through to the
            // store. The error names the parameter that failed.
            if (skip < 0)
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, "skip")));
                return null;
            }

            if (take < 0)
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, "take")));
                return null;
            }

            // A comma-separated id list such as "a,b" becomes ["a","b"]. Entries are not trimmed,
            // so "a, b" yields " b". A null id leaves ids null.
            var ids = id?.Split(',').ToList();
            // numEntriesInDb is the store's total count, reported as TotalCount alongside the page
            // that skip and take select.
            var result = _fileIngestionStore.ListFiles(ids, _fileIngestionService.ServiceGroupName, skip, take, orderBy, orderByDescending, request.AuthResult, out var numEntriesInDb);
            if (result.Error != null)
            {
                // On error the shared builder sends the error itself and returns null.
                return BuildAvailableFilesResponse(request, new ResultTuple<List<FileMetadata>>(result.Error), numEntriesInDb, FilesUrlSegment);
            }
            // Each stored record is converted to the public FileMetadata shape in the context of
            // the caller's auth result.
            return BuildAvailableFilesResponse(request, new ResultTuple<List<FileMetadata>>(result.Result.Select(m => m.ToFileMetadata(request.AuthResult)).ToList()), numEntriesInDb, FilesUrlSegment);
        }

        /// <inheritdoc />
        PartialSuccessResponse IFileIngestionWebService.DeleteMultiple(IHttpRequest request, [HttpRequestData] DeleteMultipleRequest files, bool force)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Delete multiple files request.", Thread.CurrentThread.ManagedThreadId);
            // The acting user is recorded with the deletion.
            var entity = GetEntity(request);
            var result = _fileIngestionStore.DeleteFiles(files.Ids, force, _fileIngestionService.ServiceGroupName, entity, request.AuthResult);
            // A null result means nothing failed, and the method returns no body.
            if (result != null)
            {
                // With exactly one id, the caller gets a plain error response instead of a
                // partial-success body. A single inner error is reported with its own resource id.
                if (files.Ids.Count == 1)
                {
                    // A single inner error is reported with its own resource id. Otherwise the
                    // method falls back to the top-level error name and its first argument, which
                    // is null when there are no arguments.
                    if (result.InnerErrors.Count == 1)
                    {
                        var innerError = result.InnerErrors.First();
                        request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(innerError.Name), innerError.ResourceId)));
                        return null;
                    }

                    var arg = result.Args.FirstOrDefault();
                    request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(result.Name), arg)));
                    return null;
                }
                // With several ids, the failures are returned in a partial-success body and not as
                // an error status.
                return new PartialSuccessResponse()
                {
                    Error = result
                };
            }

            return null;
        }

        /// <inheritdoc />
        void IFileIngestionWebService.Delete(IHttpRequest request, string id, bool force)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Delete file request.", Thread.CurrentThread.ManagedThreadId);
            var entity = GetEntity(request);
            // The single id is wrapped in an array so that the same batch deletion path handles
            // it.
            var result = _fileIngestionStore.DeleteFiles(new[] { id }, force, _fileIngestionService.ServiceGroupName, entity, request.AuthResult);
            if (result != null)
            {
                if (result.InnerErrors.Count == 1)
                {
                    var innerError = result.InnerErrors.First();
                    // Unlike DeleteMultiple, the error's resource is the id from the URL and not
                    // innerError.ResourceId.
                    request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(innerError.Name), id)));
                    return;
                }

                var arg = result.Args.FirstOrDefault();
                request.SendResponse(new HttpResponse(new Error(ErrorCode.Lookup(result.Name), arg)));
            }
        }

        /// <inheritdoc />
        HttpResponse IFileIngestionWebService.ReceiveFile(IHttpRequest request, string id, bool inline)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Download file request.", Thread.CurrentThread.ManagedThreadId);

            // headerSent records whether streaming has begun, and so decides which error the catch
            // block returns.
            var outputHttpResponseCode = HttpStatusCode.OK;
            var headerSent = false;
            // The store reports the client file name, the length and an open stream through out
            // parameters. The using block disposes that stream on every exit, including the early
            // error return; C# allows a null stream in a using block.
            var resultError = _fileIngestionStore.DownloadFile(id, _fileIngestionService.ServiceGroupName, request.AuthResult, out string clientFileName, out long contentLength, out Stream inputStream);
            using (inputStream)
            {
                if (resultError != null)
                {
                    return new HttpResponse(resultError);
                }
                try
                {
                    // For example, inline false with the name a.txt gives: attachment;
                    // filename="a.txt". The invariant culture writes the length as plain digits
                    // with no grouping.
                    var outputHeaders = new Dictionary<string, string>
                    {
                        ["Content-Disposition"] = (inline ? "inline" : "attachment") + $"; filename=\"{clientFileName}\"",
                        ["Content-Length"] = contentLength.ToString(CultureInfo.InvariantCulture)
                    };

                    // A HEAD request is detected through the REQUEST_METHOD server variable,
                    // compared without regard to case. It gets the same headers with an empty
                    // body, and the file data is never copied.
                    if (request.Data.Variables.TryGetValue("REQUEST_METHOD", out var method) && method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
                    {
                        // When inline is true the content type is passed as null and not set to
                        // the binary download type.
                        return new HttpResponse(outputHttpResponseCode, inline ? null : "application/octet-stream", outputHeaders, Array.Empty<byte>());
                    }

                    // StreamResponse opens the output with the status and headers. Returning null
                    // afterwards means the response has already been written through that stream.
                    using (var outputStream = request.StreamResponse(outputHttpResponseCode, inline ? null : "application/octet-stream", outputHeaders))
                    {
                        headerSent = true;
                        inputStream.CopyTo(outputStream);
                    }

                    return null;
                }
                catch (Exception ex) when (ex is IOException || ex is AmazonS3Exception)
                {
                    // Only IOException and AmazonS3Exception are caught here; any other exception
                    // propagates. A failure after streaming began gives a transmission error, and
                    // one before it gives could-not-locate with the id.
                    if (headerSent)
                    {
                        return new HttpResponse(new Error(ErrorCodes.FileIngestionErrorTransmittingFile));
                    }
                    return new HttpResponse(new Error(ErrorCodes.FileIngestionCouldNotLocateFile, id));
                }
            }
        }

        /// <summary>
        /// Returns null for a null request. If Data or Variables is null, the null-conditional
        /// chain skips the lookup and the empty-string default remains.
        /// </summary>
        private static Entity GetEntity(IHttpRequest request)
        {
            if (request == null)
            {
                return null;
            }
            var userName = string.Empty;
            request?.Data?.Variables?.TryGetValue("USER_NAME", out userName);

            var remoteUserId = string.Empty;
            request?.Data?.Variables?.TryGetValue("REMOTE_USER", out remoteUserId);
            // Id comes from REMOTE_USER and Name from USER_NAME.
            return new Entity()
            {
                Id = remoteUserId,
                Name = userName
            };
        }

        void IFileIngestionWebService.UpdateMetadata(IHttpRequest request, UpdateMetadataRequest metadata, string id)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Update metadata request", Thread.CurrentThread.ManagedThreadId);
            // Passes the replace flag, expected revision and workspace straight to the store.
            // Success sends no body; only an error is sent.
            var result = _fileIngestionStore.UpdateMetadataProperties(id, _fileIngestionService.ServiceGroupName, metadata.ReplaceExisting, metadata.Properties, metadata.ExpectedRevision, metadata.Workspace, GetEntity(request), request.AuthResult);
            if (result.HasError)
                request.SendResponse(new HttpResponse(result.Error));
        }

        /// <inheritdoc />
        QueryResponse IFileIngestionWebService.QueryAvailableFiles(IHttpRequest request, QueryAvailableFilesRequest query, int skip, int take, string workspace)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Query available files request.", Thread.CurrentThread.ManagedThreadId);

            if (skip < 0)
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, "skip")));
                return null;
            }

            if (take < 0)
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.InvalidValueForQueryParameter, "take")));
                return null;
            }

            // Every filter is read through null-conditional access, so a null query or an absent
            // filter reaches the store as null. The literal null fills one filter slot that this
            // endpoint never supplies. Property filters that convert to null are dropped from the
            // list.
            var result = _fileIngestionStore.QueryFilesWithPathAccessCheck(
                    _fileIngestionService.ServiceGroupName,
                    skip,
                    take,
                    workspace,
                    query?.IdsQuery,
                    query?.CreatedQuery?.ToDateQueryEntry(),
                    query?.SizeMinQuery?.ToIntQueryEntry(),
                    query?.SizeMaxQuery?.ToIntQueryEntry(),
                    null,
                    query?.ExtensionQuery?.ToStringQueryEntry(),
                    query?.IdQuery?.ToStringQueryEntry(),
                    query?.PropertiesQuery?.Select(q => q?.ToStringQueryEntry()).DropNulls().ToList(),
                    request.AuthResult,
                    out var numEntriesInDb);

            if (result.Error != null)
            {
                // Self links for query results use QueryUrlSegment, while the plain listing uses
                // FilesUrlSegment.
                return BuildAvailableFilesResponse(request, new ResultTuple<List<FileMetadata>>(result.Error), numEntriesInDb, QueryUrlSegment);
            }

            return BuildAvailableFilesResponse(request, new ResultTuple<List<FileMetadata>>(result.Result.Select(m => m.ToFileMetadata(request.AuthResult)).ToList()), numEntriesInDb, QueryUrlSegment);
        }

        /// <inheritdoc />
        UploadResponse IFileIngestionWebService.Upload(IHttpRequest request, string workspace)
        {
            _traceLogger.Log(_httpV1InfoPoint, "Upload file request.", Thread.CurrentThread.ManagedThreadId);
            // A request that is not multipart is rejected with the must-select-a-file error before
            // any parts are read.
            if (request.RequestDataType != RequestDataType.MultiPart)
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.MustSelectAFileForUpload)));
                return null;
            }

            var response = new UploadResponse();

            var fileParts = request.RequestDataParts.Where(p => p.Metadata.FieldName == FileFieldName).ToList();
            // idParts holds every part whose field is neither file nor metadata, so a part named
            // id is counted both here and in namedIdParts.
            var idParts = request.RequestDataParts.Where(p => p.Metadata.FieldName != FileFieldName && p.Metadata.FieldName != MetadataFieldName).ToList();
            var metadataParts = request.RequestDataParts.Where(p => p.Metadata.FieldName == MetadataFieldName).ToList();
            var namedIdParts = request.RequestDataParts.Where(p => p.Metadata.FieldName == IdFieldName).ToList();

            // check for invalid input
            if (
                idParts.Count > 1                // multiple ids found
                || (idParts.Count == 0 && fileParts.Count != 1) // no id and not exactly one file
                || metadataParts.Count > 1) // invalid input metadata
            {
                request.SendResponse(new HttpResponse(new Error(ErrorCodes.FileIngestionMalformedRequest)));
                return null;
            }

            // For example, one "file" part plus one "id" part passes validation and takes the file
            // part as content. A request with no "file" part and a single other part uses that
            // part as the content.
            var filePart = fileParts.Count == 1 ? fileParts[0] : idParts[0]; // if there's a single file part, use that.  Otherwise, use the single part that is neither file nor metadata.
            var namedIdPart = namedIdParts.FirstOrDefault(); // value of part with name "id"
            var metadataPart = metadataParts.FirstOrDefault();

            _traceLogger.Log(_httpV1InfoPoint, string.Format("Multipart file size = {0}", filePart.Metadata.Size));
            // MaxFileSize is 2^53, the largest integer a JSON number (a double) holds
            // exactly. Larger sizes are rejected before any id, metadata or path work is done. The
            // error carries "0" and the limit as its arguments.
            if (filePart.Metadata.Size > FileIngestionService.MaxFileSize)
            {
                request.SendResponse(new HttpResponse(new Error(ErrorCodes.FileIngestionMaxSizeExceeded, "0", FileIngestionService.MaxFileSize.ToString(CultureInfo.InvariantCulture))));
                return null;
            }

            // if there's a new id, use it
            var metadataId = new BsonObjectId(ObjectId.GenerateNewId()); // generate a new id
            if (namedIdPart != null)
            {
                // if the 'id' part exists, it is user-defined
                try
                {
                    if (ObjectId.TryParse(namedIdPart.BufferUtf8Data(), out var objectId))
                    {
                        metadataId = new BsonObjectId(objectId);
                    }
                }
                catch (Exception internalError) when (internalError is InvalidOperationException || internalError is TimeoutException || internalError is SkylineException)
                {
                    request.SendResponse(new HttpResponse(new Error(ErrorCodes.FileIngestionInvalidIdFormat)));
                    return null;
                }
            }

            // if there's metadata, update the in-memory metadata
            Dictionary<string, string> passedProperties;
            try
            {
                // The metadata part must be a JSON object of string values; a missing part gives
                // an empty dictionary. A parse failure is thrown rather than sent, and since it
                // sits outside the later catch it propagates to the caller.
                passedProperties = metadataPart?.BufferJsonData<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                _traceLogger.Error("Malformed JSON on metadata part: {0}", ex);
                throw new SkylineException(new Error(ErrorCodes.FileIngestionInvalidMetadataPart), ex);
            }

            var metaData = new FileIngestionMetadata
            {
                Id = metadataId.ToString(),
                Properties = passedProperties,
                ServiceGroup = _fileIngestionService.ServiceGroupName,
                Workspace = workspace ?? request.AuthResult?.DefaultWorkspace?.Id
            };

            var clientFileName = string.Empty;
            if (!string.IsNullOrWhiteSpace(filePart.Metadata.ClientFileName))
            {
                // Each of the platform's invalid file-name characters, plus *, : and ?, is
                // replaced with an underscore. For example, a:b?.txt becomes a_b_.txt.
                var invalidFileNameChars = Path.GetInvalidFileNameChars().Concat(new[] { '*', ':', '?' }); // windows doesn't like uploading certain characters, so remove those characters from filename
                clientFileName = filePart.Metadata.ClientFileName;
                foreach (var invalidFileNameChar in invalidFileNameChars)
                {
                    clientFileName = clientFileName.Replace(invalidFileNameChar, '_');
                }
                // A file name already supplied in the metadata part takes precedence over the
                // cleaned client name. A blank client name leaves the property untouched.
                if (!metaData.Properties.ContainsKey(FileIngestionService.FileNameProperty))
                {
                    metaData.Properties[FileIngestionService.FileNameProperty] = clientFileName;
                }
            }

            // The file path is filled in only after CreateFilePath succeeds; until then the
            // partial file carries the id, metadata and auth result.
            var partialFile = new PartialFile(metadataId, metaData, null)
            {
                AuthResult = request.AuthResult
            };
            // Path errors are sent before any file data is read from the request.
            var pathResults = _fileIngestionStore.CreateFilePath(metaData, request.AuthResult); // get full path to use when storing file

            if (pathResults.Error != null)
            {
                request.SendResponse(new HttpResponse(pathResults.Error));
                return null;
            }

            partialFile.FilePath = pathResults.Result;

            try
            {
                _traceLogger.Log(_httpV1InfoPoint, "Thread {0} writing file from HTTP to disk...", Thread.CurrentThread.ManagedThreadId);
                var entity = GetEntity(request);
                // Streams the part data to the store with FileMode.Create, together with the
                // metadata and the acting user.
                var storeResults = _fileIngestionStore.UploadFile(partialFile.FilePath, _fileIngestionService.ServiceGroupName, filePart.StreamData(), FileMode.Create, metaData, entity, request.AuthResult);
                if (storeResults.Error != null)
                {
                    _traceLogger.Error("Error while storing file.", storeResults.Error);
                    request.SendResponse(new HttpResponse(storeResults.Error));
                    return null;
                }
                _traceLogger.Log(_httpV1InfoPoint, "Thread {0} write complete.", Thread.CurrentThread.ManagedThreadId);
            }
            catch (Exception ex)
            {
                // On any exception the file at the path is deleted as a best effort, with delete
                // failures ignored. A SkylineException that carries an Error is sent to the
                // client, and every other exception is rethrown.
                try
                {
                    File.Delete(partialFile.FilePath);
                }
                catch { }
                if (ex is SkylineException skylineException)
                {
                    var error = skylineException.Error;
                    if (error != null)
                    {
                        request.SendResponse(new HttpResponse(error));
                        return null;
                    }
                }
                throw;
            }

            // For example, group Default and id X give /nifile/v1/service-groups/Default/files/X.
            response.Uri = BaseUrlSegment + "/" + _fileIngestionService.ServiceGroupName + FilesUrlSegment + "/" + partialFile.Metadata.Id;
            return response;
        }

        V1Operations IFileIngestionWebService.RootEndpointWithVersion(IHttpRequest request, string version)
        {
            _traceLogger.Log(_httpV1InfoPoint, $"Root endpoint with version ({version}) request.", Thread.CurrentThread.ManagedThreadId);

            // Only the exact, case-sensitive string "v1" is accepted; any other version is
            // answered with NotFound.
            if (version == "v1")
            {
                return new V1Operations();
            }
            else
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NotFound)));
                return null;
            }
        }

        /// <summary>
        /// Shared by the listing and query endpoints. An error is sent and null returned; otherwise
        /// totalCount and the page of files are wrapped with selfUrl as the self link.
        /// </summary>
        private static QueryResponse BuildAvailableFilesResponse(IHttpRequest request, ResultTuple<List<FileMetadata>> result, long totalCount, string selfUrl)
        {
            if (result.HasError)
            {
                request.SendResponse(new HttpResponse(result.Error));
                return null;
            }
            var response = new QueryResponse(request.AuthResult, selfUrl);
            response.TotalCount = totalCount;
            response.AvailableFiles = result.Result;
            return response;
        }
    }
}
