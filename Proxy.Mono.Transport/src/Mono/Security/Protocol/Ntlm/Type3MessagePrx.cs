using System;
using System.Security.Cryptography;
using System.Text;

namespace Mono.Security.Protocol.Ntlm
{
	/// <summary>
	/// The client's authenticate message answering a Type2Message with the NTLMv2 and LMv2
	/// responses. Strings are Unicode when the server negotiated it, else OEM.
	/// </summary>
	public class Type3MessagePrx
	{
		private Type2Message type2_;

		public Type3MessagePrx(Type2Message type2)
		{
			type2_ = type2;
			Domain = "";
			Username = "";
			Password = "";
		}

		public NtlmAuthLevel Level { get; set; }
		public string Domain { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		/// <summary>
		/// Gives out the NTLMv2 session base key, which is also the exported session key since no
		/// key exchange is negotiated.
		/// </summary>
		public byte[] GetBytes(out byte[] sessionKey)
		{
			if (Level != NtlmAuthLevel.NTLMv2_only)
				throw new NotSupportedException("Only the NTLMv2 response is produced.");

			byte[] ntowf = ChallengeResponse2Prx.NTOWFv2(Domain, Username, Password);
			byte[] clientChallenge = RandomNumberGenerator.GetBytes(8);
			byte[] nt = ChallengeResponse2Prx.NTLMv2Response(ntowf, type2_.Nonce, clientChallenge, DateTime.UtcNow.ToFileTimeUtc(), type2_.TargetInfo);
			byte[] lm = ChallengeResponse2Prx.LMv2Response(ntowf, type2_.Nonce, clientChallenge);
			sessionKey = HMACMD5.HashData(ntowf, nt.AsSpan(0, 16));

			Encoding encoding = (type2_.Flags & NtlmFlags.NegotiateUnicode) != 0 ? Encoding.Unicode : Encoding.ASCII;
			byte[] domain = encoding.GetBytes(Domain);
			byte[] user = encoding.GetBytes(Username);
			byte[] host = new byte[0];
			byte[] encryptedKey = new byte[0];

			var writer = NtlmMessage.Begin(3);
			int offset = 64;
			NtlmMessage.WriteBuffer(writer, lm, ref offset);
			NtlmMessage.WriteBuffer(writer, nt, ref offset);
			NtlmMessage.WriteBuffer(writer, domain, ref offset);
			NtlmMessage.WriteBuffer(writer, user, ref offset);
			NtlmMessage.WriteBuffer(writer, host, ref offset);
			NtlmMessage.WriteBuffer(writer, encryptedKey, ref offset);
			writer.Write((int)type2_.Flags);
			return NtlmMessage.End(writer, lm, nt, domain, user, host, encryptedKey);
		}
	}
}
