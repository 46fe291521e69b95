/*
 * Specializes the message server listener so that the server it creates is a clipboard message
 * server.
 */
namespace Proxy.Mono.Common.PrxClipboard
{
    using Proxy.Mono.Transport.MsgServer;

    public class ClipboardMessageServerListener:MessageServerListener
    {
        protected override MessageServer CreateMessageServer()
        {
            return new ClipboardMessageServer(null);
        }
    }
}
