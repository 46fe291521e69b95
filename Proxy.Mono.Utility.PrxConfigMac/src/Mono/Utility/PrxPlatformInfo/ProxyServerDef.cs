namespace Proxy.Mono.Utility.PrxPlatformInfo
{
    /// <summary>
    /// One web proxy server to connect through.
    /// </summary>
    public class ProxyServerDef
    {
    }
}
