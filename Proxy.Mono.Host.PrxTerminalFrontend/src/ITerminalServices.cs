namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    /// <summary>
    /// What the line editor needs of the terminal.
    /// </summary>
    internal interface ITerminalServices
    {
        Task<char> GetChar();
        Task WriteOutput(string text);
        int TerminalWidth { get; }
        int TerminalHeight { get; }
    }
}
