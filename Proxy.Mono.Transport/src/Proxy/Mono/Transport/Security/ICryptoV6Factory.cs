/*
 * Creates ICryptoV6 objects; the server and the client each take their own.
 */
namespace Proxy.Mono.Transport.Security
{
	public interface ICryptoV6Factory
	{
		ICryptoV6 Create();
	}
}
