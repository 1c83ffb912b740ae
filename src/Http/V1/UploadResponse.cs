using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UploadResponse 
    {
        /// <summary>
        /// Gets or Sets Uri
        /// </summary>
        [JsonProperty("uri")]
        public string Uri { get; set; }
    }
}
