/*
 * Checks the Mac settings store on disk, working in a fresh folder under local application data
 * that is deleted afterwards. Also checks the Mac platform info class against this machine's
 * environment.
 */
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxPlatformInfo;

namespace Proxy.Tests
{
    public class PrxConfigMacTests
    {
        [Fact]
        public void SettingsStoreKeepsValuesInItsFile()
        {
            string folder = "PrxConfigMacTests-" + Guid.NewGuid();
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            try
            {
                // Reading a key that was never set gives null.
                var store = new PrxConfigMacOnDisk("settings.config", folder, null, 0);
                store.GetValue("name", out string missing);
                Assert.Null(missing);

                var records = new List<Dictionary<string, string>>
                {
                    new Dictionary<string, string> { ["host"] = "a", ["port"] = "1" },
                    new Dictionary<string, string> { ["host"] = "b", ["port"] = null },
                };
                store.SetValue("name", "value");
                store.SetValue("list", records);
                string file = Path.Combine(folderPath, "settings.config");
                // A value reaches the file at once, written as key and value attributes.
                Assert.Contains("key=\"name\" value=\"value\"", File.ReadAllText(file));

                var earlier = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Backdating the file and then storing the same values again leaves its write time
                // alone, so unchanged values do not rewrite the file.
                File.SetLastWriteTimeUtc(file, earlier);
                store.SetValue("name", "value");
                store.SetValue("list", records);
                Assert.Equal(earlier, File.GetLastWriteTimeUtc(file));

                // A second store on the same file reads back both the string and the list of
                // dictionaries, including the null value.
                var reread = new PrxConfigMacOnDisk("settings.config", folder, null, 0);
                reread.GetValue("name", out string value);
                Assert.Equal("value", value);
                reread.GetValue("list", out List<Dictionary<string, string>> list);
                Assert.Equal(records, list);

                // With "kept" as its third argument, this store saves only that key, so "dropped"
                // is missing after rereading.
                var filtered = new PrxConfigMacOnDisk("filtered.config", folder, "kept", 0);
                filtered.SetValue("kept", "1");
                filtered.SetValue("dropped", "2");
                var filteredReread = new PrxConfigMacOnDisk("filtered.config", folder, null, 0);
                filteredReread.GetValue("kept", out string kept);
                filteredReread.GetValue("dropped", out string dropped);
                Assert.Equal("1", kept);
                Assert.Null(dropped);
            }
            finally
            {
                Directory.Delete(folderPath, true);
            }
        }

        [Fact]
        public void PlatformInfoDescribesThisMachine()
        {
            var info = new PrxPlatformInfoMac();
            Assert.Equal(Environment.UserName, info.CurrentUsername);
            Assert.Equal(Environment.MachineName, info.MachineName);

            Version os = Environment.OSVersion.Version;
            // The version string starts with major.minor.build, and the version object holds just
            // those three parts.
            Assert.StartsWith(os.ToString(3), info.PlatformVersionAsString);
            Assert.Equal(new Version(os.Major, os.Minor, os.Build), info.PlatformVersion);

            Assert.Equal(info.ClientUniqueCode, info.ClientUniqueCode);
            // ClientUniqueCode repeats within one instance but differs between instances.
            Assert.NotEqual(new PrxPlatformInfoMac().ClientUniqueCode, info.ClientUniqueCode);

            info.GetConnectionNegotiatorEncryptionKeyLengths(out uint minimum, out uint correct, out uint maximum);
            // The three key lengths come back as 1024, 2048 and 2048.
            Assert.Equal((1024u, 2048u, 2048u), (minimum, correct, maximum));

            var uri = new Uri("http://example.invalid/");
            // No web proxies and no last connect method are reported for a URL.
            Assert.Empty(info.WebProxyConfiguration.GetWebProxiesForUrl(uri, null));
            Assert.Null(info.WebProxyConfiguration.GetLastConnectMethodForUrl(uri));
        }
    }
}
