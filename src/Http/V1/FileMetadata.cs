using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities.Auth;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    /// <summary>
    /// Metadata information for a file.
    /// </summary>
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class FileMetadata
    {
        public FileMetadata(AuthResult authResult, string serviceGroup, string fileId)
        {
            Links = new Dictionary<string, Link>();
            var selfLink = $"/nifile/v1/service-groups/{serviceGroup}/files/{fileId}";
            Links["self"] = new Link{
                Href = selfLink
            };
            if (PolicyEvaluator.HasAction("file:Download", authResult.Policies))
            {
                Links["data"] = new Link
                {
                    Href = $"{selfLink}/data"
                };
            }
            if (PolicyEvaluator.HasAction("file:Update", authResult.Policies))
            {
                Links["updateMetadata"] = new Link
                {
                    Href = $"{selfLink}/update-metadata"
                };
            }
            if (PolicyEvaluator.HasAction("file:Delete", authResult.Policies))
            {
                Links["delete"] = new Link
                {
                    Href = $"{selfLink}"
                };
            }
        }
        // For compatibility with the older API that only returned file ID on CreateFile endpoint
        public bool ShouldSerializePath()
        {
            return !String.IsNullOrEmpty(Path);
        }

        [JsonProperty("_links")]
        public Dictionary<string, Link> Links { get; set; }

        /// <summary>
        /// File creation time.
        /// </summary>
        [JsonProperty("created")]
        public DateTime? Created { get; set; }

        /// <summary>
        /// File identifier.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// File path. Only returned for old create endpoint.
        /// </summary>
        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>
        /// The file properties as key/value pairs. This property is only used with formParams and is serialized as a JSON string. If both \"properties\" and \"properties[<key>]\" are set, the individual properties will be added to the \"properties\" object.
        /// </summary>
        [JsonProperty("properties")]
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// File metadata revision, incremented when metadata is updated.
        /// </summary>
        [JsonProperty("metaDataRevision")]
        public int? MetaDataRevision { get; set; }

        /// <summary>
        /// File service group identifier.
        /// </summary>
        [JsonProperty("serviceGroup")]
        public string ServiceGroup { get; set; }

        /// <summary>
        /// Size of the file in bytes.
        /// </summary>
        [JsonProperty("size")]
        public int? Size { get; set; }

        /// <summary>
        /// Size of the file in bytes.
        /// </summary>
        [JsonProperty("size64")]
        public long? Size64 { get; set; }

        /// <summary>
        /// Workspace where the file is stored.
        /// </summary>
        [JsonProperty("workspace")]
        public string Workspace { get; set; }

        /// <summary>
        /// Time of the last update to the file.
        /// </summary>
        [JsonProperty("lastUpdatedTimestamp")]
        public DateTime? LastUpdatedTimestamp { get; set; }
    }
}
