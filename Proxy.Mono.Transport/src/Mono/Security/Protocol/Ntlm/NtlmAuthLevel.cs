namespace Mono.Security.Protocol.Ntlm
{
	// provides an indication of the NTLM auth support sent in the Type3 message
	// according to http://davenport.sourceforge.net/ntlm.html#theType3Message
	public enum NtlmAuthLevel
	{
		/// <summary>
		/// Sent in the Type3 message; NTLMv2 does not use the LM or NTLM responses.
		/// </summary>
		LM_and_NTLM = 0,
		LM_and_NTLM_and_try_NTLMv2_Session = 1,
		NTLM_only = 2,
		NTLMv2_only = 3
	}
}
