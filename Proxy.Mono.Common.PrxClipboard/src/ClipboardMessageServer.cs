using System.Text;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Common.PrxClipboard
{
    /// <summary>
    /// Serves clipboard messages: a message that carries text sets the clipboard, and every answer
    /// carries the clipboard's current text.
    /// </summary>
    public class ClipboardMessageServer : MessageServer
    {
        public const uint TextField = 1;

        // This host has no clipboard API, so the process keeps the clipboard, one for every
        // connection.
        private static StringBuilder processClipboard_ = new StringBuilder();

        private StringBuilder clipboard_;

        /// <summary>
        /// clipboard holds the text; null takes the process's clipboard.
        /// </summary>
        public ClipboardMessageServer(StringBuilder clipboard)
        {
            clipboard_ = clipboard ?? processClipboard_;
        }

        protected override Record ProcessMessage(Record message)
        {
            lock (clipboard_)
            {
                string text;
                if (message.GetField(TextField, out text))
                    clipboard_.Clear().Append(text);

                var answer = new Record();
                answer.AddField(TextField, clipboard_.ToString());
                return answer;
            }
        }
    }
}
