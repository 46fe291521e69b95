using System;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib.Mac
{
    /// <summary>
    /// Couples the started System.Diagnostics.Process with its id; disposal closes and disposes it
    /// once.
    /// </summary>
    internal sealed class Process : IDisposable
    {
        private bool disposedValue;

        public Process(System.Diagnostics.Process process, int processId)
        {
            DotNetProcess = process;
            ProcessId = processId;
        }

        public int ProcessId { get; }
        public System.Diagnostics.Process DotNetProcess { get; set; }

        private void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                DotNetProcess.Close(); // This is what the docs suggest, not sure if one needs to call Close in addition to Dispose
                DotNetProcess.Dispose();

                disposedValue = true;
            }
        }

        ~Process()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(false);
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
