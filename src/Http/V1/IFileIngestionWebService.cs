// ------------------------------------------------------------------------
// This is a generated file. Please don't change it! It might be
// overwritten. Edit the .openapi.yaml file and run the CodeGeneration task
// ------------------------------------------------------------------------
namespace NationalInstruments.Skyline.FileIngestion.Http.V1 {
    using System.CodeDom.Compiler;
    using System.IO;
    using NationalInstruments.Skyline.SkylineUtilities.WebServices;
    
    
    /// <summary>
    /// The File Ingestion service.
    /// </summary>
    [GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    public interface IFileIngestionWebService {
        
        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="id">ID of the file to be deleted</param>
        /// <param name="force">Force the file to be deleted.If a workspace, service group or the file are archived, setting this to true will delete the file for good.</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.NoContent)]
        [HttpAuthAttribute()]
        void Delete(IHttpRequest request, string id, bool force = default(bool));
        
        /// <summary>
        /// Deletes multiple (non archived) files.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="files">Files to be deleted</param>
        /// <param name="force">Force the file to be deleted.If a workspace, service group or the file are archived, setting this to true will delete the file for good.</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.OK)]
        [HttpAuthAttribute()]
        PartialSuccessResponse DeleteMultiple(IHttpRequest request, [HttpRequestDataAttribute()] DeleteMultipleRequest files, bool force = default(bool));
        
        /// <summary>
        /// Returns a list of file metadata (paginated) matching the query parameters. Deprecated: Use QueryAvailableFiles instead.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="skip">Sets the number of results to skip before returning any data.</param>
        /// <param name="take">
        /// Sets the maximum number of results to return.
        /// If value is set to 0, all results are returned.
        /// </param>
        /// <param name="orderBy">The field name to order by</param>
        /// <param name="orderByDescending">Specifies the sort order. Default is ascending.</param>
        /// <param name="id">
        /// Optional comma separated list of IDs to filter by. Default behavior is to not filter
        /// certain type of archived files, although the client can explicitly request those. Please see complete documentation.
        /// </param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.OK)]
        [HttpAuthAttribute()]
        QueryResponse ListAvailableFilesGET(IHttpRequest request, int skip = 0, int take = 0, string orderBy = default(string), bool orderByDescending = default(bool), string id = default(string));

        /// <summary>
        /// This endpoint returns only a list of service groups that match the filter.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.OK)]
        [HttpAuthAttribute()]
        ListServiceGroupsResponse ListServiceGroups(IHttpRequest request);
        
        /// <summary>
        /// Returns an HTTP 204 response. This is here to be used for health check (ping).
        /// </summary>
        /// <param name="request">HTTP request data</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.NoContent)]
        void Ping(IHttpRequest request);

        /// <summary>
        /// Returns a list of file metadata (paginated) matching the query parameters.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="skip">Sets the number of results to skip before returning any data.</param>
        /// <param name="take">
        /// Sets the maximum number of results to return.
        /// If value is set to 0, all results are returned.
        /// </param>
        /// <param name="workspace">Workspace ID to query. Default behavior is to not query archived files, although the client can explicitly request those. Please see complete documentation</param>
        /// <param name="query">Query parameters; match if any given (not null=, ignoring case and accents. Examples:  Path = '%February' ExtensionIn = '.spa', '.npa' ...</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.OK)]
        [HttpAuthAttribute()]
        QueryResponse QueryAvailableFiles(IHttpRequest request, [HttpRequestDataAttribute()] QueryAvailableFilesRequest query = default(QueryAvailableFilesRequest), int skip = 0, int take = 1000, string workspace = default(string));
        
        /// <summary>
        /// Downloads the stored file.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="id">ID of the file to be retrieved</param>
        /// <param name="inline">Specifies if the file should be rendered in the browser (Content-Disposition: inline)</param>
        [HttpAuthAttribute()]
        HttpResponse ReceiveFile(IHttpRequest request, string id, bool inline = default(bool));

        /// <summary>
        /// Returns supported root resources.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.OK)]
        RootEndpointResponse RootEndpoint(IHttpRequest request);
        
        /// <summary>
        /// Returns operations supported by this instance of the service.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="version">If set to 'latest', a call to /latest will display all the supported operations for the file ingestion service.</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.OK)]
        V1Operations RootEndpointWithVersion(IHttpRequest request, string version);
        
        /// <summary>
        /// Updates multiple properties of metadata of the specified file. Requires Auth.Service.Workspace.Files.Edit permission at a minimum
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="metadata">Metadata file</param>
        /// <param name="id">ID of the file to be updated</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.NoContent)]
        [HttpAuthAttribute()]
        void UpdateMetadata(IHttpRequest request, [HttpRequestDataAttribute()] UpdateMetadataRequest metadata, string id);
        
        /// <summary>
        /// Uploads a file to ACSE/SOLO along with optional metadata for the file.
        /// </summary>
        /// <param name="request">HTTP request data</param>
        /// <param name="workspace">ID of workspace to upload the file to</param>
        [HttpResponseDataAttribute(System.Net.HttpStatusCode.Created)]
        [HttpAuthAttribute()]
        UploadResponse Upload(IHttpRequest request, string workspace = default(string));
    }
}
