/*
 * Creates a pty pair owned by the impersonated user's uid and gid and keeps its descriptors, slave
 * name and size for the helper and the relays.
 */
using System;
using System.Runtime.InteropServices;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    /// <summary>
    /// Holds the pty pair and its size; Dispose closes both descriptors.
    /// </summary>
    internal sealed class PseudoConsole : IDisposable
    {
        public int masterFd { get;  }
        public int slaveFd { get; }
        public string slaveName { get; }
        public ushort rows { get; }
        public ushort cols { get; }

        private PseudoConsole(int master, int slave, string name, ushort rows, ushort cols)
        {
            this.masterFd = master;
            this.slaveFd = slave;
            this.slaveName = name;
            this.rows = rows;
            this.cols = cols;
        }

        /// <summary>
        /// Width becomes cols and height becomes rows, so Create(80, 24) gives 24 rows and 80 cols.
        /// A nonzero result from CreatePtyPair throws, with the code in the message.
        /// </summary>
        internal static PseudoConsole Create(ushort width, ushort height, MacImpersonation imp)
        {
            int ret = PseudoConsoleApi.CreatePtyPair(out int master, out int slave, out string slaveName, height, width, imp.Uid, imp.Gid);
            if (ret != 0)
            {
                throw new InvalidOperationException("Could not create pseudo console. Error Code " + ret.ToString());
            }
            return new PseudoConsole(master, slave, slaveName, height, width);
        }

        [DllImport("libc")]
        private static extern int close(int fd);

        public void Dispose()
        {
            // The return values of close are ignored, so Dispose never throws for a bad
            // descriptor.
            close(masterFd);
            close(slaveFd);
        }
    }
}
