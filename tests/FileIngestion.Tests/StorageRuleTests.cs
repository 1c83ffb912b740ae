using System.IO;
using NationalInstruments.Skyline.FileIngestion.StorageProvider;
using NationalInstruments.Skyline.SkylineUtilities.Logging;
using Xunit;

namespace NationalInstruments.Skyline.FileIngestion.Tests
{
    public class StorageRuleTests
    {
        [Fact]
        public void RelativePathStaysInsideOutputFolder()
        {
            var output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var provider = new LocalStorageProvider(new ConsoleTraceLogger("test"), output, false);
            const string id = "5f1a2b3c4d5e6f7a8b9c0d1e";

            var inside = provider.CreateFilePath(id, "a.txt", "lab/run1", "Default");
            var escaping = provider.CreateFilePath(id, "a.txt", "../outside", "Default");
            var rooted = provider.CreateFilePath(id, "a.txt", Path.GetTempPath(), "Default");

            Assert.Equal(Path.Combine(output, "lab/run1", "5f1", "a2b", "3c4", "d5e", "6f7", "a8b", "9c0", id + ".txt"), inside);
            Assert.Equal(Path.Combine(output, "5f1", "a2b", "3c4", "d5e", "6f7", "a8b", "9c0", id + ".txt"), escaping);
            Assert.Equal(escaping, rooted);
            Directory.Delete(output, true);
        }
    }
}
