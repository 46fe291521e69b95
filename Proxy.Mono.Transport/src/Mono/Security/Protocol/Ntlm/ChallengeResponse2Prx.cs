using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace Mono.Security.Protocol.Ntlm
{
	/// <summary>
	/// NTLMv2 computations: the password's NTOWFv2 hash, the NTLMv2 and LMv2 responses, and the
	/// signing keys of NTLM2 session security.
	/// </summary>
	public static class ChallengeResponse2Prx
	{
		public static void CalculateNTLM2SigningSubkeys(byte[] sessionKey, out byte[] clientKey, out byte[] serverKey)
		{
			clientKey = SigningKey(sessionKey, "session key to client-to-server signing key magic constant\0");
			serverKey = SigningKey(sessionKey, "session key to server-to-client signing key magic constant\0");
		}

		internal static byte[] NTOWFv2(string domain, string username, string password)
		{
			byte[] unicodePassword = Encoding.Unicode.GetBytes(password);
			var md4 = new MD4Digest();
			md4.BlockUpdate(unicodePassword, 0, unicodePassword.Length);
			byte[] ntHash = new byte[md4.GetDigestSize()];
			md4.DoFinal(ntHash, 0);
			return HMACMD5.HashData(ntHash, Encoding.Unicode.GetBytes(username.ToUpperInvariant() + domain));
		}

		/// <summary>
		/// The HMAC of the server's challenge and the blob, followed by the blob: its version, the
		/// time, the client's challenge and the server's target information.
		/// </summary>
		internal static byte[] NTLMv2Response(byte[] ntowf, byte[] serverChallenge, byte[] clientChallenge, long time, byte[] targetInfo)
		{
			var blob = new BinaryWriter(new MemoryStream());
			blob.Write(0x00000101);
			blob.Write(0);
			blob.Write(time);
			blob.Write(clientChallenge);
			blob.Write(0);
			blob.Write(targetInfo);
			blob.Write(0);
			byte[] blobBytes = ((MemoryStream)blob.BaseStream).ToArray();
			return Concat(HMACMD5.HashData(ntowf, Concat(serverChallenge, blobBytes)), blobBytes);
		}

		internal static byte[] LMv2Response(byte[] ntowf, byte[] serverChallenge, byte[] clientChallenge)
		{
			return Concat(HMACMD5.HashData(ntowf, Concat(serverChallenge, clientChallenge)), clientChallenge);
		}

		private static byte[] SigningKey(byte[] sessionKey, string constant)
		{
			return MD5.HashData(Concat(sessionKey, Encoding.ASCII.GetBytes(constant)));
		}

		private static byte[] Concat(byte[] first, byte[] second)
		{
			byte[] result = new byte[first.Length + second.Length];
			first.CopyTo(result, 0);
			second.CopyTo(result, first.Length);
			return result;
		}
	}
}
