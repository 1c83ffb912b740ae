using System.Collections.Generic;
using Newtonsoft.Json;
using System.CodeDom.Compiler;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// Request to delete multiple files.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class DeleteMultipleRequest
    {

        /// <summary>
        /// List of file IDs to be deleted (Authorized to delete only files uploaded to this user's service groups)
        /// </summary>
        /// <value>List of file IDs to be deleted (Authorized to delete only files uploaded to this user's service groups)</value>
        [JsonProperty(PropertyName = "ids", Required = Required.Always)]
        public List<string> Ids { get; set; }
    }
}
