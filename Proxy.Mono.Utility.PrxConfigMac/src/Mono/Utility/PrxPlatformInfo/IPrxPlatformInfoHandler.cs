/*
 * Reports facts about the host platform and its user, its web proxy settings, and the key lengths
 * allowed for connection negotiation.
 */
using System;

namespace Proxy.Mono.Utility.PrxPlatformInfo
{
    public interface IPrxPlatformInfoHandler
    {
        string CurrentUsername { get; }
        string MachineName { get; }
        string PlatformVersionAsString { get; }
        Version PlatformVersion { get; }
        IWebProxyConfiguration WebProxyConfiguration { get; }
        void GetConnectionNegotiatorEncryptionKeyLengths(out uint minimumLength, out uint correctLength, out uint maximumLength);
        string ClientUniqueCode { get; }
    }
}
