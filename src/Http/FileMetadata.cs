using System;
using Newtonsoft.Json;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Metadata of a file with its navigation links.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class FileMetadata
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileMetadata" /> class.
        /// </summary>
        /// <param name="privileges">The privileges that this client has as a signed in user.</param>
        /// <param name="serviceGroup">The service group associated with the file.</param>
        /// <param name="fileId">The id of this particular file.</param>
        public FileMetadata(Privileges privileges, string serviceGroup, string fileId)
        {
            this.Links = new Dictionary<string, Link>();
            var baseUrl = "/nifile/v1/service-groups/" + serviceGroup + "/files/" + fileId;
            this.Links["self"] = new Link { Href = baseUrl };
            if (privileges.CanDownload)
            {
                this.Links["data"] = new Link { Href = baseUrl + "/data" };
            }
            if (privileges.CanModify)
            {
                this.Links["delete"] = new Link { Href = baseUrl };
                this.Links["updateMetadata"] = new Link { Href = baseUrl + "/update-metadata" };
            }
        }

        /// <summary>
        /// Gets or Sets Links
        /// </summary>
        [JsonProperty(PropertyName = "_links")]
        public Dictionary<string, Link> Links { get; set; }

        /// <summary>
        /// Index for sorting the files list
        /// </summary>
        [JsonProperty(PropertyName = "created")]
        public DateTime? Created { get; set; }

        /// <summary>
        /// Id of the file
        /// </summary>
        /// <value>Id of the file</value>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        ///Gets or Sets Properties
        /// </summary>
        [JsonProperty(PropertyName = "properties")]
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Service group where the file was uploaded
        /// </summary>
        /// <value>Service group where the file was uploaded</value>
        [JsonProperty(PropertyName = "serviceGroup")]
        public string ServiceGroup { get; set; }

        /// <summary>
        /// Max value is 2147483647
        /// Will be deprecated soon. Use the size64 property instead.
        /// </summary>
        /// <value>Max value is 2147483647 Will be deprecated soon. Use the size64 property instead.</value>
        [JsonProperty(PropertyName = "size")]
        public int? Size { get; set; }

        /// <summary>
        /// Size of the file in bytes (64-bit integer)
        /// </summary>
        /// <value>Size of the file in bytes (64-bit integer)</value>
        [JsonProperty(PropertyName = "size64")]
        public long? Size64 { get; set; }
    }
}
