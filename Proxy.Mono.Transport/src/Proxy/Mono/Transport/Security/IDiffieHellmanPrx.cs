/*
 * Diffie-Hellman party; Init takes what DiffieHellmanManaged's constructor takes.
 */
namespace Proxy.Mono.Transport.Security
{
	public interface IDiffieHellmanPrx
	{
		void Init(byte[] p, byte[] g, int l);

		byte[] CreateKeyExchange();

		byte[] DecryptKeyExchange(byte[] keyEx);
	}
}
