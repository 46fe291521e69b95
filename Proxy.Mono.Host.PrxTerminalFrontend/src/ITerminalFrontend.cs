namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    /// <summary>
    /// A text session over a client's stream; the task that Start returns ends with the session.
    /// </summary>
    internal interface ITerminalFrontend
    {
        Task Start(TerminalConfiguration config);
        void Stop();
    }
}
