using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.CodeDom.Compiler;
using NationalInstruments.Skyline;
using NationalInstruments.Skyline.MessageBus.Auth;
using SkylineEnvironmentConstants = NationalInstruments.Skyline.SkylineUtilities.SkylineEnvironmentConstants;
using PolicyEvaluator = NationalInstruments.Skyline.SkylineUtilities.Auth.PolicyEvaluator;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class QueryResponse
    {
        /// <summary>
        /// Gets or Sets AvailableFiles
        /// </summary>
        [JsonProperty("availableFiles")]
        public List<FileMetadata> AvailableFiles { get; set; }

        /// <summary>
        /// Gets or Sets Links
        /// </summary>
        [JsonProperty("_links")]
        public Dictionary<string, Link> Links { get; set; }

        /// <summary>
        /// The count of files matching the criteria
        /// </summary>
        /// <value>The count of files matching the criteria</value>
        [JsonProperty("totalCount")]
        public long? TotalCount { get; set; }

        public QueryResponse(AuthResult authResult, string self)
        {
            Links = new Dictionary<string, Link>();

            var url = "/nifile/v1/service-groups/" + SkylineEnvironmentConstants.DefaultServiceGroupName;
            Links["self"] = new Link { Href = url + self };

            if (PolicyEvaluator.HasAction("file:Query", authResult.Policies))
            {
                Links["search"] = new Link { Href = url + "/files" };
                Links["query"] = new Link { Href = url + "/query-files" };
            }

            if (PolicyEvaluator.HasAction("file:Upload", authResult.Policies))
            {
                Links["upload"] = new Link { Href = url + "/upload-files" };
            }

            if (PolicyEvaluator.HasAction("file:Delete", authResult.Policies))
            {
                Links["deleteFiles"] = new Link { Href = url + "/delete-files" };
            }
        }
    }
}
