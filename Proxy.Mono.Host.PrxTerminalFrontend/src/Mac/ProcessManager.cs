/*
 * Keeps started processes so that Shutdown can dispose them all together. Initialize must run
 * before AddProcess or Shutdown, because the list is null until then and again after Shutdown;
 * Restart runs both in that order.
 */
using System.Collections.Generic;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    internal class ProcessManager
    {
        List<Process>? Processes;

        public void Initialize()
        {
            Processes = new List<Process>();
        }

        public void AddProcess(Process process)
        {
            if (process.DotNetProcess.HasExited)
            {
                return;
            }

            Processes!.Add(process);
        }

        public void Shutdown()
        {
            foreach (var item in Processes!)
            {
                // Process.Dispose ignores repeat calls, so a process that was already disposed
                // elsewhere may still be listed here.
                item.Dispose();
            }
            Processes = null;
        }

        public void Restart()
        {
            Shutdown();
            Initialize();
        }
    }
}
