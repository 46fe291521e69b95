/*
 * Factory contract through which callers obtain ISSPIProvider instances by calling Create.
 */
namespace Proxy.Mono.Transport.Security
{
	public interface ISSPIProviderFactory
	{
		ISSPIProvider Create();
	}
}
