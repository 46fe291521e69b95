/*
 * Runs a clipboard message server on a free port and checks, over separate TCP connections, that a
 * record without a text field reads the clipboard, that one with a text field sets it, and that
 * the value set is still there on later connections.
 */
using System.Net.Sockets;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Transport.MsgServer;
using Record = Proxy.Mono.Utility.PrxCom.Record;

namespace Proxy.Tests
{
    public class ClipboardTests
    {
        [Fact]
        public async Task ListenerSharesTheClipboardAcrossConnections()
        {
            var listener = new ClipboardMessageServerListener();
            listener.Start(0);
            try
            {
                // Before anything is set, the clipboard reads back as an empty string.
                Assert.Equal("", await Exchange(listener.Port, new Record()));

                var set = new Record();
                set.AddField(ClipboardMessageServer.TextField, "copied text");
                Assert.Equal("copied text", await Exchange(listener.Port, set));

                Assert.Equal("copied text", await Exchange(listener.Port, new Record()));
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Opens a new connection for every request, so a value seen on a later call was kept by
        /// the listener across connections.
        /// </summary>
        private static async Task<string> Exchange(int port, Record request)
        {
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port);
            await MessageServer.WriteMessage(client.GetStream(), request);
            Record answer = await MessageServer.ReadMessage(client.GetStream());
            Assert.True(answer.GetField(ClipboardMessageServer.TextField, out string text));
            return text;
        }
    }
}
