using Newtonsoft.Json;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Links of the service groups list.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class ListServiceGroupsResponseLinks
    {
        /// <summary>
        /// Gets or Sets Self
        /// </summary>
        [JsonProperty(PropertyName = "self")]
        public Link Self { get; set; }
    }
}
