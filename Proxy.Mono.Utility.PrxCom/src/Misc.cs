/*
 * Masks the front half of a string for display.
 */
namespace Proxy.Mono.Utility.PrxCom
{
    public class Misc
    {
        public static string HideSecret(string Secret)
        {
            char[] tempString = Secret.ToCharArray();
            // Integer division masks floor(length/2) characters, so "secret" becomes "***ret" and
            // a one-character string is unchanged.
            for (int idx = 0; idx < tempString.Length / 2; idx++)
            {
                tempString[idx] = '*';
            }
            return new string(tempString);
        }
    }
}
