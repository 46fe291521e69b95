/*
 * Read-write contract for an account record holding its ProxyAccountType plus samAccountName,
 * upnAccountName, ID, display name and email strings.
 */
namespace Proxy.Mono.Utility.PrxCom
{
    public interface ProxyUserAccount
    {
        ProxyAccountType accountType { get; set; }
        string samAccountName { get; set; }
        string upnAccountName { get; set; }
        string ID { get; set; }
        string displayName { get; set; }
        string emailAddress { get; set; }
    }
}
