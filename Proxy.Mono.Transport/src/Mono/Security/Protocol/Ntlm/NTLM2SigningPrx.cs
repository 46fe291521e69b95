using System;
using System.Security.Cryptography;

namespace Mono.Security.Protocol.Ntlm
{
	/// <summary>
	/// Signs or checks one direction's messages with NTLM2 session security, without key exchange:
	/// version 1, the first 8 bytes of the HMAC-MD5 of the sequence number and the message, then
	/// the sequence number, which each signature and each good check advances.
	/// </summary>
	public class NTLM2SigningPrx
	{
		private byte[] key_;
		private int sequence_ = 0;

		public NTLM2SigningPrx(byte[] key)
		{
			key_ = key;
		}

		public byte[] Sign(byte[] message)
		{
			return Signature(message, sequence_++);
		}

		public bool CheckSign(byte[] message, byte[] signature)
		{
			if (!CryptographicOperations.FixedTimeEquals(Signature(message, sequence_), signature))
				return false;
			sequence_++;
			return true;
		}

		private byte[] Signature(byte[] message, int sequence)
		{
			byte[] data = new byte[4 + message.Length];
			BitConverter.GetBytes(sequence).CopyTo(data, 0);
			message.CopyTo(data, 4);
			byte[] signature = new byte[16];
			BitConverter.GetBytes(1).CopyTo(signature, 0);
			Array.Copy(HMACMD5.HashData(key_, data), 0, signature, 4, 8);
			BitConverter.GetBytes(sequence).CopyTo(signature, 12);
			return signature;
		}
	}
}
