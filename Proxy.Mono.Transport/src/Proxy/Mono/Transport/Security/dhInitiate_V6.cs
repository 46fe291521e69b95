namespace Proxy.Mono.Transport.Security
{
	/// <summary>
	/// The server's opening of the key exchange: the group, its public key and its random.
	/// </summary>
	public class dhInitiate_V6
	{
		public byte[] p;
		public byte[] g;
		public byte[] public_key;
		public byte[] random;
	}
}
