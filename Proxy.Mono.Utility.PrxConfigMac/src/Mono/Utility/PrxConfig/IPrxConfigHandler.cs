using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxConfig
{
    /// <summary>
    /// A settings store: strings, and lists of records, each kept under a key.
    /// </summary>
    public interface IPrxConfigHandler
    {
        void GetValue(string key, out string value);
        void GetValue(string key, out List<Dictionary<string, string>> value);
        void SetValue(string key, string value);
        void SetValue(string key, List<Dictionary<string, string>> value);
        void Save();
    }
}
