/*
 * Declares both ends of a Diffie-Hellman session setup and the NTLMv2 signing of its messages. The
 * example program calls them in this order: the server runs InitializeServerSession and offers its
 * suites, and the client answers with InitializeClientSessionWithCredentials when a password is
 * shared. The server then checks that answer in FinalizeServerSession, and the client calls
 * FinalizeClientSession before Encrypt and Decrypt are used.
 */
namespace Proxy.Mono.Transport.Security
{
	/// <summary>
	/// One side of a secure session, and the NTLMv2 client that signs its messages.
	/// </summary>
	public interface ICryptoV6
	{
		uint MinCnVersion { get; }
		uint MaxCnVersion { get; }

		void InitializeServerSession(out dhInitiate_V6 initiate, out ushort[] suites);
		void FinalizeServerSession(dhRespond_V6 respond, dhCredentials_V6 credentials, ushort suite, string password, out bool credentialsValid);
		void InitializeClientSession(dhInitiate_V6 initiate, string encSuites, out dhRespond_V6 respond, out ushort suite);
		/// <summary>
		/// The example fills the byte form with the server's suites, two bytes each, as
		/// Buffer.BlockCopy lays out a ushort array.
		/// </summary>
		void InitializeClientSession(dhInitiate_V6 initiate, byte[] encSuites, out dhRespond_V6 respond, out ushort suite);
		void InitializeClientSessionWithCredentials(dhInitiate_V6 initiate, byte[] encSuites, string password, out dhRespond_V6 respond, out dhCredentials_V6 credentials, out ushort suite);
		void FinalizeClientSession(bool bSimpleSecret);

		void NTLMv2Initialize(string bstrDomain, string bstrUsername, string bstrPassword);
		byte[] NTLMv2GetType1Message();
		byte[] NTLMv2GetType3Message(byte[] type2Message);
		byte[] NTLMv2Sign(byte[] payload);
		bool NTLMv2CheckSign(byte[] payload, byte[] signature);

		void Encrypt(byte[] bstrIn, int inOffset, int count, byte[] bstrOut, int outOffset);
		void Decrypt(byte[] bstrIn, byte[] bstrOut);
		void Decrypt(byte[] bstrIn, int inOffset, int count, byte[] bstrOut, int outOffset);

		ushort[] GetPrefferedEncryptionSuitesAsWORDs();
		string GetPrefferedEncryptionSuitesAsString(byte[] suites);
		ushort AgreeOnSuite(string encSuites);
		bool SetAgreedEncryptionSuite(ushort suite);

		bool IsInitalized { get; }
		bool IsFinalized { get; }
		bool IsServer { get; }
		ushort AgreedEncSuite { get; }
		int EncryptionKeySize { get; }
	}
}
