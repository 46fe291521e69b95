/*
 * Exposes a static Guid with every bit set, parsed when the type initializes.
 */
using System;

namespace Proxy.Mono.Utility.PrxCom
{
    public class UniqueGuid
    {
        public static Guid GUID_ALLONES = Guid.Parse("{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}");
    }
}
