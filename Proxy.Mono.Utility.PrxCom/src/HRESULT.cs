using System;
using System.Text;

using System.Resources; // ResourceManager
namespace Proxy.Mono.Utility.PrxCom
{
    public class HRESULT
    {
        public static bool SUCCEEDED(int hr)
        {
            // The top bit is the failure flag, so every negative code fails, and zero or any
            // positive code succeeds.
            return ((hr & 0x80000000) == 0);
        }

        public static bool FAILED(int hr)
        {
            return !(HRESULT.SUCCEEDED(hr)); 
        }

        /// <summary>
        /// Return the contents of the Resource file for this HRESULT in the "current" language
        /// </summary>
        public static string GetProxyErrorString(int hr)
        {
            try
            {
                // The resource key is the code as lowercase, zero-padded hex, so -1 looks up
                // "0xffffffff".
                String sErrorResource = String.Format("0x{0:x8}", hr);
                return PrxMessages.ResourceManager.GetString(sErrorResource);
            }
            catch (Exception)
            {
                return "Unknown error";
            }
        }

    }
}
