using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class RootEndpointResponse 
    {
        /// <summary>
        /// Gets or Sets V1
        /// </summary>
        [JsonProperty("v1")]
        public V1Operations V1 { get; set; }

        /// <summary>
        /// Gets or Sets Version
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
