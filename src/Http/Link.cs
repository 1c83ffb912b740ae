using Newtonsoft.Json;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// A navigation link.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class Link
    {

        /// <summary>
        /// Full URL or relative URL to the specified link.  Will not be populated if the user does not have the ability to perform the action.
        /// </summary>
        /// <value>Full URL or relative URL to the specified link.  Will not be populated if the user does not have the ability to perform the action.</value>
        [JsonProperty(PropertyName = "href", Required = Required.Always)]
        public string Href { get; set; }
    }
}
