using System.Collections.Generic;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Result of a file listing or query, with its navigation links.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class QueryResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="QueryResponse"/> class.
        /// </summary>
        /// <param name="privileges">The privileges that this client has as a signed in user.</param>
        /// <param name="self">The self link.</param>
        public QueryResponse(Privileges privileges, string self)
        {
            this.Links = new Dictionary<string, Link>();
            var baseUrl = "/nifile/v1/service-groups/" + SkylineEnvironmentConstants.DefaultServiceGroupName;
            this.Links["self"] = new Link { Href = baseUrl + self };
            if (privileges.CanView)
            {
                this.Links["search"] = new Link { Href = baseUrl + "/files" };
                this.Links["query"] = new Link { Href = baseUrl + "/query-files" };
            }
            if (privileges.CanUpload)
            {
                this.Links["upload"] = new Link { Href = baseUrl + "/upload-files" };
            }
            if (privileges.CanModify)
            {
                this.Links["deleteFiles"] = new Link { Href = baseUrl + "/delete-files" };
            }
        }

        /// <summary>
        /// Gets or Sets Links
        /// </summary>
        [JsonProperty(PropertyName = "_links")]
        public Dictionary<string, Link> Links { get; set; }

        /// <summary>
        /// Gets or Sets AvailableFiles
        /// </summary>
        [JsonProperty(PropertyName = "availableFiles")]
        public List<FileMetadata> AvailableFiles { get; set; }

        /// <summary>
        /// The count of items available with the query after the skip and take are applied
        /// </summary>
        /// <value>The count of items available with the query after the skip and take are applied</value>
        [JsonProperty(PropertyName = "totalCount")]
        public int? TotalCount { get; set; }
    }
}
