using System;
using System.Text;

namespace Mono.Security.Protocol.Ntlm
{
	/// <summary>
	/// The client's negotiate message: its flags, and its domain and host in upper-case OEM text.
	/// </summary>
	public class Type1Message
	{
		public Type1Message()
		{
			Domain = "";
			Host = "";
		}

		public string Domain { get; set; }
		public string Host { get; set; }
		public NtlmFlags Flags { get; set; }

		public byte[] GetBytes()
		{
			byte[] domain = Encoding.ASCII.GetBytes(Domain.ToUpperInvariant());
			byte[] host = Encoding.ASCII.GetBytes(Host.ToUpperInvariant());
			var writer = NtlmMessage.Begin(1);
			writer.Write((int)Flags);
			int offset = 32;
			NtlmMessage.WriteBuffer(writer, domain, ref offset);
			NtlmMessage.WriteBuffer(writer, host, ref offset);
			return NtlmMessage.End(writer, domain, host);
		}
	}
}
