using System;
using System.Net.Sockets;
using System.Text;
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxPlatformInfo;

// PrxCom: a record of fields, an HRESULT's message, a hidden secret.
var fields = new Record();
fields.AddField(1, "hello");
fields.AddField(2, 42);
fields.GetField(2, out int number);
Console.WriteLine($"PrxCom record: {fields.GetNumFields()} fields, {fields.Data.Length} bytes, field 2 = {number}");
Console.WriteLine($"PrxCom 0x80070005: {HRESULT.GetProxyErrorString(unchecked((int)0x80070005))} FAILED = {HRESULT.FAILED(unchecked((int)0x80070005))}");
Console.WriteLine($"PrxCom hidden secret: {Misc.HideSecret("password")}");

// Transport: a secure session between a server and a client; the client encrypts, the server decrypts.
var factory = new CryptoV6Factory();
ICryptoV6 server = factory.Create();
ICryptoV6 client = factory.Create();
server.InitializeServerSession(out dhInitiate_V6 initiate, out ushort[] suites);
byte[] offered = new byte[suites.Length * 2];
Buffer.BlockCopy(suites, 0, offered, 0, offered.Length);
client.InitializeClientSessionWithCredentials(initiate, offered, "secret", out dhRespond_V6 respond, out dhCredentials_V6 credentials, out ushort suite);
server.FinalizeServerSession(respond, credentials, suite, "secret", out bool credentialsValid);
client.FinalizeClientSession(true);
byte[] plain = Encoding.UTF8.GetBytes("a message for the server");
byte[] cipher = new byte[plain.Length];
byte[] decrypted = new byte[plain.Length];
client.Encrypt(plain, 0, plain.Length, cipher, 0);
server.Decrypt(cipher, decrypted);
Console.WriteLine($"Transport suite {suite:X4}, credentials valid = {credentialsValid}, encrypted {Convert.ToHexString(cipher, 0, 8)}..., decrypted \"{Encoding.UTF8.GetString(decrypted)}\"");

// PrxConfigMac: a value stored and read back by a second store; the platform's name and version.
new PrxConfigMacOnDisk("example.config", "PrxExample").SetValue("greeting", "stored at " + DateTime.Now.ToString("T"));
new PrxConfigMacOnDisk("example.config", "PrxExample").GetValue("greeting", out string greeting);
var platform = new PrxPlatformInfoMac();
Console.WriteLine($"PrxConfigMac read back: {greeting}; machine {platform.MachineName}, version {platform.PlatformVersion}");

// PrxClipboard: the clipboard listener, its text set over one connection and read over another.
var listener = new ClipboardMessageServerListener();
listener.Start(0);
foreach (string text in new[] { "copied text", null })
{
    using var connection = new TcpClient("127.0.0.1", listener.Port);
    var message = new Record();
    if (text != null)
        message.AddField(ClipboardMessageServer.TextField, text);
    await MessageServer.WriteMessage(connection.GetStream(), message);
    (await MessageServer.ReadMessage(connection.GetStream())).GetField(ClipboardMessageServer.TextField, out string clipboard);
    Console.WriteLine($"PrxClipboard {(text != null ? "set" : "read")} on port {listener.Port}: \"{clipboard}\"");
}
listener.Stop();
