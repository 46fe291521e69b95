/*
 * The client's answer to dhInitiate_V6: its public key and random.
 */
namespace Proxy.Mono.Transport.Security
{
	public class dhRespond_V6
	{
		public byte[] public_key;
		public byte[] random;
	}
}
