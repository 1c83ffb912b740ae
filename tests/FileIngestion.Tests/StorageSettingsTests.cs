using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Amazon.S3;
using MongoDB.Bson;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileIngestion.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    /// <summary>
    /// The storage the settings choose: S3 through the S3 stand-in, local files with or without
    /// external metadata files, and the S3 settings that are refused.
    /// </summary>
    [Collection("Service")]
    public class StorageSettingsTests
    {
        private readonly ServiceFixture _fixture;

        public StorageSettingsTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        private BusClient Bus => _fixture.Bus;

        private static Dictionary<string, string> S3Settings(S3StandIn s3)
        {
            return new Dictionary<string, string>
            {
                ["UseS3BackEnd"] = "true",
                ["S3BackEndBucketRegion"] = "us-east-1",
                ["S3BackEndBucketName"] = "files-<workspace>",
                ["S3BackEndFolderName"] = "<workspace>",
                ["S3BackEndServiceUrl"] = s3.Url,
                ["S3ForcePathStyle"] = "true",
                ["S3BackEndAccessKeyId"] = "S3RVER",
                ["S3BackEndSecretKey"] = "S3RVER"
            };
        }

        [Fact]
        public void S3BackEndStoresListsDownloadsAndDeletes()
        {
            using var s3 = new S3StandIn("files-systemlink-default", "files-lab");
            using var service = _fixture.StartService(S3Settings(s3));
            Assert.True(service.IsLive, service.Output);

            var data = TransferSteps.RandomBytes(300000);
            var id = Bus.Upload(service.WorkQueue, data, packetSize: 65536, name: "report.csv", workspace: "ws-lab");
            var path = (string)Bus.Request(service.WorkQueue, new FileGetServerPathRequest { Id = id }).Body["Path"];
            var listed = Bus.Request(service.WorkQueue, new FileListAvailableFilesRequest { Ids = new List<string> { id } });
            var download = new FileReceiveRoutedMessage { Id = id, MaxPacketSize = 1024 };
            var correlationId = Bus.Send(service.WorkQueue, nameof(FileReceiveRoutedMessage), download);
            var downloadError = Bus.ReplyFor(correlationId).ErrorName;
            var packets = Bus.ReceivedSoFar(r => r.CorrelationId == correlationId && r.Type == nameof(FilePacketRoutedMessage));
            var httpDownload = new HttpRequestMessage(HttpMethod.Get, $"{service.HttpUrl}nifile/v1/service-groups/{service.Group}/files/{id}/data");
            httpDownload.Headers.Add("x-ni-api-key", BusClient.FullAccessKey);
            var httpBytes = new HttpClient().Send(httpDownload).Content.ReadAsByteArrayAsync().Result;
            var deleted = Bus.Request(service.WorkQueue, new FileDeleteRoutedMessage { Ids = new List<string> { id } });
            var lost = Bus.Upload(service.WorkQueue, Encoding.UTF8.GetBytes("x"), name: "lost.txt");
            using (var client = new AmazonS3Client("S3RVER", "S3RVER", new AmazonS3Config { ServiceURL = s3.Url, ForcePathStyle = true }))
            {
                client.DeleteObjectAsync("files-systemlink-default", $"Default/{lost}.txt").Wait();
            }

            var lostReceive = Bus.Request(service.WorkQueue, new FileReceiveRequest { Id = lost, MaxPacketSize = 1024 });

            Assert.Equal($"s3://files-lab/Lab/{id}.csv", path);
            Assert.Equal((long)data.Length, (long)listed.Body["AvailableFiles"][0]["Size64"]);
            Assert.Null(downloadError);
            Assert.Equal(293, packets.Count);
            Assert.Equal(data, TransferSteps.Join(packets));
            Assert.Equal(data, httpBytes);
            Assert.Null(deleted.ErrorName);
            Assert.Empty(Directory.GetFiles(Path.Combine(s3.Folder, "files-lab"), id + "*", SearchOption.AllDirectories));
            Assert.Equal("FileIngestion.CouldNotLocateFile", lostReceive.ErrorName);
        }

        [Fact]
        public void S3UploadToMissingBucketIsReported()
        {
            using var s3 = new S3StandIn("files-lab");
            using var service = _fixture.StartService(S3Settings(s3));

            var response = Bus.Request(service.WorkQueue, new FileSendRequest { Workspace = "ws-default", Properties = new Dictionary<string, string> { ["Name"] = "x.txt" } });
            var packet = new FilePacketRoutedMessage { Id = (string)response.Body["Id"], PacketNumber = 0, IsLastPacket = true, Body = new byte[] { 1 } };
            var correlationId = Bus.Send(response.ReplyTo, nameof(FilePacketRoutedMessage), packet);
            var reply = Bus.WaitFor(r => r.CorrelationId == correlationId);

            Assert.Equal("FileIngestion.AmazonS3UploadBucketError", reply.ErrorName);
            Assert.Contains("files-systemlink-default", (string)reply.Body["Error"]["message"]);
        }

        [Theory]
        [InlineData("S3BackEndBucketRegion", "", "Invalid S3 Backend File Ingestion configuration.")]
        [InlineData("S3BackEndBucketName", "", "Invalid S3 Backend File Ingestion configuration.")]
        [InlineData("S3BackEndBucketRegion", "moon-central-1", "Invalid S3 region.")]
        public void S3SettingsErrorsKeepTheServiceOffline(string setting, string value, string report)
        {
            var settings = new Dictionary<string, string>
            {
                ["S3BackEndBucketRegion"] = "us-east-1",
                ["S3BackEndBucketName"] = "files",
                [setting] = value
            };

            using var service = _fixture.StartService(settings);

            Assert.False(service.IsLive);
            Assert.Contains(report, service.Output);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LocalExternalMetadataFollowsTheSetting(bool external)
        {
            using var service = _fixture.StartService(new Dictionary<string, string> { ["ExternalMetadata.{group}"] = external.ToString() });

            var id = Bus.Upload(service.WorkQueue, Encoding.UTF8.GetBytes("x"), name: "side.txt", properties: new Dictionary<string, string> { ["K"] = "v" });
            var path = (string)Bus.Request(service.WorkQueue, new FileGetServerPathRequest { Id = id }).Body["Path"];

            Assert.Equal(external, File.Exists(path + ".metadata"));
            if (external)
            {
                Assert.Equal("v", (string)JObject.Parse(File.ReadAllText(path + ".metadata"))["Properties"]["K"]);
            }

            Assert.Null(Bus.Request(service.WorkQueue, new FileDeleteRoutedMessage { Ids = new List<string> { id } }).ErrorName);
            Assert.False(File.Exists(path + ".metadata"));
            Assert.False(File.Exists(path));
        }
    }
}
