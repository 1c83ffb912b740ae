using Newtonsoft.Json;
using System.CodeDom.Compiler;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.FileIngestion.Http
{
    /// <summary>
    /// A service group with its navigation links.
    /// </summary>
    [GeneratedCode("niwsamqp-swagger-codegen", "1.1.0")]
    public class ServiceGroup
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceGroup" /> class.
        /// </summary>
        /// <param name="privileges">The privileges that this client has as a signed in user.</param>
        public ServiceGroup(Privileges privileges)
        {
            this.Links = new Dictionary<string, Link>();
            var baseUrl = "/nifile/v1/service-groups/" + SkylineEnvironmentConstants.DefaultServiceGroupName;
            this.Links["self"] = new Link { Href = baseUrl };
            if (privileges.CanView)
            {
                this.Links["files"] = new Link { Href = baseUrl + "/files" };
                this.Links["searchFiles"] = new Link { Href = baseUrl + "/files" };
                this.Links["query"] = new Link { Href = baseUrl + "/query-files" };
            }
            if (privileges.CanUpload)
            {
                this.Links["upload"] = new Link { Href = baseUrl + "/upload-files" };
            }
            if (privileges.CanModify)
            {
                this.Links["deleteFiles"] = new Link { Href = baseUrl + "/delete-files" };
            }
        }

        /// <summary>
        /// Gets or Sets Name
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or Sets Links
        /// </summary>
        [JsonProperty(PropertyName = "_links")]
        public Dictionary<string, Link> Links { get; set; }
    }
}
