namespace Proxy.Mono.Transport.Security
{
	/// <summary>
	/// Pluggable handshake and signing provider. Initialize comes first, then
	/// GenerateOutboundContext once per round.
	/// </summary>
	public interface ISSPIProvider
	{
		void Initialize(string domeinw, string username, string password, string url);

		byte[] GenerateOutboundContext(byte[] l);

		byte[] Sign(byte[] l);

		bool CheckSign(byte[] data, byte[] sign);

		void Reset();
	}
}
