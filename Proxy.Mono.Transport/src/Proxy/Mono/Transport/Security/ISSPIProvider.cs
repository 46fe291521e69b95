/*
 * Contract for an authentication provider: credentials via Initialize, token exchange through
 * GenerateOutboundContext, then Sign and CheckSign, and Reset.
 */
namespace Proxy.Mono.Transport.Security
{
	public interface ISSPIProvider
	{
		void Initialize(string domain, string username, string password, string url);

		byte[] GenerateOutboundContext(byte[] inboundContext);

		byte[] Sign(byte[] payload);

		bool CheckSign(byte[] data, byte[] sign);

		void Reset();
	}
}
