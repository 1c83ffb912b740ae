using System.Collections.Generic;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class DeleteMultipleRequest
    {
        /// <summary>
        /// Gets or Sets Ids
        /// </summary>
        [JsonProperty("ids", Required=Required.Always)]
        public List<string> Ids { get; set; }
    }
}
