using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    public static class ProcessApi
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct group
        {
            public IntPtr gr_name;    // character pointer to the name
            public IntPtr gr_passwd;  // character pointer to the encrypted password
            /// <summary>
            /// Field order and widths must match the native struct exactly, because instances are
            /// read with PtrToStructure.
            /// </summary>
            public uint gr_gid;       // (macOS/BSD uses unsigned int for GID)
            public IntPtr gr_mem;     // pointer to array of member names
        }

        // macOS Apple passwd struct (64-bit)
        [StructLayout(LayoutKind.Sequential)]
        struct passwd
        {
            public IntPtr pw_name;     // character pointer to the username
            public IntPtr pw_passwd;   // character pointer to the encrypted password
            public uint pw_uid;       // numeric user ID (macOS BSD uses unsigned int)
            public uint pw_gid;       // numeric group ID (macOS BSD uses unsigned int)
            public long pw_change;     // time of last password change
            public IntPtr pw_class;    // class pointer (character)
            public IntPtr pw_gecos;    // real name
            public IntPtr pw_dir;      // home directory
            public IntPtr pw_shell;    // login shell
            public long pw_expire;     // account expiration
            public int pw_fields;      // internal fields
        }

        /// <summary>
        /// Waits for a child process to change state.
        /// </summary>
        /// <param name="pid">The process ID to wait for.</param>
        /// <returns>
        /// Returns the process ID of the child whose state changed; otherwise, -1.
        /// </returns>
        [DllImport("libc", SetLastError = true)]
        public static extern int waitpid(int pid, out int status, int options);

        public const int STDIN_FILENO = 0;   // Standard input descriptor
        public const int STDOUT_FILENO = 1;  // Standard output descriptor
        public const int STDERR_FILENO = 2;  // Standard error descriptor

        public const int SUCCESS = 0;        // General success

        // options for waitpid
        public const int WNOHANG = 1;        // Return immediately if no child has exited
        public const int WUNTRACED = 2;      // Also report stopped children

        [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr getpwnam(string name);

        [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr getgrnam(string name);

        public static uint GetUserID(string username)
        {
            IntPtr pw = getpwnam(username);
            if (pw == IntPtr.Zero)
            {
                throw new ArgumentException($"User '{username}' not found");
            }
            // getpwnam returns static storage that the next lookup overwrites, so the fields are
            // copied out right away.
            var pwd = Marshal.PtrToStructure<passwd>(pw);
            return pwd.pw_uid;
        }

        public static uint GetGroupID(string groupname)
        {
            IntPtr gr = getgrnam(groupname);
            if (gr == IntPtr.Zero)
            {
                throw new ArgumentException($"Group '{groupname}' not found");
            }
            var grp = Marshal.PtrToStructure<group>(gr);
            return grp.gr_gid;
        }

        static string[] GetCurrentEnvironment()
        {
            IDictionary dict = Environment.GetEnvironmentVariables();
            string[] env = new string[dict.Count];
            int i = 0;
            foreach (DictionaryEntry entry in dict)
            {
                env[i++] = $"{entry.Key}={entry.Value}";
            }
            return env;
        }

        // Expose home, uid, gid, shell, etc. where needed
        public static (string name, uint uid, uint gid, string home, string shell) GetUserInfo(string username)
        {
            IntPtr pw = getpwnam(username);
            if (pw == IntPtr.Zero)
            {
                throw new ArgumentException($"User '{username}' not found");
            }
            var pwd = Marshal.PtrToStructure<passwd>(pw);
            string homeDir = Marshal.PtrToStringAnsi(pwd.pw_dir) ?? "";
            string shell = Marshal.PtrToStringAnsi(pwd.pw_shell) ?? "";
            // Falls back to the name that was requested if the record has no name.
            string name = Marshal.PtrToStringAnsi(pwd.pw_name) ?? username;
            return (name, pwd.pw_uid, pwd.pw_gid, homeDir, shell);
        }

    }
}
