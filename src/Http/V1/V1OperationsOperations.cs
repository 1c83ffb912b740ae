using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.CodeDom.Compiler;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class V1OperationsOperations 
    {
        /// <summary>
        /// Gets or Sets DeleteFiles
        /// </summary>
        [JsonProperty("deleteFiles")]
        public Operation DeleteFiles { get; set; }

        /// <summary>
        /// Gets or Sets DownloadData
        /// </summary>
        [JsonProperty("downloadData")]
        public Operation DownloadData { get; set; }

        /// <summary>
        /// Gets or Sets ListFiles
        /// </summary>
        [JsonProperty("listFiles")]
        public Operation ListFiles { get; set; }

        /// <summary>
        /// Gets or Sets QueryFiles
        /// </summary>
        [JsonProperty("queryFiles")]
        public Operation QueryFiles { get; set; }

        /// <summary>
        /// Gets or Sets UpdateMetadata
        /// </summary>
        [JsonProperty("updateMetadata")]
        public Operation UpdateMetadata { get; set; }

        /// <summary>
        /// Gets or Sets UploadFiles
        /// </summary>
        [JsonProperty("uploadFiles")]
        public Operation UploadFiles { get; set; }
    }
}
