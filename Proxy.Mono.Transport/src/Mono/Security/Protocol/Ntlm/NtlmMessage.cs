using System;
using System.IO;
using System.Text;

namespace Mono.Security.Protocol.Ntlm
{
	/// <summary>
	/// What the three NTLM messages share: the signature and type that open them, and the security
	/// buffers (length, maximum length, offset) that point into the payload after the header.
	/// </summary>
	internal static class NtlmMessage
	{
		private static readonly byte[] Signature = Encoding.ASCII.GetBytes("NTLMSSP\0");

		internal static BinaryWriter Begin(int type)
		{
			var writer = new BinaryWriter(new MemoryStream());
			writer.Write(Signature);
			writer.Write(type);
			return writer;
		}

		internal static void WriteBuffer(BinaryWriter writer, byte[] data, ref int offset)
		{
			writer.Write((ushort)data.Length);
			writer.Write((ushort)data.Length);
			writer.Write(offset);
			offset += data.Length;
		}

		internal static byte[] End(BinaryWriter writer, params byte[][] payload)
		{
			foreach (var data in payload)
				writer.Write(data);
			return ((MemoryStream)writer.BaseStream).ToArray();
		}

		internal static void Check(byte[] message, int type)
		{
			if (message == null || message.Length < 12 || !message.AsSpan(0, 8).SequenceEqual(Signature) || BitConverter.ToInt32(message, 8) != type)
				throw new ArgumentException(String.Format("Not an NTLM type {0} message.", type));
		}

		internal static byte[] ReadBuffer(byte[] message, int position)
		{
			int length = BitConverter.ToUInt16(message, position);
			int offset = BitConverter.ToInt32(message, position + 4);
			return message.AsSpan(offset, length).ToArray();
		}
	}
}
