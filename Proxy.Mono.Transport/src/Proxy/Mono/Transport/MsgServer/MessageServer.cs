using System;
using System.IO;
using System.Threading.Tasks;
using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// Serves one connection. Messages are Records, each framed by its length in bytes as a
	/// little-endian 32-bit number; each one received goes to ProcessMessage, and the Record it
	/// answers goes back.
	/// </summary>
	public abstract class MessageServer
	{
		protected abstract Record ProcessMessage(Record message);

		/// <summary>
		/// Answers messages until the peer closes the connection.
		/// </summary>
		public async Task Serve(Stream stream)
		{
			Record message;
			while ((message = await ReadMessage(stream)) != null)
			{
				await WriteMessage(stream, ProcessMessage(message));
			}
		}

		/// <summary>
		/// Gives null when the stream ends before a message begins.
		/// </summary>
		public static async Task<Record> ReadMessage(Stream stream)
		{
			byte[] length = new byte[4];
			if (await stream.ReadAtLeastAsync(length, length.Length, false) < length.Length)
				return null;
			byte[] data = new byte[BitConverter.ToInt32(length, 0)];
			await stream.ReadExactlyAsync(data);
			return new Record(data);
		}

		public static async Task WriteMessage(Stream stream, Record message)
		{
			await stream.WriteAsync(BitConverter.GetBytes(message.Data.Length));
			await stream.WriteAsync(message.Data);
		}
	}
}
