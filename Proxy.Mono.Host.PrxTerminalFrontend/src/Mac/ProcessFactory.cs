/*
 * Starts the prxptyhelper executable from the application directory, in the user's home directory,
 * with the pty details and user ids placed ahead of the command.
 */
using System;
using System.IO;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    internal static class ProcessFactory
    {
        internal static Process StartAsUser(PseudoConsole pty, string command, MacImpersonation imp)
        {
            // The arguments are separated by spaces, so the command starts at the sixth argument:
            // a 24-row, 80-column pty, uid 501, gid 20 and top give "name 24 80 501 20 top".
            command = $"{pty.slaveName} {pty.rows} {pty.cols} {imp.Uid} {imp.Gid} {command}";

            var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "prxptyhelper"), command)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                WorkingDirectory = imp.Home,
            };

            var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to start prxptyhelper process");
            }

            return new Process(process, process.Id);
        }
    }
}
