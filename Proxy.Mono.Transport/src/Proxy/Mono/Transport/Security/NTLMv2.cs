/*
 * Client side of an NTLM handshake, run as a state machine. GetType1Message builds the negotiate
 * message; GetType3Message parses the server's Type2 challenge, builds the NTLMv2 authenticate
 * message and derives client and server signing subkeys from the session key it returns. Calls
 * must come in the order Type1, Type3, then any number of Sign and CheckSign; each public method
 * checks state_ and throws ProxySecurityException otherwise. Reset returns the object to its
 * starting state. The flags of both messages go to the debug log, one line per set bit.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Mono.Security.Protocol.Ntlm;
using static Proxy.Debug;
using Proxy.Mono.Utility.PrxException;

namespace Proxy.Mono.Transport.Security
{
	public class NTLMv2
	{
		/// <summary>
		/// Handshake progress. If GetType3Message throws partway, state_ is left at message_2 or
		/// message_3, where every public method except Reset throws.
		/// </summary>
		private enum State : int
		{
			none = 0,
			message_1 = 1,
			message_2 = 2,
			message_3 = 3,
			auth_done = 4
		}

		private State state_;
		/// <summary>
		/// Both stay null until auth_done. The client object serves Sign and the server object
		/// serves CheckSign.
		/// </summary>
		private NTLM2SigningPrx client_signing = null;
		private NTLM2SigningPrx server_signing = null;

		public NTLMv2()
		{
		}

		public byte[] GetType1Message()
		{
			// Only a fresh or reset object may start a handshake, so a second call without Reset
			// throws.
			if (state_ != State.none)
			{
				throw new ProxySecurityException(
					String.Format("NTLMv2: wrong state: called GetType1Message() when state is: {0}.", state_));
			}
			//
			// Type1 Initial Negotiation Message
			//
			var type1 = new Type1Message();
			type1.Domain = "";
			type1.Host = "";
			// Flags start from zero and are ORed together. The result is
			// 0x01|0x02|0x10|0x04|0x200|0x1000|0x80000|0x20000000 = 0x20081217.
			type1.Flags = 0;
			type1.Flags |= NtlmFlags.NegotiateUnicode;
			type1.Flags |= NtlmFlags.NegotiateOem;
			// NtlmFlags has no sign member, so the public static NegotiateSign (0x10) is cast in.
			// Changing that field alters every later Type1 message.
			type1.Flags |= (NtlmFlags)NegotiateSign;
			type1.Flags |= NtlmFlags.RequestTarget;
			type1.Flags |= NtlmFlags.NegotiateNtlm;
			type1.Flags |= NtlmFlags.NegotiateDomainSupplied;
			type1.Flags |= NtlmFlags.NegotiateNtlm2Key;
			type1.Flags |= NtlmFlags.Negotiate128;
			DebugOutNTLMFlags("Type1Message flags", (uint)type1.Flags);
			// change state.
			state_ = State.message_1;
			return type1.GetBytes();
		}

		public byte[] GetType3Message(byte[] type2_message_bytes, string workstation_domain, string username, string password)
		{
			if (state_ != State.message_1)
			{
				throw new ProxySecurityException(
					String.Format("NTLMv2: wrong state: called GetType3Message() when state is: {0}.", state_));
			}
			// The challenge is parsed before state_ moves on, so if this constructor throws,
			// state_ stays message_1 and the call can be repeated.
			Type2Message type2 = new Type2Message(type2_message_bytes);
			DebugOutNTLMFlags("Type2Message flags", (uint)type2.Flags);
			state_ = State.message_2;
			//
			// Type3 Authenticate message
			//
			Type3MessagePrx type3 = new Type3MessagePrx(type2);
			// Only NTLMv2 responses are requested. The caller's workstation_domain goes in as the
			// Type3 Domain.
			type3.Level = NtlmAuthLevel.NTLMv2_only;
			type3.Domain = workstation_domain;
			type3.Username = username;
			type3.Password = password;
			byte[] session_key;
			byte[] ret;
			// Besides the message bytes, GetBytes hands back the session key, which is the only
			// input to the subkey derivation below.
			ret = type3.GetBytes(out session_key);
			state_ = State.message_3;
			
			// Two subkeys come from one session key: client_sign ends up in client_signing and
			// server_sign in server_signing.
			ChallengeResponse2Prx.CalculateNTLM2SigningSubkeys(session_key, out var client_sign, out var server_sign);
			client_signing = new NTLM2SigningPrx(client_sign);
			server_signing = new NTLM2SigningPrx(server_sign);
			// auth_done is reached only after both signing objects exist, so Sign and CheckSign
			// never see null fields.
			state_ = State.auth_done;
			return ret;
		}

		/// <summary>
		/// Clears both the state and the subkeys so the same instance can run a new handshake from
		/// GetType1Message.
		/// </summary>
		public void Reset()
		{
			state_ = State.none;
			client_signing = null;
			server_signing = null;
		}

		public byte[] Sign(byte[] plaintext)
		{
			if (state_ != State.auth_done)
			{
				throw new ProxySecurityException(
					String.Format("NTLMv2: wrong state: called Sign() when state is: {0}.", state_));
			}
			// Signing uses the client subkey only.
			return client_signing.Sign(plaintext);
		}
		
		/// <summary>
		/// Arguments are forwarded unchanged, cryptogram first and plaintext second, to the object
		/// built from the server subkey.
		/// </summary>
		public bool CheckSign(byte[] cryptogram, byte[] plaintext)
		{
			if(state_ != State.auth_done)
			{
				throw new ProxySecurityException(
					String.Format("NTLMv2: wrong state: called CheckSign() when state is: {0}.", state_));
			}
			return server_signing.CheckSign(cryptogram, plaintext);
		}
		
		/// <summary>
		/// The instance hash code tags each line so that concurrent handshakes can be told apart.
		/// For the Type1 flags 0x20081217, eight flag lines follow the header.
		/// </summary>
		private void DebugOutNTLMFlags(string prefix, UInt32 flags)
		{
			Log.WriteDebug("NTLMv2[{0}]: {1}:", GetHashCode(), prefix);
			for (int i = 0; i < 32; i++)
			{
				// For i = 31, 1 << 31 is negative as an int, but the uint cast yields 0x80000000,
				// so all 32 bits are tested.
				uint flag = (uint)(1 << i);
				if ((flags & flag) != 0)
				{
					Log.WriteDebug("0x{0:X8} : {1}", flag, NTLMFlagName(flag));
				}
			}
		}

		/// <summary>
		/// Maps one single-bit value to a description. All 32 bits have a case, so the default is
		/// reached only by values that are not a single bit, which DebugOutNTLMFlags never passes.
		/// </summary>
		private string NTLMFlagName(UInt32 flag)
		{
			switch (flag)
			{
				case 0x00000001:
					return
						"Negotiate Unicode: Indicates that Unicode strings are supported for use in security buffer data.";

				case 0x00000002:
					return "Negotiate OEM: Indicates that OEM strings are supported for use in security buffer data.";

				case 0x00000004:
					return
						"Request Target: Requests that the server's authentication realm be included in the Type 2 message.";

				case 0x00000008:
					return "unknown: This flag's usage has not been identified.";

				case 0x00000010:
					return
						"Negotiate Sign: Specifies that authenticated communication between the client and server should carry a digital signature (message integrity).";

				case 0x00000020:
					return
						"Negotiate Seal: Specifies that authenticated communication between the client and server should be encrypted (message confidentiality).";

				case 0x00000040:
					return "Negotiate Datagram Style: Indicates that datagram authentication is being used.";

				case 0x00000080:
					return
						"Negotiate Lan Manager Key: Indicates that the Lan Manager Session Key should be used for signing and sealing authenticated communications.";

				case 0x00000100:
					return "Negotiate Netware: This flag's usage has not been identified.";

				case 0x00000200:
					return "Negotiate NTLM: Indicates that NTLM authentication is being used.";

				case 0x00000400:
					return "unknown: This flag's usage has not been identified.";

				case 0x00000800:
					return
						"Negotiate Anonymous: Sent by the client in the Type 3 message to indicate that an anonymous context has been established.  This also affects the response fields (as detailed in the Anonymous Response section).";

				case 0x00001000:
					return
						"Negotiate Domain Supplied: Sent by the client in the Type 1 message to indicate that the name of the domain in which the client workstation has membership is included in the message.  This is used by the server to determine whether the client is eligible for local authentication.";

				case 0x00002000:
					return
						"Negotiate Workstation Supplied: Sent by the client in the Type 1 message to indicate that the client workstation's name is included in the message.  This is used by the server to determine whether the client is eligible for local authentication.";

				case 0x00004000:
					return
						"Negotiate Local Call: Sent by the server to indicate that the server and client are on the same machine.  Implies that the client may use the established local credentials for authentication instead of calculating a response to the challenge.";

				case 0x00008000:
					return
						"Negotiate Always Sign: Indicates that authenticated communication between the client and server should be signed with a \"dummy\" signature.";

				case 0x00010000:
					return
						"Target Type Domain: Sent by the server in the Type 2 message to indicate that the target authentication realm is a domain.";

				case 0x00020000:
					return
						"Target Type Server: Sent by the server in the Type 2 message to indicate that the target authentication realm is a server.";

				case 0x00040000:
					return
						"Target Type Share: Sent by the server in the Type 2 message to indicate that the  target authentication realm is a share.  Presumably, this is for share-level authentication.  Usage is unclear.";

				case 0x00080000:
					return
						"Negotiate NTLM2 Key: Indicates that the NTLM2 signing and sealing scheme should be used for protecting authenticated communications.  Note that this refers to a particular session security scheme, and is not related to the use of NTLMv2 authentication.  This flag can, however, have an effect on the response calculations (as detailed in the Ntlm2SessionResponse section).";

				case 0x00100000:
					return "Request Init Response: This flag's usage has not been identified.";

				case 0x00200000:
					return "Request Accept Response: This flag's usage has not been identified.";

				case 0x00400000:
					return "Request Non-NT Session Key: This flag's usage has not been identified.";

				case 0x00800000:
					return
						"Negotiate Target Info: Sent by the server in the Type 2 message to indicate that it is including a Target Information block in the message.  The Target Information block is used in the calculation of the NTLMv2 response.";

				case 0x01000000:
					return "unknown: This flag's usage has not been identified.";

				case 0x02000000:
					return "unknown: This flag's usage has not been identified.";

				case 0x04000000:
					return "unknown: This flag's usage has not been identified.";

				case 0x08000000:
					return "unknown: This flag's usage has not been identified.";

				case 0x10000000:
					return "unknown: This flag's usage has not been identified.";

				case 0x20000000:
					return "Negotiate 128: Indicates that 128-bit encryption is supported.";

				case 0x40000000:
					return
						"Negotiate Key Exchange: Indicates that the client will provide an encrypted master key in the Session Key field of the Type 3 message.";

				case 0x80000000:
					return "Negotiate 56: Indicates that 56-bit encryption is supported.";

				default:
					return "Unknown";
			}
		}

		/// <summary>
		/// Public and mutable, and read each time GetType1Message builds its flags.
		/// </summary>
		public static int NegotiateSign = 0x10;
	}
}
