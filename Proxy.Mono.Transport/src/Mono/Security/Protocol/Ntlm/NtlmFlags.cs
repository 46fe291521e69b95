using System;

namespace Mono.Security.Protocol.Ntlm
{
	// used for sending options between the client and the server according to http://davenport.sourceforge.net/ntlm.html#theNtlmFlagsField
	[Flags]
	public enum NtlmFlags
	{
		/// <summary>
		/// Bit values as they appear on the wire in the NTLM flags field.
		/// </summary>
		NegotiateUnicode = 0x01,
		NegotiateOem = 0x02,
		RequestTarget = 0x04,
		NegotiateNtlm = 0x00000200,
		NegotiateDomainSupplied = 0x00001000,
		NegotiateWorkstationSupplied = 0x00002000,
		NegotiateAlwaysSign = 0x00008000,
		NegotiateNtlm2Key = 0x00080000,
		Negotiate128 = 0x20000000,
		/// <summary>
		/// unchecked is needed because 0x80000000 does not fit in a signed int.
		/// </summary>
		Negotiate56 = unchecked ((int)0x80000000)
	}
}
