namespace Proxy.Mono.Transport.Security
{
	/// <summary>
	/// Handed in by a caller of CryptoV6Factory; without one CryptoV6 uses DiffieHellmanManaged.
	/// </summary>
	public interface IDiffieHellmanPrxFactory
	{
		IDiffieHellmanPrx Create();
	}
}
