using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class Link
    {
        /// <summary>
        /// Absolute URL
        /// </summary>
        /// <value>Absolute URL</value>
        [JsonProperty("href", Required=Required.Always)]
        public string Href { get; set; }
    }
}
