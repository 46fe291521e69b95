/*
 * Exercises the session crypto made by CryptoV6Factory. A server and a client instance agree on a
 * cipher suite and check a shared password through initiate, respond and credentials messages,
 * then encrypt for each other in both directions. Calls out of order and a wrong password are
 * checked too. The NTLMv2 client is compared against hashes and signatures the test derives itself
 * from the NTLMv2 formulas, using MD4 from BouncyCastle and HMAC-MD5 and MD5 from .NET.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Proxy.Mono.Transport.Security;
using Proxy.Mono.Utility.PrxException;

namespace Proxy.Tests
{
    public class CryptoV6Tests
    {
        [Theory]
        [InlineData("A4")]
        [InlineData("A3")]
        [InlineData("A2")]
        [InlineData("33")]
        [InlineData("R2")]
        public void SessionAgreesAndEncryptsBothWays(string suiteName)
        {
            var factory = new CryptoV6Factory();
            ICryptoV6 server = factory.Create();
            ICryptoV6 client = factory.Create();

            server.InitializeServerSession(out dhInitiate_V6 initiate, out ushort[] suites);
            // Picks the listed suite whose two bytes spell the name once reversed from
            // BitConverter's little-endian order, so the high byte comes first; for "A4" the high
            // byte is 'A' and the low byte '4'.
            ushort suite = suites.Single(s => Encoding.ASCII.GetString(BitConverter.GetBytes(s).Reverse().ToArray()) == suiteName);
            byte[] offered = BitConverter.GetBytes(suite);
            client.InitializeClientSessionWithCredentials(initiate, offered, "secret", out dhRespond_V6 respond, out dhCredentials_V6 credentials, out ushort agreed);
            Assert.Equal(suite, agreed);
            server.FinalizeServerSession(respond, credentials, agreed, "secret", out bool credentialsValid);
            Assert.True(credentialsValid);
            client.FinalizeClientSession(true);

            AssertStreamArrives(client, server);
            AssertStreamArrives(server, client);
        }

        /// <summary>
        /// Encrypts chunks of 1, 7, 16, 33 and 100 random bytes into a buffer at offset 3 and
        /// decrypts each from there, one call per chunk and in order, so each ciphertext must take
        /// exactly as many bytes as its plaintext.
        /// </summary>
        private static void AssertStreamArrives(ICryptoV6 sender, ICryptoV6 receiver)
        {
            var plain = new List<byte>();
            var cipher = new List<byte>();
            foreach (int size in new[] { 1, 7, 16, 33, 100 })
            {
                byte[] message = RandomNumberGenerator.GetBytes(size);
                byte[] encrypted = new byte[size + 3];
                sender.Encrypt(message, 0, size, encrypted, 3);
                byte[] decrypted = new byte[size];
                receiver.Decrypt(encrypted, 3, size, decrypted, 0);
                Assert.Equal(message, decrypted);
                plain.AddRange(message);
                cipher.AddRange(encrypted.Skip(3));
            }
            // Compares all 157 plaintext bytes with all ciphertext bytes; equal lists would mean
            // the data passed through unchanged.
            Assert.NotEqual(plain, cipher);
        }

        [Fact]
        public void SessionRefusesWrongPasswordAndCallsOutOfOrder()
        {
            var factory = new CryptoV6Factory();
            ICryptoV6 server = factory.Create();
            ICryptoV6 client = factory.Create();

            // Finishing either side before any initialization throws ProxySecurityException, and
            // so does a second server initialization.
            Assert.Throws<ProxySecurityException>(() => server.FinalizeServerSession(new dhRespond_V6(), new dhCredentials_V6(), 0x4134, "secret", out bool notValid));
            Assert.Throws<ProxySecurityException>(() => client.FinalizeClientSession(true));

            server.InitializeServerSession(out dhInitiate_V6 initiate, out ushort[] suites);
            Assert.Throws<ProxySecurityException>(() => server.InitializeServerSession(out initiate, out suites));
            Assert.Throws<ProxySecurityException>(() => factory.Create().InitializeClientSession(initiate, "XXZZ", out dhRespond_V6 none, out ushort noSuite));

            // Offers every server suite, copied in native byte order; the client agrees on the
            // first one listed.
            byte[] offered = new byte[suites.Length * 2];
            Buffer.BlockCopy(suites, 0, offered, 0, offered.Length);
            client.InitializeClientSessionWithCredentials(initiate, offered, "wrong", out dhRespond_V6 respond, out dhCredentials_V6 credentials, out ushort agreed);
            Assert.Equal(suites[0], agreed);
            Assert.Throws<ProxySecurityException>(() => client.InitializeClientSessionWithCredentials(initiate, offered, "wrong", out respond, out credentials, out agreed));
            // A suite other than the agreed one is refused, and the refusal still lets the server
            // finish with the right suite afterwards.
            Assert.Throws<ProxySecurityException>(() => server.FinalizeServerSession(respond, credentials, 0x1234, "secret", out bool notValid));

            server.FinalizeServerSession(respond, credentials, agreed, "secret", out bool credentialsValid);
            // A wrong password shows as credentialsValid being false rather than as an exception,
            // and a finished server session cannot be finished again.
            Assert.False(credentialsValid);
            Assert.Throws<ProxySecurityException>(() => server.FinalizeServerSession(respond, credentials, agreed, "secret", out credentialsValid));
        }

        [Fact]
        public void NtlmV2ClientAuthenticatesAndSigns()
        {
            ICryptoV6 crypto = new CryptoV6Factory().Create();
            // The NTLMv2 steps run in a fixed order: initialize, type 1, type 3 from the server's
            // type 2, then signing; any call made out of that order throws ProxySecurityException.
            Assert.Throws<ProxySecurityException>(() => crypto.NTLMv2GetType1Message());
            crypto.NTLMv2Initialize("Domain", "user", "password");
            Assert.Throws<ProxySecurityException>(() => crypto.NTLMv2GetType3Message(new byte[0]));

            byte[] type1 = crypto.NTLMv2GetType1Message();
            Assert.Equal("NTLMSSP\0", Encoding.ASCII.GetString(type1, 0, 8));
            Assert.Equal(1, BitConverter.ToInt32(type1, 8));
            Assert.Equal(0x20081217, BitConverter.ToInt32(type1, 12));
            Assert.Throws<ProxySecurityException>(() => crypto.NTLMv2GetType1Message());
            Assert.Throws<ProxySecurityException>(() => crypto.NTLMv2Sign(new byte[1]));

            byte[] challenge = RandomNumberGenerator.GetBytes(8);
            // Target info is a list of attribute pairs, a domain name and then a server name,
            // closed by four zero bytes.
            byte[] targetInfo = AvPair(2, "DOMAIN").Concat(AvPair(1, "SERVER")).Concat(new byte[4]).ToArray();
            byte[] type3 = crypto.NTLMv2GetType3Message(Type2Message(challenge, targetInfo));

            Assert.Equal(3, BitConverter.ToInt32(type3, 8));
            // The security buffers at offsets 20, 28 and 36 of the type 3 message hold the NTLMv2
            // response, the domain and the user name, the last two in UTF-16 exactly as given.
            Assert.Equal("Domain", Encoding.Unicode.GetString(SecurityBuffer(type3, 28)));
            Assert.Equal("user", Encoding.Unicode.GetString(SecurityBuffer(type3, 36)));
            byte[] response = SecurityBuffer(type3, 20);
            byte[] proof = response.Take(16).ToArray();
            // The response is a 16-byte proof followed by the blob, which must carry the target
            // info unchanged from byte 28 on.
            byte[] blob = response.Skip(16).ToArray();
            Assert.Equal(targetInfo, blob.Skip(28).Take(targetInfo.Length));
            // NTOWFv2 is HMAC-MD5 keyed with the MD4 of the UTF-16 password, taken over the
            // upper-cased user name followed by the domain as typed, so "user" and "Domain" give
            // "USERDomain".
            byte[] ntowf = HMACMD5.HashData(MD4(Encoding.Unicode.GetBytes("password")), Encoding.Unicode.GetBytes("USERDomain"));
            Assert.Equal(HMACMD5.HashData(ntowf, challenge.Concat(blob).ToArray()), proof);

            // The session key is HMAC-MD5 of the proof. Each direction's signing key is MD5 of the
            // session key followed by that direction's NUL-terminated magic constant.
            byte[] sessionKey = HMACMD5.HashData(ntowf, proof);
            byte[] clientKey = MD5.HashData(sessionKey.Concat(Encoding.ASCII.GetBytes("session key to client-to-server signing key magic constant\0")).ToArray());
            byte[] serverKey = MD5.HashData(sessionKey.Concat(Encoding.ASCII.GetBytes("session key to server-to-client signing key magic constant\0")).ToArray());
            byte[] message = Encoding.ASCII.GetBytes("payload");
            // Each Sign call uses the next outgoing sequence number, so signing the same message
            // twice gives the signatures for 0 and then 1.
            Assert.Equal(Signature(clientKey, 0, message), crypto.NTLMv2Sign(message));
            Assert.Equal(Signature(clientKey, 1, message), crypto.NTLMv2Sign(message));

            // The incoming sequence goes like this: 0 passes and moves it to 1. A tampered message
            // with the sequence-1 signature fails without advancing it. So the replayed sequence-0
            // signature then fails, and the correct sequence-1 signature passes.
            Assert.True(crypto.NTLMv2CheckSign(message, Signature(serverKey, 0, message)));
            Assert.False(crypto.NTLMv2CheckSign(Encoding.ASCII.GetBytes("payloaD"), Signature(serverKey, 1, message)));
            Assert.False(crypto.NTLMv2CheckSign(message, Signature(serverKey, 0, message)));
            Assert.True(crypto.NTLMv2CheckSign(message, Signature(serverKey, 1, message)));
        }

        /// <summary>
        /// Builds one attribute pair as a 16-bit id, a 16-bit byte length and the UTF-16 value;
        /// "DOMAIN" gives 2 + 2 + 12 = 16 bytes.
        /// </summary>
        private static byte[] AvPair(ushort id, string value)
        {
            byte[] text = Encoding.Unicode.GetBytes(value);
            return BitConverter.GetBytes(id).Concat(BitConverter.GetBytes((ushort)text.Length)).Concat(text).ToArray();
        }

        /// <summary>
        /// Writes a type 2 message: signature, type, an empty target name buffer, flags, the 8-byte
        /// challenge, 8 reserved bytes and the target info buffer. The fixed part is 8+4+8+4+8+8+8
        /// = 48 bytes, which is why target info is given offset 48 and written right after it.
        /// </summary>
        private static byte[] Type2Message(byte[] challenge, byte[] targetInfo)
        {
            var writer = new BinaryWriter(new MemoryStream());
            writer.Write(Encoding.ASCII.GetBytes("NTLMSSP\0"));
            writer.Write(2);
            writer.Write(0L);
            writer.Write(0x20889215);
            writer.Write(challenge);
            writer.Write(0L);
            writer.Write((ushort)targetInfo.Length);
            writer.Write((ushort)targetInfo.Length);
            writer.Write(48);
            writer.Write(targetInfo);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        /// <summary>
        /// Reads a security buffer whose 16-bit length sits at position and whose 32-bit offset
        /// sits at position + 4, and returns that slice of the message.
        /// </summary>
        private static byte[] SecurityBuffer(byte[] message, int position)
        {
            return message.Skip(BitConverter.ToInt32(message, position + 4)).Take(BitConverter.ToUInt16(message, position)).ToArray();
        }

        private static byte[] MD4(byte[] data)
        {
            var digest = new MD4Digest();
            digest.BlockUpdate(data, 0, data.Length);
            byte[] hash = new byte[16];
            digest.DoFinal(hash, 0);
            return hash;
        }

        /// <summary>
        /// The expected signature is version 1, then the first 8 bytes of HMAC-MD5 over the
        /// sequence number and the message, then the sequence number: 16 bytes in all.
        /// </summary>
        private static byte[] Signature(byte[] key, int sequence, byte[] message)
        {
            byte[] mac = HMACMD5.HashData(key, BitConverter.GetBytes(sequence).Concat(message).ToArray());
            return BitConverter.GetBytes(1).Concat(mac.Take(8)).Concat(BitConverter.GetBytes(sequence)).ToArray();
        }
    }
}
