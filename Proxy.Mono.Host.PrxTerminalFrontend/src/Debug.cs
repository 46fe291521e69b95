/*
 * Holds one static Logger, named PrxTerminalFrontend, for the terminal host.
 */
using Proxy.Mono.Utility.PrxLog;

namespace Proxy
{
    static class Debug
    {
        public static Logger Log = new Logger("PrxTerminalFrontend");
    }
}
