using System.Runtime.InteropServices;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    internal static class PseudoConsoleApi
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct winsize
        {
            public ushort ws_row;
            public ushort ws_col;
            public ushort ws_xpixel;
            public ushort ws_ypixel;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int amaster, out int aslave, byte[] name, IntPtr termp, ref winsize winp);

        [DllImport("libc", SetLastError = true)]
        private static extern int fchown(int fd, uint owner, uint group);

        /// <summary>
        /// Opens a pseudo-terminal pair of the given size, its slave owned by uid and gid. Returns
        /// 0, or the error number of the call that failed.
        /// </summary>
        public static int CreatePtyPair(out int master, out int slave, out string slaveName, ushort rows, ushort cols, uint uid, uint gid)
        {
            // openpty copies the slave's path into name without being told its size.
            byte[] name = new byte[4096];
            var size = new winsize { ws_row = rows, ws_col = cols };
            slaveName = "";
            if (openpty(out master, out slave, name, IntPtr.Zero, ref size) != 0)
                return Marshal.GetLastPInvokeError();
            slaveName = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            if (fchown(slave, uid, gid) != 0)
                return Marshal.GetLastPInvokeError();
            return 0;
        }
    }
}
