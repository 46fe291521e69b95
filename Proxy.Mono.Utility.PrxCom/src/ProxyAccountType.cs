/*
 * Account kinds, with -1 and 99 set apart from user and group.
 */
namespace Proxy.Mono.Utility.PrxCom
{
	public enum ProxyAccountType
	{
		acctypeInvalid = -1,
		acctypeUser = 0,
		acctypeGroup = 1,
		acctypeUnknown = 99
	}
}
