using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Operations available in version 1 of the API.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class V1Operations
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="V1Operations"/> class.
        /// </summary>
        /// <param name="privileges">The privileges that this client has as a signed in user.</param>
        public V1Operations(Privileges privileges)
        {
            this.Operations = new V1OperationsOperations { DeleteFiles = new Operation { Available = privileges.CanModify, Version = 1 }, DownloadData = new Operation { Available = privileges.CanDownload, Version = 1 }, ListFiles = new Operation { Available = privileges.CanView, Version = 2 }, UpdateMetadata = new Operation { Available = privileges.CanModify, Version = 1 }, UploadFiles = new Operation { Available = privileges.CanUpload, Version = 1 } };
        }

        /// <summary>
        /// Gets or Sets Operations
        /// </summary>
        [JsonProperty(PropertyName = "operations")]
        public V1OperationsOperations Operations { get; set; }
    }

    /// <summary>
    /// A list of operations for version 1
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class V1OperationsOperations
    {

        /// <summary>
        /// Gets or Sets DeleteFiles
        /// </summary>
        [JsonProperty(PropertyName = "deleteFiles")]
        public Operation DeleteFiles { get; set; }

        /// <summary>
        /// Gets or Sets DownloadData
        /// </summary>
        [JsonProperty(PropertyName = "downloadData")]
        public Operation DownloadData { get; set; }

        /// <summary>
        /// Gets or Sets ListFiles
        /// </summary>
        [JsonProperty(PropertyName = "listFiles")]
        public Operation ListFiles { get; set; }

        /// <summary>
        /// Gets or Sets UpdateMetadata
        /// </summary>
        [JsonProperty(PropertyName = "updateMetadata")]
        public Operation UpdateMetadata { get; set; }

        /// <summary>
        /// Gets or Sets UploadFiles
        /// </summary>
        [JsonProperty(PropertyName = "uploadFiles")]
        public Operation UploadFiles { get; set; }
    }
}
