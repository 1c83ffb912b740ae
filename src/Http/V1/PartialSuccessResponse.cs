using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class PartialSuccessResponse
    {
        /// <summary>
        /// Gets or Sets Error
        /// </summary>
        [JsonProperty("error")]
        public HttpError Error { get; set; }
    }
}
