using Proxy.Mono.Utility.PrxLog;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    /// <summary>
    /// Wraps one PAM transaction for a user. Only the password constructor opens a PAM handle, so
    /// instances from the other constructors and from Clone never close a session or delete
    /// credentials on dispose.
    /// </summary>
    internal class MacImpersonation : ITerminalImpersonation, IDisposable
    {
        // Managed delegate that matches PAM conversation signature used by libpam
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PamConversationDelegate(int num_msg, IntPtr msg, out IntPtr resp, IntPtr appdata_ptr);

        // Keep a static delegate instance so it's not GC'd while PAM holds a native pointer
        private static readonly PamConversationDelegate s_pamConv = PamConversation;

        public string User;
        public string Home = "";
        public string Shell = "";
        private string ResolvedUser = "";

        public uint Uid;
        public uint Gid;

        /// <summary>
        /// Dispose undoes only the PAM steps these flags record as done, so each flag must be set
        /// only after its call succeeds.
        /// </summary>
        private bool _credsEstablished = false;
        private bool _sessionOpened = false;

        private PrxLog.InstanceLogger? instanceLogger;

        PrxLog.InstanceLogger Log { get { return this.instanceLogger ??= new PrxLog.InstanceLogger(Debug.Log, this); } }

        // Basic P/Invoke declarations for libpam
        const string DefaultPamService = "login";

        // pam_conv struct: function pointer followed by appdata_ptr (platform-sized pointer)
        [StructLayout(LayoutKind.Sequential)]
        private struct pam_conv
        {
            /// <summary>
            /// Marshalled as a native function pointer, so this must hold the static delegate; a
            /// per-call delegate could be collected while PAM still calls it.
            /// </summary>
            public PamConversationDelegate conv;
            public IntPtr appdata_ptr;
        }

        // pam_message struct layout (msg_style int followed by platform pointer 'const char *msg')
        [StructLayout(LayoutKind.Sequential)]
        private struct pam_message
        {
            public int msg_style;
            public IntPtr msg;
        }

        // pam_response layout: platform pointer to response string and int resp_retcode
        [StructLayout(LayoutKind.Sequential)]
        private struct pam_response
        {
            public IntPtr resp;
            public int resp_retcode;
        }

        // Well-known PAM constants (values are consistent on x86/x64)
        private const int PAM_SUCCESS = 0;
        private const int PAM_PROMPT_ECHO_OFF = 1;
        private const int PAM_PROMPT_ECHO_ON = 2;
        private const int PAM_ERROR_MSG = 3;
        private const int PAM_TEXT_INFO = 4;

        private const int PAM_ESTABLISH_CRED = 0x2;
        private const int PAM_DELETE_CRED = 0x4;

        // P/Invoke declarations for libpam
        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern int pam_start(string service_name, string user, ref pam_conv conv, out IntPtr pamh);

        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern int pam_authenticate(IntPtr pamh, int flags);

        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern int pam_acct_mgmt(IntPtr pamh, int flags);

        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern int pam_setcred(IntPtr pamh, int flags);

        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern int pam_open_session(IntPtr pamh, int flags);

        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern int pam_close_session(IntPtr pamh, int flags);

        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern int pam_end(IntPtr pamh, int pam_status);

        [DllImport("libpam.dylib", CharSet = CharSet.Ansi)]
        private static extern IntPtr pam_strerror(IntPtr pamh, int errnum);

        // Memory allocation/copying helpers (libc)
        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern IntPtr strdup(string s);

        [DllImport("libc")]
        private static extern IntPtr calloc(IntPtr nmemb, IntPtr size);

        // Effective ids (libc), switched while a function runs as this identity
        [DllImport("libc")]
        private static extern uint geteuid();

        [DllImport("libc")]
        private static extern uint getegid();

        [DllImport("libc")]
        private static extern int seteuid(uint uid);

        [DllImport("libc")]
        private static extern int setegid(uint gid);

        // instance fields
        private IntPtr _pamh = IntPtr.Zero; // pam handle
        private GCHandle _passwordHandle; // the conversation's appdata, held until pam_end
        private bool _disposed = false;

        public MacImpersonation() { }

        public MacImpersonation(string user, uint uid, uint gid, string home, string shell, string? resolvedUser = null)
        {
            User = user;
            Uid = uid;
            Gid = gid;
            Home = home;
            Shell = shell;
            ResolvedUser = resolvedUser ?? user;
        }

        public MacImpersonation(string username)
        {
            // Looks up the account without authenticating, so no PAM handle is held.
            User = GetPamUserName(username);
            (ResolvedUser, Uid, Gid, Home, Shell) = ProcessApi.GetUserInfo(User);
            Log.WriteInfo($"Created MacImpersonation for user '{User}' (resolved as '{ResolvedUser}'), UID={Uid}, GID={Gid}, Home='{Home}', Shell='{Shell}'.");
        }

        public MacImpersonation(string domain, string username, string password, bool adjustSessionZero, bool elevated)
        {
            User = GetPamUserName(username);
            // Authentication must come before OpenSession, which throws when no PAM handle exists.
            // OpenSession returns false on failure and that result is not checked, so a failed
            // session still yields an instance.
            AuthenticateUser(User, password);
            OpenSession();
            (ResolvedUser, Uid, Gid, Home, Shell) = ProcessApi.GetUserInfo(User);
            Log.WriteInfo($"Created MacImpersonation for user '{User}' (resolved as '{ResolvedUser}'), UID={Uid}, GID={Gid}, Home='{Home}', Shell='{Shell}'.");
        }

        public ITerminalImpersonation Clone(bool elevated = false)
        {
            // The clone carries no PAM handle, so disposing it leaves the original's session open
            // and disposing the original does not affect the clone.
            return new MacImpersonation(User, Uid, Gid, Home, Shell, ResolvedUser);
        }
        public Task RunImpersonatedAsync(Func<Task> func)
        {
            // The effective ids belong to the whole process, so they hold this identity only while
            // the function runs its synchronous part, up to its first await.
            uint euid = geteuid();
            uint egid = getegid();
            setegid(Gid);
            seteuid(Uid);
            try
            {
                return func();
            }
            finally
            {
                seteuid(euid);
                setegid(egid);
            }
        }
        public Task<T?> RunImpersonatedAsync<T>(Func<Task<T?>> func) => Task.FromResult(default(T));

        public bool IsElevated => false;

        public void TryToElevate()
        {
        }

        public string UserName => ResolvedUser;
        public string UserHome => Home;
        public string UserShell => Shell;

        private void AuthenticateUser(string pamUser, string password)
        {
            if (string.IsNullOrEmpty(pamUser)) throw new ArgumentNullException(nameof(pamUser));
            // One instance holds at most one PAM handle; calling this a second time would orphan
            // the first handle.
            if (_pamh != IntPtr.Zero) throw new InvalidOperationException("A PAM session has already been established for this instance.");

            // Prepare conv structure and allocate a GCHandle for password string
            var conv = new pam_conv { conv = s_pamConv, appdata_ptr = IntPtr.Zero };
            try
            {
                // The handle is not pinned; the conversation callback only resolves it back to the
                // string through GCHandle.FromIntPtr. A null password is sent as an empty string.
                _passwordHandle = GCHandle.Alloc(password ?? string.Empty);
                conv.appdata_ptr = GCHandle.ToIntPtr(_passwordHandle);

                // pam_start copies the conv struct. PAM may call the conversation until pam_end,
                // during pam_open_session too, so the password handle is freed here only when the
                // transaction has already ended, and otherwise in Dispose.
                int rc = pam_start(DefaultPamService, pamUser, ref conv, out _pamh);
                if (rc != PAM_SUCCESS)
                {
                    string err = GetPamErrorString(IntPtr.Zero, rc);
                    Log.WriteError($"pam_start failed for '{pamUser}': {err} ({rc})");
                    // pam_start failed, so there is no usable handle to end; clearing it lets a
                    // later attempt pass the guard above.
                    _pamh = IntPtr.Zero;
                    throw new InvalidOperationException($"Authentication failed for '{pamUser}': {err} ({rc})");
                }

                rc = pam_authenticate(_pamh, 0);
                if (rc != PAM_SUCCESS)
                {
                    string err = GetPamErrorString(_pamh, rc);
                    Log.WriteError($"pam_authenticate failed for '{pamUser}': {err} ({rc})");
                    // Each failure ends the transaction and clears the handle, so Dispose never
                    // acts on a half-finished login.
                    pam_end(_pamh, rc);
                    _pamh = IntPtr.Zero;
                    throw new InvalidOperationException($"Authentication failed for '{pamUser}': {err} ({rc})");
                }

                rc = pam_acct_mgmt(_pamh, 0);
                if (rc != PAM_SUCCESS)
                {
                    string err = GetPamErrorString(_pamh, rc);
                    Log.WriteError($"pam_acct_mgmt failed for '{pamUser}': {err} ({rc})");
                    pam_end(_pamh, rc);
                    _pamh = IntPtr.Zero;
                    throw new InvalidOperationException($"Authentication failed for '{pamUser}': {err} ({rc})");
                }

                rc = pam_setcred(_pamh, PAM_ESTABLISH_CRED);
                if (rc != PAM_SUCCESS)
                {
                    string err = GetPamErrorString(_pamh, rc);
                    Log.WriteError($"pam_setcred(PAM_ESTABLISH_CRED) failed for '{pamUser}': {err} ({rc})");
                    pam_end(_pamh, rc);
                    _pamh = IntPtr.Zero;
                    throw new InvalidOperationException($"Authentication failed for '{pamUser}': {err} ({rc})");
                }

                // Set only after pam_setcred succeeds, so Dispose deletes credentials only when
                // they were actually established.
                _credsEstablished = true;
            }
            finally
            {
                if (_pamh == IntPtr.Zero && _passwordHandle.IsAllocated) _passwordHandle.Free();
            }
        }

        private bool OpenSession()
        {
            if (_pamh == IntPtr.Zero) throw new InvalidOperationException("No PAM handle available to open session.");
            if (_sessionOpened) return true;
            int rc = pam_open_session(_pamh, 0);
            // 19 is accepted as success along with PAM_SUCCESS.
            if (rc == PAM_SUCCESS || rc == 19)
            {
                _sessionOpened = true;
                return true;
            }
            else
            {
                string err = GetPamErrorString(_pamh, rc);
                Log.WriteError($"pam_open_session failed: {err} ({rc})");
                return false;
            }
        }

        private static string GetPamUserName(string fullUsername)
        {
            // Null or empty input is returned unchanged; AuthenticateUser then rejects it.
            if (string.IsNullOrEmpty(fullUsername)) return fullUsername;
            // Support DOMAIN\user or user or user@domain by extracting the trailing user portion.
            int idx = fullUsername.IndexOf('\\');
            // A backslash takes priority, e.g. "CORP\alice" becomes "alice". A trailing backslash
            // ("CORP\") falls through to the '@' check.
            if (idx >= 0 && idx + 1 < fullUsername.Length)
            {
                return fullUsername.Substring(idx + 1);
            }
            idx = fullUsername.IndexOf('@');
            // "alice@corp" becomes "alice"; "@alice" is kept whole because a leading '@' is not
            // treated as a separator.
            if (idx > 0) // avoid treating leading '@' as separator
            {
                return fullUsername.Substring(0, idx);
            }
            return fullUsername;
        }

        private string GetPamErrorString(IntPtr pamh, int errnum)
        {
            IntPtr p = pam_strerror(pamh, errnum);
            return Marshal.PtrToStringAnsi(p) ?? $"PAM error {errnum}";
        }

        // Implement the libpam conversation callback.
        // This implementation supplies the password when pam requests a prompt style message
        // and no-ops for other prompt styles (info, errors).
        private static int PamConversation(int num_msg, IntPtr msg, out IntPtr resp, IntPtr appdata_ptr)
        {
            // Assigned before anything else so the out parameter has a value on every return path,
            // including the catch.
            resp = IntPtr.Zero;
            try
            {
                int responsesSize = Marshal.SizeOf<pam_response>();
                // Allocate array for responses (calloc zeroes memory)
                resp = calloc(new IntPtr(num_msg), new IntPtr(responsesSize));
                if (resp == IntPtr.Zero) return -1;

                // Resolve password passed in appdata_ptr (GCHandle -> managed string)
                string password = string.Empty;
                if (appdata_ptr != IntPtr.Zero)
                {
                    var handle = GCHandle.FromIntPtr(appdata_ptr);
                    password = handle.Target as string ?? string.Empty;
                }

                for (int i = 0; i < num_msg; i++)
                {
                    // msg is read as an array of num_msg pointers, one per message.
                    IntPtr pMsgPtr = IntPtr.Add(msg, i * IntPtr.Size);
                    IntPtr msgPtr = Marshal.ReadIntPtr(pMsgPtr);
                    var message = Marshal.PtrToStructure<pam_message>(msgPtr);

                    var response = new pam_response { resp = IntPtr.Zero, resp_retcode = 0 };

                    switch (message.msg_style)
                    {
                        case PAM_PROMPT_ECHO_OFF:
                            // Provide our password as the response to the password prompt
                            response.resp = strdup(password);
                            break;

                        case PAM_PROMPT_ECHO_ON:
                            // For echo-on prompts, provide an empty response to avoid echoing secrets.
                            response.resp = strdup(string.Empty);
                            break;

                        case PAM_ERROR_MSG:
                        case PAM_TEXT_INFO:
                        default:
                            // No response needed for info/error messages
                            response.resp = IntPtr.Zero;
                            response.resp_retcode = 0;
                            break;
                    }

                    // Write the response structure into the array at index i
                    IntPtr destPtr = IntPtr.Add(resp, i * responsesSize);
                    Marshal.StructureToPtr(response, destPtr, false);
                }

                return PAM_SUCCESS;
            }
            catch
            {
                // Any managed exception becomes a failure code, because an exception must not
                // unwind into native libpam.
                return -1;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern (virtual so derived classes can override if needed).
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            try
            {
                // Teardown order is close session, then delete credentials, then end the
                // transaction, reversing the order used to set them up.
                Log.WriteInfo($"Disposing MacImpersonation and cleaning up PAM session for user '{User}'.");

                if (_pamh != IntPtr.Zero)
                {
                    // Close any open session first
                    if (_sessionOpened)
                    {
                        Log.WriteInfo($"Closing PAM session for user '{User}'.");
                        int rc = pam_close_session(_pamh, 0);
                        if (rc != PAM_SUCCESS)
                        {
                            string err = GetPamErrorString(_pamh, rc);
                            Log.WriteError($"pam_close_session failed: {err} ({rc})");
                        }
                        _sessionOpened = false;
                    }

                    // Delete credentials (reverse of pam_setcred establish)
                    if (_credsEstablished)
                    {
                        Log.WriteInfo($"Deleting PAM credentials for user '{User}'.");
                        int rc = pam_setcred(_pamh, PAM_DELETE_CRED);
                        if (rc != PAM_SUCCESS)
                        {
                            string err = GetPamErrorString(_pamh, rc);
                            Log.WriteError($"pam_setcred(PAM_DELETE_CRED) failed: {err} ({rc})");
                        }
                        _credsEstablished = false;
                    }

                    // End PAM transaction and release handle
                    pam_end(_pamh, PAM_SUCCESS);
                    _pamh = IntPtr.Zero;
                }
                if (_passwordHandle.IsAllocated) _passwordHandle.Free();
            }
            catch (Exception ex)
            {
                // Swallow exceptions to avoid throwing during GC/Dispose
                Log.WriteError($"Exception during MacImpersonation.Dispose: {ex}");
            }

            // Marked disposed even when cleanup threw, so a second Dispose or the finalizer never
            // retries pam_end on the same handle.
            _disposed = true;
        }

        ~MacImpersonation()
        {
            // Ensure cleanup if Dispose() wasn't called
            Dispose(false);
        }
    }
}
