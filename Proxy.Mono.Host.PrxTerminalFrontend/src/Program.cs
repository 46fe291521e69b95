using System.Net;
using System.Net.Sockets;

namespace Proxy.Mono.Host.PrxTerminalFrontendLib
{
    /// <summary>
    /// The terminal host: listens on 127.0.0.1 at the port of its first argument and gives each
    /// connection its own session. The optional second argument names the console user's account.
    /// </summary>
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);

            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                var frontend = new TerminalFrontend(client.GetStream());
                var consoleUser = args.Length > 1 ? new Mac.MacImpersonation(args[1]) : null;
                var config = new TerminalConfiguration(80, 24, new Mac.MacImpersonation("root"), Environment.IsPrivilegedProcess, consoleUser);
                _ = frontend.Start(config).ContinueWith(task =>
                {
                    frontend.Stop();
                    client.Dispose();
                });
            }
        }
    }
}
