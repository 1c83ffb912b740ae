using System.Collections.Generic;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class ListServiceGroupsResponse
    {
        /// <summary>
        /// Gets or Sets Links
        /// </summary>
        [JsonProperty("_links")]
        public ListServiceGroupsResponseLinks Links { get; set; }

        /// <summary>
        /// Service group values are also available by following link
        /// </summary>
        /// <value>Service group values are also available by following link</value>
        [JsonProperty("serviceGroups")]
        public List<ServiceGroup> ServiceGroups { get; set; }
    }
}
