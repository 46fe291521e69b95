namespace Proxy.Mono.Utility.PrxPlatformInfo
{
    /// <summary>
    /// Called with the proxies for a URL when they are found later than GetWebProxiesForUrl returns.
    /// </summary>
    public delegate void ProxyListCompleteHandler(ProxyServerDef[] proxies);
}
