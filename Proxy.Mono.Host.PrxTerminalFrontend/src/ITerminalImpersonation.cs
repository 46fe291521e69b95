/*
 * Describes an impersonated user: work passed to RunImpersonatedAsync runs as that identity, and
 * Clone gives a copy, elevated when asked.
 */
namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    /// <summary>
    /// An identity that programs run as.
    /// </summary>
    internal interface ITerminalImpersonation : IDisposable
    {
        ITerminalImpersonation Clone(bool elevated = false);
        Task RunImpersonatedAsync(Func<Task> func);
        Task<T?> RunImpersonatedAsync<T>(Func<Task<T?>> func);
        bool IsElevated { get; }
        void TryToElevate();
        string UserName { get; }
        string UserHome { get; }
        string UserShell { get; }
    }
}
