using System;

namespace Mono.Security.Protocol.Ntlm
{
	/// <summary>
	/// The server's challenge message: its flags, the 8-byte challenge and the target information
	/// that the NTLMv2 response takes in.
	/// </summary>
	public class Type2Message
	{
		public Type2Message(byte[] message)
		{
			NtlmMessage.Check(message, 2);
			Flags = (NtlmFlags)BitConverter.ToInt32(message, 20);
			Nonce = message.AsSpan(24, 8).ToArray();
			// The target information's buffer follows the 8-byte context; older servers send none.
			TargetInfo = message.Length >= 48 ? NtlmMessage.ReadBuffer(message, 40) : new byte[0];
		}

		public NtlmFlags Flags { get; private set; }
		public byte[] Nonce { get; private set; }
		public byte[] TargetInfo { get; private set; }
	}
}
