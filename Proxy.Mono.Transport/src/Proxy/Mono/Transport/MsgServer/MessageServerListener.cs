using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Accepts TCP connections on 127.0.0.1; each accepted connection gets a new server from
	/// CreateMessageServer, which serves it until the peer closes.
	/// </summary>
	public abstract class MessageServerListener
	{
		private TcpListener listener_;

		protected abstract MessageServer CreateMessageServer();

		/// <summary>
		/// Port 0 takes a free port, which Port then tells.
		/// </summary>
		public void Start(int port)
		{
			listener_ = new TcpListener(IPAddress.Loopback, port);
			listener_.Start();
			Task.Run(AcceptConnections);
		}

		public int Port
		{
			get { return ((IPEndPoint)listener_.LocalEndpoint).Port; }
		}

		public void Stop()
		{
			listener_.Stop();
		}

		private async Task AcceptConnections()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = await listener_.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					// Stop ends the accepting.
					return;
				}
				_ = Task.Run(() => ServeConnection(client));
			}
		}

		private async Task ServeConnection(TcpClient client)
		{
			using (client)
			{
				try
				{
					await CreateMessageServer().Serve(client.GetStream());
				}
				catch (IOException)
				{
					// The peer dropped the connection in the middle of a message.
				}
			}
		}
	}
}
