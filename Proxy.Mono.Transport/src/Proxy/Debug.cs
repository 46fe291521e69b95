/*
 * Holds one static Logger for the Proxy namespace, named PrxNetSecurity.
 */
using Proxy.Mono.Utility.PrxLog;

namespace Proxy
{
    static class Debug
    {
        public static Logger Log = new Logger("PrxNetSecurity");
    }
}
