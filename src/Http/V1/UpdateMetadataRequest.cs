using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class UpdateMetadataRequest 
    {
        /// <summary>
        /// Gets or Sets ReplaceExisting
        /// </summary>
        [JsonProperty("replaceExisting", Required=Required.Always)]
        public bool ReplaceExisting { get; set; }

        /// <summary>
        /// Gets or Sets ExpectedRevision
        /// </summary>
        [JsonProperty("expectedRevision")]
        public int? ExpectedRevision { get; set; }

        /// <summary>
        /// Gets or Sets Properties
        /// </summary>
        [JsonProperty("properties", Required=Required.Always)]
        public Dictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Workspace where import operation should occur.
        /// </summary>
        /// <value>Workspace where import operation should occur.</value>
        [JsonProperty("workspace")]
        public string Workspace { get; set; }
    }
}
