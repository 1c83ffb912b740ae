using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class ListServiceGroupsResponseLinks
    {
        /// <summary>
        /// Self URL
        /// </summary>
        /// <value>Self URL</value>
        [JsonProperty("self")]
        public Link Self { get; set; }
    }
}
