using System;

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
    /// <summary>
    /// The web proxies to try for a URL, and the one that last worked for it.
    /// </summary>
    public interface IWebProxyConfiguration
    {
        ProxyServerDef[] GetWebProxiesForUrl(Uri uri, ProxyListCompleteHandler proxyListCompleteHandler);
        void SetLastConnectMethodForUrl(Uri uri, ProxyServerDef proxyServer);
        ProxyServerDef GetLastConnectMethodForUrl(Uri uri);
    }
}
