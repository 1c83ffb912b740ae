using System;
using Newtonsoft.Json;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Linq;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Root endpoint for the whole HTTP API.  Used to determine supported versions and navigate the API.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class RootEndpointResponse
    {
        /// <summary>
        /// Gets or Sets V1
        /// </summary>
        [JsonProperty(PropertyName = "v1")]
        public V1Operations V1 { get; set; }

        /// <summary>
        /// The version of the microservice that this HTTP API came from
        /// </summary>
        /// <value>The version of the microservice that this HTTP API came from</value>
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }
    }
}
