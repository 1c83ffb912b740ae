using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.CodeDom.Compiler;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.FileIngestion.Http.V1
{
    [GeneratedCode("niwsamqp-openapi-generator", "2.1.4")]
    public class V1Operations 
    {
        /// <summary>
        /// Gets or Sets Operations
        /// </summary>
        [JsonProperty("operations")]
        public V1OperationsOperations Operations { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public V1Operations()
        {
            Operations = new V1OperationsOperations()
            {
                DeleteFiles = new Operation
                {
                    Available = true,
                    Version = 2
                },
                DownloadData = new Operation
                {
                    Available = true,
                    Version = 1
                },
                ListFiles = new Operation
                {
                    Available = true,
                    Version = 3
                },
                QueryFiles = new Operation
                {
                    Available = true,
                    Version = 2
                },
                UpdateMetadata = new Operation
                {
                    Available = true,
                    Version = 2
                },
                UploadFiles = new Operation
                {
                    Available = true,
                    Version = 2
                }
            };
        }
    }
}
