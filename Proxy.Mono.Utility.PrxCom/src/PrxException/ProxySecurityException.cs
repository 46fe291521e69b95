/*
 * Exception that carries only a message and adds no members.
 */
using System;

namespace Proxy.Mono.Utility.PrxException
{
    public class ProxySecurityException : Exception
    {
        public ProxySecurityException(string message)
            : base(message)
        {
        }
    }
}
