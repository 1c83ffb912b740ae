using Newtonsoft.Json;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Request to update the properties of a file.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class UpdateMetadataRequest
    {
        /// <summary>
        /// Whether or not to keep existing properties.  If not, clear them out before adding the new ones
        /// </summary>
        /// <value>Whether or not to keep existing properties.  If not, clear them out before adding the new ones</value>
        [JsonProperty(PropertyName = "replaceExisting", Required = Required.Always)]
        public bool ReplaceExisting { get; set; }

        /// <summary>
        ///Gets or Sets Properties
        /// </summary>
        [JsonProperty(PropertyName = "properties", Required = Required.Always)]
        public Dictionary<string, string> Properties { get; set; }
    }
}
