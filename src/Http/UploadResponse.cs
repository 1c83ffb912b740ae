using Newtonsoft.Json;
using System;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Result of a file upload.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class UploadResponse
    {
        /// <summary>
        /// The URI of the received file
        /// </summary>
        /// <value>The URI of the received file</value>
        [JsonProperty(PropertyName = "uri")]
        public string Uri { get; set; }
    }
}
