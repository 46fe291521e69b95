/*
 * Lazily creates one ResourceManager over the PrxMessages resources embedded in this assembly.
 * HRESULT.GetProxyErrorString looks up error text through it.
 */
using System.Resources;
using System.Reflection;

namespace Proxy.Mono.Utility.PrxCom {
    class PrxMessages {

        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name must match the embedded resource name, or GetString lookups
                    // throw.
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("Proxy.Mono.Utility.PrxCom.PrxMessages", typeof(PrxMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
    }
}
