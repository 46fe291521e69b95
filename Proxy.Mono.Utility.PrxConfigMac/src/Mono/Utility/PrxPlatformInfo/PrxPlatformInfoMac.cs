/*
 * Supplies macOS platform details: the user name, the computer name read by running scutil through
 * Foundation, the operating system version parsed from Environment.OSVersion text, fixed
 * key-length values, and a random client code generated once per instance under a lock. Web proxy
 * lookups go through a stub that never returns proxies.
 */
using System;
using System.Security.Cryptography;

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
    /// <summary>
    /// Every URL gets an empty proxy list, the last connect method is never stored, and reading it
    /// always gives null. The completion handler is never called.
    /// </summary>
    public class WebProxyConfiguration : IWebProxyConfiguration
    {
        public WebProxyConfiguration()
        {
        }
        public ProxyServerDef[] GetWebProxiesForUrl(Uri uri, ProxyListCompleteHandler proxyListCompleteHandler)
        {
            return new ProxyServerDef[0];
        }
        public void SetLastConnectMethodForUrl(Uri uri, ProxyServerDef proxyServer)
        {
        }
        public ProxyServerDef GetLastConnectMethodForUrl(Uri uri)
        {
            return null;
        }

    }
    public class PrxPlatformInfoMac : IPrxPlatformInfoHandler
    {

        public string CurrentUsername
        {
            get
            {
                return Environment.UserName;
            }
        }
        /// <summary>
        /// Cache for the stripped version text; empty means not read yet.
        /// </summary>
        private string versionString_ = "";

        public string MachineName
        {
            get
            {
                return MacComputerName;
            }
        }

        /// <summary>
        /// Reads the user-visible Computer Name through scutil. If the task cannot launch, the .NET
        /// machine name is used instead. "Unknown" is kept when scutil produces no output.
        /// </summary>
        internal static string MacComputerName
        {
            get
            {
                string mn = "Unknown";
                try
                {

                    using (Foundation.NSPipe inPipe = new Foundation.NSPipe())
                    {
                        using (Foundation.NSTask task = new Foundation.NSTask())
                        {
                            // scutil --get ComputerName prints the name on standard output, which
                            // is routed into the pipe and read only after the task exits.
                            task.LaunchPath = "/usr/sbin/scutil";
                            task.Arguments = new string[] { "--get", "ComputerName" };
                            task.StandardOutput = inPipe;
                            task.Launch();
                            task.WaitUntilExit();
                        }
                        using (Foundation.NSFileHandle handle = inPipe.ReadHandle)
                        {
                            using (Foundation.NSData data = handle.ReadToEnd(out Foundation.NSError error))
                            {
                                if (data != null)
                                {
                                    string res = (data!.ToString(Foundation.NSStringEncoding.UTF8)!).ToString()!.Trim();
                                    if (res.Length > 0)
                                    {
                                        mn = res;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception in launching or reading, not only a failed launch, gives the
                    // .NET machine name.
                    mn = Environment.MachineName;
                }
                return mn;
            }
        }

        /// <summary>
        /// Strips a leading "Version" or "Unix" and anything from the first parenthesis on.
        /// Example: "Unix 14.2.1" becomes " 14.2.1", stored back, and returned trimmed as "14.2.1".
        /// The leading space left in the stored text keeps the prefix checks from matching again on
        /// later calls.
        /// </summary>
        public string PlatformVersionAsString
        {
            get
            {
                if (versionString_ == "")
                {
                    versionString_ = Environment.OSVersion.VersionString;
                }
                if (versionString_.StartsWith("Version"))
                {
                    versionString_ = versionString_.Substring("Version".Length);
                }
                if (versionString_.StartsWith("Unix"))
                {
                    versionString_ = versionString_.Substring("Unix".Length);
                }
                var ip = versionString_.IndexOf('(');
                if (ip != -1)
                {
                    versionString_ = versionString_.Substring(0, ip);
                }
                return versionString_.Trim();
            }
        }
        /// <summary>
        /// A count other than two to four parts, such as a single number, falls back to 10.0.0. A
        /// part that is not a number makes Int32.Parse throw.
        /// </summary>
        public Version PlatformVersion
        {
            get
            {
                var sl = PlatformVersionAsString.Split('.');
                switch (sl.Length)
                {
                    case 4:
                        return new Version(Int32.Parse(sl[0].Trim()), Int32.Parse(sl[1].Trim()), Int32.Parse(sl[2].Trim()));
                    case 3:
                        return new Version(Int32.Parse(sl[0].Trim()), Int32.Parse(sl[1].Trim()), Int32.Parse(sl[2].Trim()));
                    case 2:
                        return new Version(Int32.Parse(sl[0].Trim()), Int32.Parse(sl[1].Trim()), 0);
                }
                return new Version(10, 0, 0);
            }
        }

        /// <summary>
        /// A new stub is returned on each read.
        /// </summary>
        public IWebProxyConfiguration WebProxyConfiguration
        {
            get
            {
                return new WebProxyConfiguration();
            }
        }


        /// <summary>
        /// Fixed values of 1024, 2048 and 2048, the same on every machine.
        /// </summary>
        public void GetConnectionNegotiatorEncryptionKeyLengths(out uint minimumLength, out uint correctLength, out uint maximumLength)
        {
            minimumLength = 1024;
            correctLength = 2048;
            maximumLength = 2048;
        }


        /// <summary>
        /// Filled on the first read of ClientUniqueCode and kept for this instance's lifetime; a
        /// new instance creates a new code.
        /// </summary>
        private string clientUniqueCodeCached;
        private object clientUniqueCodeCachedSync = new object();
        /// <summary>
        /// Get a unique code for this platform, that will always be a new number once the module is restarted (eg. ClientUniqueCode)
        /// </summary>
        /// <value>The client unique code.</value>
        public string ClientUniqueCode
        {
            get
            {
                // The lock makes concurrent first reads share one generated code instead of each
                // creating their own.
                lock (clientUniqueCodeCachedSync)
                {
                    if (String.IsNullOrEmpty(clientUniqueCodeCached))
                    {
                        clientUniqueCodeCached = CreateRandomizedString(30);
                    }
                    return clientUniqueCodeCached;
                }
            }
        }



        /// <summary>
        /// Uses the cryptographic random number generator. For sz 30: (30 + 3) / 4 is 8, so 24
        /// random bytes are drawn, and their Base64 form is exactly 32 characters. A byte count
        /// that is a multiple of three never produces "=" padding.
        /// </summary>
        private string CreateRandomizedString(int sz)
        {
            RandomNumberGenerator rand = RandomNumberGenerator.Create();
            Byte[] bstr = new byte[3 * ((sz + 3) / 4)];        // Base64 increases size by 4/3, and we want (at least) sz sized string
            rand.GetBytes(bstr);
            return Convert.ToBase64String(bstr);
        }

    }
}
