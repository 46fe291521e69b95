/*
 * Client proof passed to FinalizeServerSession: an HMAC and a random.
 */
namespace Proxy.Mono.Transport.Security
{
	public class dhCredentials_V6
	{
		public byte[] hmac;
		public byte[] random;
	}
}
