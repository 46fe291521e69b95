/*
 * Security areas numbered 1 to 12 across gateway, group, workstation and host scopes. No member is
 * 0, so the enum's default value matches none of them.
 */
namespace Proxy.Mono.Utility.PrxCom
{
	internal enum ProxySecurityType
	{
		sectypeGatewayDataServices = 1,
		sectypeGatewaySettings = 2,
		sectypeGatewayOperations = 3,
		sectypeGroupGroupAccess = 4,
		sectypeGroupHostAccess = 5,
		sectypeGroupSessionAccess = 6,
		sectypeWorkstationHostAccess = 7,
		sectypeWorkstationSessionAccess = 8,
		sectypeHostService = 9,
		sectypeHostAdmin = 10,
		sectypeHostSettings = 11,
		sectypeHostTSUsers = 12
	}
}
