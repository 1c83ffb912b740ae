/*
 * Runs the service's metadata jobs over the message bus and checks the results. Each test uploads
 * files through the bus client, or seeds records straight into the database, then sends requests
 * to the service's work queue under a chosen API key. It asserts on the reply's error name and
 * JSON body, or waits for the broadcast and audit messages the service publishes. Tests in the
 * "Service" collection share one running service, so each test filters by the ids it created and
 * never assumes an empty store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// The metadata jobs and events over the bus, against the running service.
    /// </summary>
    [Collection("Service")]
    public class BusJobTests
    {
        private readonly ServiceFixture _fixture;

        public BusJobTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            // Fails each test at once, with the service's captured output as the message, when the
            // service never went live, so a startup problem shows its real cause instead of later
            // bus failures.
            Assert.True(fixture.Service.IsLive, fixture.Service.Output);
        }

        private BusClient Bus => _fixture.Bus;

        private string Queue => _fixture.Service.WorkQueue;

        /// <summary>
        /// The text is sent as UTF-8 bytes, so the stored size is the byte count: "hello" becomes
        /// 5, which ListFiles checks as Size64. Returns the id of the new file.
        /// </summary>
        private string Upload(string name, string text, string workspace = "ws-default", Dictionary<string, string> properties = null)
        {
            return Bus.Upload(Queue, Encoding.UTF8.GetBytes(text), name: name, workspace: workspace, properties: properties);
        }

        /// <summary>
        /// Fails the test if the reply carries an error, and returns only the ids the caller can
        /// see. A count therefore shows both that a record still exists and that the key may see
        /// it.
        /// </summary>
        private List<string> ListIds(List<string> ids, string apiKey = BusClient.FullAccessKey)
        {
            var response = Bus.Request(Queue, new FileListAvailableFilesRequest { Ids = ids }, apiKey);
            Assert.Null(response.ErrorName);
            return response.Body["AvailableFiles"].Select(file => (string)file["Id"]).ToList();
        }

        /// <summary>
        /// Puts a metadata record in place through the database, as the service would have stored it.
        /// </summary>
        private string Seed(string workspace, string name)
        {
            // The new record bypasses the service. It is written to the "fileingestion" collection
            // of the database named after the service group, at revision 1, with a path under
            // /nowhere/ so no file backs it. This puts a file in a workspace such as ws-archived
            // without uploading it there.
            var id = ObjectId.GenerateNewId();
            new MongoClient($"mongodb://127.0.0.1:{_fixture.Mongo.Port}").GetDatabase(_fixture.Service.Group)
                .GetCollection<BsonDocument>("fileingestion").InsertOne(new BsonDocument
                {
                    { "_id", id }, { "path", "/nowhere/" + id }, { "size", 1L }, { "created", DateTime.UtcNow },
                    { "serviceGroup", _fixture.Service.Group }, { "workspace", workspace },
                    { "properties", new BsonDocument("Name", name) }, { "metaDataRevision", 1 }, { "lastUpdatedTimestamp", DateTime.UtcNow }
                });
            return id.ToString();
        }

        [Fact]
        public void ListFiles()
        {
            var id = Upload("list.txt", "hello");

            // The Ids filter keeps the answer to this one upload, even though other tests leave
            // files behind.
            var response = Bus.Request(Queue, new FileListAvailableFilesRequest { Ids = new List<string> { id }, Take = 10 });

            Assert.Null(response.ErrorName);
            var file = Assert.Single(response.Body["AvailableFiles"]);
            Assert.Equal("list.txt", (string)file["Properties"]["Name"]);
            Assert.Equal(5L, (long)file["Size64"]);
            Assert.Equal("ws-default", (string)file["Workspace"]);
        }

        [Theory]
        [InlineData("created")]
        [InlineData("sizeMin")]
        [InlineData("sizeMax")]
        [InlineData("path")]
        [InlineData("extension")]
        [InlineData("id")]
        [InlineData("property")]
        public void QueryFilesByEachFilter(string filter)
        {
            // The decoy is 8 bytes, .txt and Kind "beta", and is uploaded first; the target is 2
            // bytes, .csv and Kind "Alpha". Each filter case must keep the target and drop the
            // decoy. The 20 ms pause makes the target's Created strictly later than the decoy's,
            // which the "created" case depends on.
            var decoy = Upload("decoy.txt", "abcdefgh", properties: new Dictionary<string, string> { ["Kind"] = "beta" });
            Thread.Sleep(20);
            var target = Upload("target.csv", "ab", properties: new Dictionary<string, string> { ["Kind"] = "Alpha" });
            // Takes the target's Created as the service stored it, so the date filter compares
            // against the exact stored value and not a local clock reading.
            var targetCreated = (DateTime)Bus.Request(Queue, new FileListAvailableFilesRequest { Ids = new List<string> { target } })
                .Body["AvailableFiles"][0]["Created"];
            var request = new FileQueryAvailableFilesRequest { Take = 1000 };
            switch (filter)
            {
                case "created":
                    request.CreatedQuery = new DateQueryEntry { Operation = QueryOperator.GreaterThanOrEqual, Value = targetCreated };
                    break;
                case "sizeMin":
                    // The test expects the operator to be applied as size < 5: the target (2)
                    // passes and the decoy (8) fails.
                    request.SizeMinQuery = new IntQueryEntry { Operation = QueryOperator.LessThan, Value = 5 };
                    break;
                case "sizeMax":
                    // Boundary case: the target's size equals the value 2, and the test expects it
                    // to be kept, while the decoy's 8 is dropped.
                    request.SizeMaxQuery = new IntQueryEntry { Operation = QueryOperator.LessThanOrEqual, Value = 2 };
                    break;
                case "path":
                    // Works only if the stored path contains the file's id, which the test
                    // expects.
                    request.PathQuery = new StringQueryEntry { Operation = QueryOperator.Contains, Value = target };
                    break;
                case "extension":
                    // "CSV" against "target.csv": the extension match is expected to ignore case.
                    request.ExtensionQuery = new StringQueryEntry { Operation = QueryOperator.Equal, Value = "CSV" };
                    break;
                case "id":
                    request.IdQuery = new StringQueryEntry { Operation = QueryOperator.Equal, Value = target };
                    break;
                case "property":
                    // "ALPHA" against the stored "Alpha": the property value match is expected to
                    // ignore case, while "beta" still differs.
                    request.PropertiesQuery = new List<StringQueryEntry>
                    {
                        new StringQueryEntry { Key = "Kind", Operation = QueryOperator.Equal, Value = "ALPHA" }
                    };
                    break;
            }

            var response = Bus.Request(Queue, request);

            Assert.Null(response.ErrorName);
            var ids = response.Body["AvailableFiles"].Select(file => (string)file["Id"]).ToList();
            Assert.Contains(target, ids);
            Assert.DoesNotContain(decoy, ids);
            // With Take at 1000 the page holds every match, so TotalCount must equal the number
            // returned.
            Assert.Equal(ids.Count, (int)response.Body["TotalCount"]);
        }

        /// <summary>
        /// The expected text is A, B and Name joined by commas, and a missing property prints as
        /// empty. A merge keeps A=1 beside the new B=2. A replace drops A, giving ",2,update.txt".
        /// Name survives in both cases.
        /// </summary>
        [Theory]
        [InlineData(false, "1,2,update.txt")]
        [InlineData(true, ",2,update.txt")]
        public void UpdateMetadataMergesOrReplacesKeepingName(bool replace, string expected)
        {
            var id = Upload("update.txt", "x", properties: new Dictionary<string, string> { ["A"] = "1" });

            var response = Bus.Request(Queue, new FileUpdateMetadataPropertiesRequest
            {
                Id = id, ReplaceExisting = replace, Properties = new Dictionary<string, string> { ["B"] = "2" }
            });

            Assert.Null(response.ErrorName);
            var properties = response.Body["Metadata"]["Properties"];
            Assert.Equal(expected, $"{properties["A"]},{properties["B"]},{properties["Name"]}");
            // A successful update raises the revision from the upload's 1 to 2.
            Assert.Equal(2, (int)response.Body["Metadata"]["MetaDataRevision"]);
            // Matching on the id skips broadcasts caused by other tests.
            var broadcast = Bus.WaitFor(r => r.Type == nameof(FileUpdatedBroadcast) && (string)r.Body["Metadata"]["Id"] == id);
            Assert.Equal("2", (string)broadcast.Body["Metadata"]["Properties"]["B"]);
        }

        [Fact]
        public void UpdateMetadataRules()
        {
            var id = Upload("rules.txt", "x");
            var archived = Seed("ws-archived", "archived.txt");

            // The order matters. The stale request (expects 7) must fail and leave revision 1. The
            // move (expects 1) then succeeds and raises it to 2. ExpectedRevision 0 skips the
            // check and raises it to 3.
            var stale = Bus.Request(Queue, new FileUpdateMetadataPropertiesRequest { Id = id, ExpectedRevision = 7, Properties = new Dictionary<string, string>() });
            var moved = Bus.Request(Queue, new FileUpdateMetadataPropertiesRequest { Id = id, ExpectedRevision = 1, Workspace = "ws-lab", Properties = new Dictionary<string, string>() });
            var anyRevision = Bus.Request(Queue, new FileUpdateMetadataPropertiesRequest { Id = id, ExpectedRevision = 0, Properties = new Dictionary<string, string> { ["B"] = "2" } });
            var restricted = Bus.Request(Queue, new FileUpdateMetadataPropertiesRequest { Id = id, Properties = new Dictionary<string, string> { ["C"] = "3" } }, BusClient.RestrictedKey);
            var inArchive = Bus.Request(Queue, new FileUpdateMetadataPropertiesRequest { Id = archived, Properties = new Dictionary<string, string> { ["C"] = "3" } });

            // Revision 3 on anyRevision also shows that the refused stale request raised nothing.
            Assert.Equal("FileIngestion.MetadataRevisionMismatch", stale.ErrorName);
            Assert.Null(moved.ErrorName);
            Assert.Equal("ws-lab", (string)moved.Body["Metadata"]["Workspace"]);
            Assert.Equal(3, (int)anyRevision.Body["Metadata"]["MetaDataRevision"]);
            // The restricted key may not change this file. The seeded ws-archived record is
            // refused as a disabled workspace.
            Assert.Equal("Skyline.Unauthorized", restricted.ErrorName);
            Assert.Equal("Skyline.WorkspaceDisabled", inArchive.ErrorName);
        }

        [Fact]
        public void DeleteFiles()
        {
            var id = Upload("delete.txt", "x");
            var path = (string)Bus.Request(Queue, new FileGetServerPathRequest { Id = id }).Body["Path"];

            var response = Bus.Request(Queue, new FileDeleteRoutedMessage { Ids = new List<string> { id } });

            Assert.Null(response.ErrorName);
            Assert.False(File.Exists(path));
            Assert.Empty(ListIds(new List<string> { id }));
            Bus.WaitFor(r => r.Type == nameof(FileDeletedBroadcast) && (string)r.Body["Metadata"]["Id"] == id);
        }

        [Fact]
        public void DeleteFilesRules()
        {
            var id = Upload("keep.txt", "x");
            var missingOnDisk = Upload("gone.txt", "x");
            // Removes the stored bytes without the service knowing, so the record stays but the
            // delete cannot find its file.
            File.Delete((string)Bus.Request(Queue, new FileGetServerPathRequest { Id = missingOnDisk }).Body["Path"]);
            var archived = Seed("ws-archived", "archived.txt");

            var restricted = Bus.Request(Queue, new FileDeleteRoutedMessage { Ids = new List<string> { id } }, BusClient.RestrictedKey);
            var gone = Bus.Request(Queue, new FileDeleteRoutedMessage { Ids = new List<string> { missingOnDisk } });
            var inArchive = Bus.Request(Queue, new FileDeleteRoutedMessage { Ids = new List<string> { archived } });

            Assert.Equal("Skyline.Unauthorized", restricted.ErrorName);
            Assert.Equal("Skyline.OneOrMoreErrorsOccurred", gone.ErrorName);
            Assert.Equal("Skyline.WorkspaceDisabled", inArchive.ErrorName);
            // All three records are still listed. Neither the refused deletes nor the failed one
            // on the missing file removed a record.
            Assert.Equal(3, ListIds(new List<string> { id, missingOnDisk, archived }).Count);
        }

        [Fact]
        public void GetServerPath()
        {
            var id = Upload("path.txt", "content");

            var response = Bus.Request(Queue, new FileGetServerPathRequest { Id = id });
            // A fresh ObjectId was never stored, so the service must report it as not found.
            var unknown = Bus.Request(Queue, new FileGetServerPathRequest { Id = ObjectId.GenerateNewId().ToString() });

            Assert.Null(response.ErrorName);
            var path = (string)response.Body["Path"];
            // The server path must lie under the service's data folder and hold the uploaded
            // bytes.
            Assert.StartsWith(_fixture.Service.DataFolder, path);
            Assert.Equal("content", File.ReadAllText(path));
            Assert.Equal("FileIngestion.IdNotFound", unknown.ErrorName);
        }

        [Fact]
        public void CallersAreLimitedByTheirKeyAndPolicies()
        {
            var lab = Upload("lab.txt", "x", "ws-lab");
            var secret = Upload("secret.txt", "x");
            var open = Upload("public.txt", "x");

            var noKey = Bus.Request(Queue, new FileListAvailableFilesRequest(), apiKey: null);
            var unknownKey = Bus.Request(Queue, new FileListAvailableFilesRequest(), apiKey: "no-such-key");
            // secret.txt and public.txt share ws-default, so the workspace alone does not decide
            // what the restricted key sees.
            var visible = ListIds(new List<string> { lab, secret, open }, BusClient.RestrictedKey);

            Assert.Equal("Skyline.Unauthorized", noKey.ErrorName);
            Assert.Equal("Skyline.Unauthorized", unknownKey.ErrorName);
            // Both lists are sorted, so the order of the reply does not matter.
            Assert.Equal(new[] { lab, open }.OrderBy(i => i), visible.OrderBy(i => i));
        }

        [Fact]
        public void UploadIsBroadcastAndAudited()
        {
            // Set up before the upload, so the audit entry the upload causes is not missed.
            Bus.ConsumeAuditTrail();

            var id = Upload("event.txt", "x");

            var broadcast = Bus.WaitFor(r => r.Type == nameof(FileAvailableBroadcast) && (string)r.Body["Metadata"]["Id"] == id);
            // The audit entry is matched on Str1 holding the file id. Its SubType must be "Added"
            // and Str4 the workspace.
            var audit = Bus.WaitFor(r => r.Type == "AuditAddRoutedMessage" && (string)r.Body["Entries"][0]["Str1"] == id);
            Assert.Equal("event.txt", (string)broadcast.Body["Metadata"]["Properties"]["Name"]);
            Assert.Equal("Added", (string)audit.Body["Entries"][0]["SubType"]);
            Assert.Equal("ws-default", (string)audit.Body["Entries"][0]["Str4"]);
        }
    }
}
