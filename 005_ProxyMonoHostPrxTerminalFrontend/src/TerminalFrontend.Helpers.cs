namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
}
