using System.Collections.Generic;
using Newtonsoft.Json;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// List of service groups available to the user.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class ListServiceGroupsResponse
    {
        /// <summary>
        /// Gets or Sets Links
        /// </summary>
        [JsonProperty(PropertyName = "_links")]
        public ListServiceGroupsResponseLinks Links { get; set; }

        /// <summary>
        /// Gets or Sets ServiceGroups
        /// </summary>
        [JsonProperty(PropertyName = "serviceGroups")]
        public List<ServiceGroup> ServiceGroups { get; set; }

    }
}
