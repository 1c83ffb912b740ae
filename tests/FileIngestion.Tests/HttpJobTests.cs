/*
 * Drives the service's HTTP API with real requests against the shared running service. Each test
 * builds a URL under the service group's path on the service's base URL and adds the API key
 * header. It then checks the status code, the error's name and args in the JSON body, or the
 * file's metadata as the list endpoint returns it. Uploads are multipart forms, and a new file's
 * id is the last segment of the returned uri. Two tests start a second service with a changed
 * environment, either its own API keys file or HTTP switched off, and dispose of it when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MongoDB.Bson;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// The HTTP jobs over real HTTP against the running service.
    /// </summary>
    [Collection("Service")]
    public class HttpJobTests
    {
        /// <summary>
        /// Both keys are accepted by the fixture's service. The tests expect the full-access key to
        /// pass every check. They expect the restricted key to be refused changes, server paths and
        /// some files.
        /// </summary>
        private const string FullAccess = "full-access-key";
        private const string Restricted = "restricted-key";

        /// <summary>
        /// One static client is reused by every test instead of a new connection setup per request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        private readonly ServiceFixture _fixture;

        public HttpJobTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            Assert.True(_fixture.Service.IsLive, _fixture.Service.Output);
        }

        private string Group => "/nifile/v1/service-groups/" + _fixture.Service.Group;

        private HttpResponseMessage Send(HttpMethod method, string path, HttpContent content = null, string key = FullAccess, string url = null)
        {
            // A url argument points the request at a second service. The trailing slash is trimmed
            // so base and path join with a single slash.
            var request = new HttpRequestMessage(method, (url ?? _fixture.Service.HttpUrl).TrimEnd('/') + path) { Content = content };
            // A null key leaves the header out, for the tests that call without a key.
            if (key != null)
            {
                request.Headers.Add("x-ni-api-key", key);
            }

            return Client.Send(request);
        }

        private HttpResponseMessage Post(string path, string json, string key = FullAccess)
        {
            return Send(HttpMethod.Post, path, new StringContent(json, Encoding.UTF8, "application/json"), key);
        }

        private static JObject Json(HttpResponseMessage response)
        {
            // Blocks until the body is read; error replies are parsed the same way.
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static void AssertError(HttpResponseMessage response, HttpStatusCode status, string name)
        {
            Assert.Equal(status, response.StatusCode);
            Assert.Equal(name, (string)Json(response)["error"]["name"]);
        }

        /// <summary>
        /// Each null argument leaves its part out, so tests can build forms without a file, id or
        /// metadata. The file part carries its file name, so it reaches the service as a file.
        /// </summary>
        private static MultipartFormDataContent Parts(string fileName, string text, string metadata = null, string id = null)
        {
            var content = new MultipartFormDataContent();
            if (fileName != null)
            {
                content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", fileName);
            }

            if (id != null)
            {
                content.Add(new StringContent(id), "id");
            }

            if (metadata != null)
            {
                content.Add(new StringContent(metadata), "metadata");
            }

            return content;
        }

        /// <summary>
        /// Uploads the text and returns the new file's id.
        /// </summary>
        private string Upload(string fileName, string text = "hello", string metadata = null, string workspace = "ws-default")
        {
            // The workspace goes in the query string; a successful upload must answer 201 Created.
            var response = Send(HttpMethod.Post, Group + "/upload-files?workspace=" + workspace, Parts(fileName, text, metadata));
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            return ((string)Json(response)["uri"]).Split('/').Last();
        }

        private JObject GetFile(string id, string key = FullAccess)
        {
            // Lists by id and requires exactly one file back; Single throws on zero or several.
            var response = Send(HttpMethod.Get, Group + "/files?id=" + id, key: key);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (JObject)Json(response)["availableFiles"].Single();
        }

        /// <summary>
        /// Each token is a JSON path that must exist in the answer. Ping answers 204 with no body,
        /// so its null token skips parsing. An unknown version returns 404 with an error object.
        /// </summary>
        [Theory]
        [InlineData("/nifile", HttpStatusCode.OK, "v1.operations.uploadFiles.available")]
        [InlineData("/nifile/v1", HttpStatusCode.OK, "operations.uploadFiles.available")]
        [InlineData("/nifile/v2", HttpStatusCode.NotFound, "error.name")]
        [InlineData("/nifile/v1/ping", HttpStatusCode.NoContent, null)]
        public void RootEndpointsAndPingAnswerWithoutKey(string path, HttpStatusCode status, string token)
        {
            var response = Send(HttpMethod.Get, path, key: null);

            Assert.Equal(status, response.StatusCode);
            if (token != null)
            {
                Assert.NotNull(Json(response).SelectToken(token));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("unknown-key")]
        public void AuthOperationsRefuseCallerWithoutValidKey(string key)
        {
            // Both a missing header and an unknown key must give 401 Unauthorized.
            AssertError(Send(HttpMethod.Get, "/nifile/v1/service-groups", key: key), HttpStatusCode.Unauthorized, "Skyline.Unauthorized");
        }

        [Theory]
        [InlineData(FullAccess, true)]
        [InlineData(Restricted, false)]
        public void ListServiceGroupsLinksFollowPolicies(string key, bool mayChange)
        {
            // The upload and deleteFiles links appear only for a key allowed to change files; the
            // query link appears for both keys.
            var response = Send(HttpMethod.Get, "/nifile/v1/service-groups", key: key);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var links = (JObject)Json(response)["serviceGroups"].Single()["_links"];
            Assert.NotNull(links["query"]);
            Assert.Equal(mayChange, links["upload"] != null);
            Assert.Equal(mayChange, links["deleteFiles"] != null);
        }

        [Fact]
        public void ListFilesPagesOrdersAndFiltersByIds()
        {
            var ids = new[] { Upload("l1.txt"), Upload("l2.txt"), Upload("l3.txt") };

            // Three uploads are sorted by id descending, then one is skipped and one taken. If the
            // ids sort as c, b, a, the answer is b. totalCount is still 3, because it counts all
            // matches, not the page.
            var response = Send(HttpMethod.Get, Group + $"/files?id={string.Join(",", ids)}&orderBy=id&orderByDescending=true&skip=1&take=1");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = Json(response);
            Assert.Equal(3L, (long)body["totalCount"]);
            Assert.Equal(ids.OrderByDescending(id => id, StringComparer.Ordinal).ElementAt(1), (string)body["availableFiles"].Single()["id"]);
        }

        [Theory]
        [InlineData("GET", "/files?skip=-1", "skip")]
        [InlineData("GET", "/files?take=-1", "take")]
        [InlineData("POST", "/query-files?skip=-1", "skip")]
        [InlineData("POST", "/query-files?take=-1", "take")]
        public void NegativePagingIsRejected(string method, string path, string parameter)
        {
            // GET passes paging in the query. POST sends an empty JSON body with paging also in
            // the query. In both cases the single error arg names the parameter that was negative.
            var response = method == "GET" ? Send(HttpMethod.Get, Group + path) : Post(Group + path, "{}");

            AssertError(response, HttpStatusCode.BadRequest, "Skyline.InvalidValueForQueryParameter");
            Assert.Equal(parameter, (string)Json(response)["error"]["args"].Single());
        }

        /// <summary>
        /// {both} expands to an idsQuery for the two uploads, so each filter only has to exclude
        /// "other". "other" is .txt, 5 bytes, Color blue, in ws-default. "wanted" is .csv, 12
        /// bytes, Color red, in ws-lab. So GREATER_THAN 5 or NOT_EQUAL 5 keeps 12 and drops 5, and
        /// "RED" matching "red" means property values ignore case.
        /// </summary>
        [Theory]
        [InlineData("\"idsQuery\":{\"operation\":\"EQUAL\",\"ids\":[\"{a}\"]}", "")]
        [InlineData("{both},\"idQuery\":{\"operation\":\"EQUAL\",\"value\":\"{a}\"}", "")]
        [InlineData("{both},\"extensionQuery\":{\"operation\":\"EQUAL\",\"value\":\"csv\"}", "")]
        [InlineData("{both},\"sizeMinQuery\":{\"operation\":\"GREATER_THAN\",\"value\":5}", "")]
        [InlineData("{both},\"sizeMaxQuery\":{\"operation\":\"NOT_EQUAL\",\"value\":5}", "")]
        [InlineData("{both},\"createdQuery\":{\"operation\":\"EQUAL\",\"value\":\"{created}\"}", "")]
        [InlineData("{both},\"propertiesQuery\":[{\"key\":\"Color\",\"operation\":\"EQUAL\",\"value\":\"RED\"}]", "")]
        [InlineData("{both}", "?workspace=ws-lab")]
        public void QueryFilesSelectsByEachFilter(string filter, string query)
        {
            var other = Upload("other.txt", "hello", "{\"Color\":\"blue\"}");
            var wanted = Upload("wanted.csv", "hello, world", "{\"Color\":\"red\"}", "ws-lab");
            var body = "{" + filter
                .Replace("{both}", $"\"idsQuery\":{{\"operation\":\"EQUAL\",\"ids\":[\"{wanted}\",\"{other}\"]}}")
                .Replace("{a}", wanted)
                .Replace("{created}", GetFile(wanted)["created"].ToString(Newtonsoft.Json.Formatting.None).Trim('"')) + "}";

            var response = Post(Group + "/query-files" + query, body);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(wanted, (string)Json(response)["availableFiles"].Single()["id"]);
        }

        [Theory]
        [InlineData(FullAccess, true)]
        [InlineData(Restricted, false)]
        public void QueryFilesShowsPathsOnlyWithPathRead(string key, bool pathShown)
        {
            var id = Upload("path.txt", workspace: "ws-lab");

            // Doubled braces are literal braces in the interpolated string; the body asks for this
            // one file only.
            var response = Post(Group + "/query-files", $"{{\"idsQuery\":{{\"operation\":\"EQUAL\",\"ids\":[\"{id}\"]}}}}", key);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Without path read, the path property is left out of the answer entirely.
            Assert.Equal(pathShown, Json(response)["availableFiles"].Single()["path"] != null);
        }

        [Fact]
        public void QueryFilesRefusesKeyWithoutQueryAction()
        {
            // The key file holds two users on ws-default. One may take every action; the other may
            // only use file:Download, so query-files must refuse it.
            var keys = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(keys, @"{ ""globalDefaultWorkspace"": ""ws-default"",
                ""workspaces"": [ { ""id"": ""ws-default"", ""name"": ""Default"", ""enabled"": true } ],
                ""users"": [ { ""apiKey"": ""service-key"", ""workspaces"": [ ""ws-default"" ],
                               ""policies"": [ { ""statements"": [ { ""actions"": [ ""*"" ], ""resources"": [ ""*"" ], ""workspace"": ""*"" } ] } ] },
                             { ""apiKey"": ""download-only-key"", ""workspaces"": [ ""ws-default"" ],
                               ""policies"": [ { ""statements"": [ { ""actions"": [ ""file:Download"" ], ""resources"": [ ""*"" ], ""workspace"": ""*"" } ] } ] } ] }");
            try
            {
                // The second service reads the key file named by SKYLINE_API_KEYS_FILE. The using
                // declaration disposes of it at the end of the try, before finally deletes the
                // file, which is removed even if startup or the asserts fail.
                using var service = _fixture.StartService(environment: new Dictionary<string, string> { ["SKYLINE_API_KEYS_FILE"] = keys });

                var response = Send(HttpMethod.Post, "/nifile/v1/service-groups/" + service.Group + "/query-files", new StringContent("{}", Encoding.UTF8, "application/json"), "download-only-key", service.HttpUrl);

                AssertError(response, HttpStatusCode.Unauthorized, "Skyline.Unauthorized");
            }
            finally
            {
                File.Delete(keys);
            }
        }

        /// <summary>
        /// The cases cover a name kept as given and a client-chosen id. They also cover ':', '?'
        /// and '*' each turned into '_', as in "a:b?c*.txt" to "a_b_c_.txt", and a Name in the
        /// metadata winning over the file name.
        /// </summary>
        [Theory]
        [InlineData("plain.txt", false, null, "plain.txt")]
        [InlineData("a:b?c*.txt", true, "{\"Color\":\"red\"}", "a_b_c_.txt")]
        [InlineData("client.txt", false, "{\"Name\":\"given.txt\"}", "given.txt")]
        public void UploadStoresFileWithItsName(string fileName, bool withId, string metadata, string expectedName)
        {
            var id = withId ? ObjectId.GenerateNewId().ToString() : null;

            var response = Send(HttpMethod.Post, Group + "/upload-files", Parts(fileName, "hello", metadata, id));

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            var uri = (string)Json(response)["uri"];
            Assert.StartsWith(Group + "/files/", uri);
            var file = GetFile(uri.Split('/').Last());
            // When the client supplies an id, the stored file must carry that same id.
            Assert.Equal(id ?? (string)file["id"], (string)file["id"]);
            // The expected properties are the sent metadata plus Name, compared in full, so any
            // extra property the service added would fail the test.
            var properties = JObject.Parse(metadata ?? "{}");
            properties["Name"] = expectedName;
            Assert.True(JToken.DeepEquals(properties, file["properties"]), file["properties"].ToString());
            Assert.Equal(5L, (long)file["size64"]);
        }

        /// <summary>
        /// The cases are metadata without a file, a repeated id part, a repeated metadata part, and
        /// metadata that does not parse. The last, empty case sends a plain JSON body instead of a
        /// form.
        /// </summary>
        [Theory]
        [InlineData("metadata", "FileIngestion.MalformedRequest")]
        [InlineData("file,id,id", "FileIngestion.MalformedRequest")]
        [InlineData("file,metadata,metadata", "FileIngestion.MalformedRequest")]
        [InlineData("file,badmetadata", "FileIngestion.InvalidMetadataPart")]
        [InlineData("", "Skyline.MustSelectAFileForUpload")]
        public void UploadRejectsMalformedRequests(string parts, string error)
        {
            HttpContent content = new StringContent("{}", Encoding.UTF8, "application/json");
            if (parts != "")
            {
                var multipart = new MultipartFormDataContent();
                foreach (var part in parts.Split(','))
                {
                    // The id part gets a fresh ObjectId, "badmetadata" gets unparsable JSON,
                    // metadata gets "{}", and the file gets "hello".
                    var text = part == "id" ? ObjectId.GenerateNewId().ToString() : part == "badmetadata" ? "{bad" : part == "metadata" ? "{}" : "hello";
                    if (part == "file")
                    {
                        multipart.Add(new StringContent(text), part, "bad.txt");
                    }
                    else
                    {
                        // The bad metadata is sent under the real part name "metadata", so only
                        // its content is wrong.
                        multipart.Add(new StringContent(text), part == "badmetadata" ? "metadata" : part);
                    }
                }

                content = multipart;
            }

            AssertError(Send(HttpMethod.Post, Group + "/upload-files", content), HttpStatusCode.BadRequest, error);
        }

        /// <summary>
        /// GET downloads as an attachment by default or inline with inline=true. HEAD returns the
        /// same headers, including length 5, with an empty body.
        /// </summary>
        [Theory]
        [InlineData("GET", "", "attachment", "hello")]
        [InlineData("GET", "?inline=true", "inline", "hello")]
        [InlineData("HEAD", "", "attachment", "")]
        public void DownloadSendsFileAsAttachmentInlineOrHeadersOnly(string method, string query, string disposition, string body)
        {
            var id = Upload("down.txt");

            var response = Send(new HttpMethod(method), Group + $"/files/{id}/data{query}");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(disposition, response.Content.Headers.ContentDisposition.DispositionType);
            // The header may quote the file name, so the quotes are trimmed before comparing.
            Assert.Equal("down.txt", response.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Equal(5L, response.Content.Headers.ContentLength);
            Assert.Equal(body, response.Content.ReadAsStringAsync().Result);
        }

        [Theory]
        [InlineData(true, FullAccess, HttpStatusCode.NotFound, "FileIngestion.IdNotFound")]
        [InlineData(false, Restricted, HttpStatusCode.Unauthorized, "Skyline.Unauthorized")]
        public void DownloadRefusesUnknownIdOrUnauthorizedCaller(bool unknown, string key, HttpStatusCode status, string error)
        {
            // An unknown id must give 404 with that id as its only arg. A restricted caller on
            // secret.txt must give 401 with no args.
            var id = unknown ? ObjectId.GenerateNewId().ToString() : Upload("secret.txt");

            var response = Send(HttpMethod.Get, Group + $"/files/{id}/data", key: key);

            AssertError(response, status, error);
            Assert.Equal(unknown ? new[] { id } : new string[0], Json(response)["error"]["args"].Select(a => (string)a));
        }

        [Fact]
        public void DeleteRemovesFile()
        {
            var id = Upload("gone.txt");

            var response = Send(HttpMethod.Delete, Group + "/files/" + id);

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            // After the delete, the download reports the id as unknown, so the record is gone too.
            AssertError(Send(HttpMethod.Get, Group + $"/files/{id}/data"), HttpStatusCode.NotFound, "FileIngestion.IdNotFound");
        }

        [Theory]
        [InlineData("many", HttpStatusCode.OK)]
        [InlineData("one", HttpStatusCode.NotFound)]
        [InlineData("single", HttpStatusCode.NotFound)]
        public void DeleteReportsFileItCouldNotDelete(string request, HttpStatusCode status)
        {
            var good = Upload("good.txt");
            var broken = Upload("broken.txt");
            // Removes the stored bytes so the service cannot find the file when it deletes it.
            File.Delete((string)GetFile(broken)["path"]);

            // The "many" case posts both ids, "one" posts only the broken id, and "single" uses
            // the per-file DELETE route.
            var response = request == "single"
                ? Send(HttpMethod.Delete, Group + "/files/" + broken)
                : Post(Group + "/delete-files", $"{{\"ids\":[\"{broken}\"{(request == "many" ? $",\"{good}\"" : "")}]}}");

            Assert.Equal(status, response.StatusCode);
            var error = (JObject)Json(response)["error"];
            // A batch delete answers 200 with OneOrMoreErrorsOccurred, whose single inner error
            // names the broken file. The good file in the same batch is still deleted, as the 404
            // on its download shows.
            if (request == "many")
            {
                Assert.Equal("Skyline.OneOrMoreErrorsOccurred", (string)error["name"]);
                error = (JObject)error["innerErrors"].Single();
                Assert.Equal(broken, (string)error["resourceId"]);
                Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, Group + $"/files/{good}/data").StatusCode);
            }

            // In every case the error for the broken file is CouldNotLocateFile with the file's id
            // as its only arg.
            Assert.Equal("FileIngestion.CouldNotLocateFile", (string)error["name"]);
            Assert.Equal(broken, (string)error["args"].Single());
        }

        /// <summary>
        /// The upload starts with Color and Name. A merge adds Shape to both. A replace with
        /// expectedRevision 1 drops Color but keeps Name. A move to ws-lab keeps the properties.
        /// Each success raises the revision from 1 to 2.
        /// </summary>
        [Theory]
        [InlineData("{\"replaceExisting\":false,\"properties\":{\"Shape\":\"round\"}}", "Color,Name,Shape", "ws-default")]
        [InlineData("{\"replaceExisting\":true,\"properties\":{\"Shape\":\"round\"},\"expectedRevision\":1}", "Name,Shape", "ws-default")]
        [InlineData("{\"replaceExisting\":false,\"properties\":{},\"workspace\":\"ws-lab\"}", "Color,Name", "ws-lab")]
        public void UpdateMetadataMergesReplacesOrMoves(string body, string keys, string workspace)
        {
            var id = Upload("meta.txt", metadata: "{\"Color\":\"red\"}");

            var response = Post(Group + $"/files/{id}/update-metadata", body);

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            var file = GetFile(id);
            // The keys are sorted in ordinal order, so the check does not depend on the order of
            // the answer.
            Assert.Equal(keys, string.Join(",", ((JObject)file["properties"]).Properties().Select(p => p.Name).OrderBy(k => k, StringComparer.Ordinal)));
            Assert.Equal(workspace, (string)file["workspace"]);
            Assert.Equal(2, (int)file["metaDataRevision"]);
        }

        /// <summary>
        /// The cases are a revision mismatch, a move into a disabled workspace, a change by the
        /// restricted key, an unknown id, and a body without replaceExisting.
        /// </summary>
        [Theory]
        [InlineData("{\"replaceExisting\":false,\"properties\":{},\"expectedRevision\":5}", FullAccess, false, HttpStatusCode.Conflict, "FileIngestion.MetadataRevisionMismatch")]
        [InlineData("{\"replaceExisting\":false,\"properties\":{},\"workspace\":\"ws-archived\"}", FullAccess, false, HttpStatusCode.Conflict, "Skyline.WorkspaceDisabled")]
        [InlineData("{\"replaceExisting\":false,\"properties\":{\"Shape\":\"round\"}}", Restricted, false, HttpStatusCode.Unauthorized, "Skyline.Unauthorized")]
        [InlineData("{\"replaceExisting\":false,\"properties\":{}}", FullAccess, true, HttpStatusCode.NotFound, "FileIngestion.IdNotFound")]
        [InlineData("{\"properties\":{}}", FullAccess, false, HttpStatusCode.BadRequest, "Skyline.InvalidRequestBody")]
        public void UpdateMetadataRejectsBadRequests(string body, string key, bool unknown, HttpStatusCode status, string error)
        {
            var id = unknown ? ObjectId.GenerateNewId().ToString() : Upload("fixed.txt", workspace: "ws-lab");

            AssertError(Post(Group + $"/files/{id}/update-metadata", body, key), status, error);
            if (!unknown)
            {
                // A refused update must leave the file at its upload revision of 1.
                Assert.Equal(1, (int)GetFile(id)["metaDataRevision"]);
            }
        }

        [Fact]
        public void HttpStaysOffWhenExposeHttpIsFalse()
        {
            // A service with FileIngestionExposeHttp set to false still goes live. Nothing answers
            // at its HTTP URL, so the request throws.
            using (var service = _fixture.StartService(environment: new Dictionary<string, string> { ["FileIngestionExposeHttp"] = "false" }))
            {
                Assert.True(service.IsLive, service.Output);
                Assert.Throws<HttpRequestException>(() => Send(HttpMethod.Get, "/nifile/v1/ping", url: service.HttpUrl));
            }
        }
    }
}
