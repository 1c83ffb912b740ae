using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Represents the File Ingestion microservice.
    /// Any REST API changes will require a full rebuild of the file ingestion microservice and swagger client
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public interface IFileIngestionWebService
    {
        /// <summary>
        /// Delete File
        /// </summary>
        /// <param name="id">File Guid.</param>
        [HttpResponseData(System.Net.HttpStatusCode.NoContent)]
        void Delete(IHttpRequest request, string id);

        /// <summary>
        /// Delete Multiple Files.
        /// </summary>
        /// <param name="files">Files to be deleted. Authorization to files is checked by the service group headers.</param>
        [HttpResponseData(System.Net.HttpStatusCode.NoContent)]
        void DeleteMultiple(IHttpRequest request, [HttpRequestData] DeleteMultipleRequest files);

        /// <summary>
        /// List Available Files (Has been superseded by queryAvailableFiles)
        /// </summary>
        /// <remarks>id param is the id of a specific file to pull info about</remarks>
        /// <param name="skip">Number of items to skip.Default is 0.</param>
        /// <param name="take">Number of items to return.Default is 0 which means unlimited.</param>
        /// <param name="orderBy">Order by field.Default is to not order the results.</param>
        /// <param name="orderByDescending">True to sort descending.Default is false.</param>
        /// <param name="id">Id of the file to pull info about</param>
        [HttpResponseData(System.Net.HttpStatusCode.OK)]
        QueryResponse ListAvailableFilesGET(IHttpRequest request, uint skip = 0, uint take = 0, string orderBy = default(string), bool orderByDescending = false, string id = default(string));

        /// <summary>
        /// List Service Groups
        /// </summary>
        /// <remarks>List service groups user has access to.</remarks>
        [HttpResponseData(System.Net.HttpStatusCode.OK)]
        ListServiceGroupsResponse ListServiceGroups(IHttpRequest request);

        /// <summary>
        /// Ping service
        /// </summary>
        /// <remarks>This is a simple ping endpoint to verify that the server is running</remarks>
        [HttpResponseData(System.Net.HttpStatusCode.NoContent)]
        void Ping(IHttpRequest request);

        /// <summary>
        /// List Available Files 
        /// </summary>
        /// <param name="skip">Number of items to skip.Default is 0.</param>
        /// <param name="take">Number of items to return.Default is 1000.</param>
        [HttpResponseData(System.Net.HttpStatusCode.OK)]
        QueryResponse QueryAvailableFiles(IHttpRequest request, [HttpRequestData] QueryAvailableFilesRequest query = default(QueryAvailableFilesRequest), uint skip = 0, uint take = 1000);

        /// <summary>
        /// Receive File
        /// </summary>
        HttpResponse ReceiveFile(IHttpRequest request, string id, bool inline = default(bool));

        /// <summary>
        /// Root endpoint
        /// </summary>
        /// <remarks>Used to determine supported versions and navigate the API.</remarks>
        [HttpResponseData(System.Net.HttpStatusCode.OK)]
        RootEndpointResponse RootEndpoint(IHttpRequest request);

        /// <summary>
        /// Root endpoint with version
        /// </summary>
        [HttpResponseData(System.Net.HttpStatusCode.OK)]
        V1Operations RootEndpointWithVersion(IHttpRequest request, string version);

        /// <summary>
        /// Update metadata
        /// </summary>
        /// <param name="id">File Guid.</param>
        /// <param name="metadata">Metadata options or users with elevated privileges.</param>
        [HttpResponseData(System.Net.HttpStatusCode.NoContent)]
        void UpdateMetadata(IHttpRequest request, [HttpRequestData] UpdateMetadataRequest metadata, string id);

        /// <summary>
        /// Upload
        /// </summary>
        [HttpResponseData(System.Net.HttpStatusCode.Created)]
        UploadResponse Upload(IHttpRequest request);
    }
}
