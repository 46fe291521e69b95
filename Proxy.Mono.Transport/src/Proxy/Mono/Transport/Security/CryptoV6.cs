/*
 * CryptoV6 runs a Diffie-Hellman handshake between a server and a client session object, then
 * encrypts and decrypts a stream with the agreed cipher. The server calls InitializeServerSession
 * to send the group, its public key, a random and its suite list. The client answers through
 * InitializeClientSession, optionally with password credentials, returning its public key, random
 * and chosen suite. The server then calls FinalizeServerSession and the client calls
 * FinalizeClientSession. Each side turns the shared secret and both randoms into a master secret
 * and key block with a TLS 1.0 style PRF and slices out session, stream and IV keys by role, while
 * the IsInitalized, IsFinalized and IsServer flags enforce that order. A separate NTLMv2 path
 * signs and checks payloads through an SSPI provider when a factory is given, otherwise through a
 * built-in NTLMv2 object.
 */
using Mono.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Proxy.Mono.Utility.PrxException;
using Proxy.Mono;
using System.IO;

namespace Proxy.Mono.Transport.Security
{
    /// <summary>
    /// Hands each created CryptoV6 the same two factories; either may be null, in which case the
    /// session falls back to DiffieHellmanManaged for key exchange and to the built-in NTLMv2 class
    /// for authentication.
    /// </summary>
    public class CryptoV6Factory : ICryptoV6Factory
    {
        //-----------------------------------------------
        public CryptoV6Factory(
            IDiffieHellmanPrxFactory dhFactory = null,
            ISSPIProviderFactory sspiFactory = null)
        {
            DHFactory = dhFactory;
            SSPIFactory = sspiFactory;
        }

        //-----------------------------------------------
        public ICryptoV6 Create()
        {
            // Each call builds a fresh session object, since a CryptoV6 can be initialized and
            // finalized only once.
            return new CryptoV6(DHFactory, SSPIFactory);
        }

        //-----------------------------------------------
        private IDiffieHellmanPrxFactory DHFactory
        { get; set; }

        //-----------------------------------------------
        private ISSPIProviderFactory SSPIFactory
        { get; set; }
    }

    //-----------------------------------------------------------
    public class CryptoV6 : ICryptoV6
    {
        /// <summary>
        /// Length in bytes of the random each side generates and sends; both randoms feed the
        /// master secret and the key block.
        /// </summary>
        static int const_iExchangeRandomSize = 32;
        /// <summary>
        /// Length in bytes of the master secret derived from the DH shared secret, the same size
        /// whatever suite is agreed.
        /// </summary>
        static int const_iMasterSecretSizeForTLS1 = 48;

        /// <summary>
        /// Appended to the password before hashing in ComputeSimplePasswordCredentials, so both
        /// sides must use the same phrase for credentials to match.
        /// </summary>
        static string const_bstrSimpleSecret = "Very Secret Constant Phrase";

        //Default DH crypto - public 2048bit
        static byte[] dhCrypto2048_p = new byte[]
            {
                        0xB8, 0xF2, 0x40, 0x9A, 0x1F, 0x33, 0x8D, 0x78, 0xE6, 0xAA, 0xC1, 0xB1,
                        0xEC, 0x80, 0x69, 0xEE, 0x35, 0x13, 0xE2, 0x04, 0x7E, 0x48, 0x0E, 0xBD,
                        0x7C, 0x30, 0x81, 0x37, 0xBC, 0xDA, 0xD4, 0xF5, 0x3B, 0x43, 0x68, 0x0C,
                        0xB3, 0xEE, 0x4A, 0xC1, 0x16, 0xAF, 0x71, 0xDE, 0x46, 0xF9, 0xDA, 0x99,
                        0x5E, 0xDA, 0xC5, 0x36, 0xB5, 0xA7, 0xAA, 0xC9, 0xD6, 0xAB, 0x9E, 0xDD,
                        0xD5, 0x12, 0xBE, 0x5B, 0x0D, 0x9F, 0xFE, 0xBF, 0xBF, 0xCF, 0x62, 0xCB,
                        0x2F, 0xB7, 0x93, 0x89, 0x4E, 0x8A, 0x83, 0x70, 0xDD, 0xE0, 0x1A, 0x00,
                        0x51, 0xBA, 0x92, 0x8F, 0xDE, 0x15, 0x60, 0xCB, 0xB4, 0x37, 0xD2, 0x1A,
                        0xE0, 0xEF, 0xB2, 0x54, 0xAE, 0x82, 0xFD, 0x51, 0x16, 0xDD, 0x54, 0xF1,
                        0x79, 0xA1, 0x45, 0xCB, 0x51, 0x10, 0xC1, 0xBC, 0x60, 0xB2, 0xBA, 0x5E,
                        0xC4, 0xFB, 0xD9, 0x7D, 0xA6, 0xF3, 0x85, 0xDE, 0x3C, 0xA1, 0x51, 0x02,
                        0xBF, 0x80, 0xEC, 0xEA, 0x93, 0x87, 0xE6, 0xDC, 0xF5, 0xE4, 0xC3, 0x3B,
                        0xA9, 0x8C, 0x30, 0xA1, 0x99, 0xFD, 0xEB, 0x72, 0x63, 0x54, 0x7E, 0x42,
                        0x56, 0x87, 0xA3, 0xEA, 0x01, 0xE7, 0xEE, 0x9B, 0x0E, 0x20, 0x25, 0xFE,
                        0xD4, 0x70, 0xE7, 0x49, 0x58, 0x63, 0xED, 0x47, 0x47, 0x3A, 0x94, 0x1F,
                        0xB1, 0xFE, 0x28, 0xDF, 0x98, 0xB2, 0x25, 0x08, 0xF1, 0xD5, 0xEA, 0x43,
                        0x76, 0x24, 0xD5, 0x5D, 0xC4, 0xC7, 0xDB, 0xA8, 0x67, 0xAB, 0xF1, 0x6B,
                        0xC5, 0x89, 0x4F, 0x5D, 0x3D, 0x74, 0xE2, 0x84, 0x1E, 0xA3, 0xD4, 0x2E,
                        0xAA, 0xBB, 0xEA, 0x27, 0xC8, 0xFB, 0x5F, 0x1F, 0x87, 0x73, 0x21, 0xA1,
                        0xB2, 0xE2, 0xB0, 0x74, 0x33, 0x18, 0xF0, 0x96, 0x8E, 0x2E, 0xFD, 0x83,
                        0x56, 0xFE, 0xF2, 0x61, 0xA1, 0x9B, 0xFB, 0x45, 0x28, 0x39, 0x91, 0xFB,
                        0xE0, 0x14, 0xE5, 0x97
            };

        /// <summary>
        /// Generator paired with the fixed prime above; the server uses both for its own DH object
        /// and clones them into the initiate packet so the client works in the same group.
        /// </summary>
        static byte[] dhCrypto2048_g = new byte[] { 0x05 };

        //-----------------------------------------------
        public CryptoV6(
            IDiffieHellmanPrxFactory dhFactory,
            ISSPIProviderFactory sspiFactory)
        {
            // A null DH factory selects DiffieHellmanManaged in the Initialize methods, and a null
            // SSPI factory selects the NTLMv2 class in NTLMv2Initialize.
            DiffieHellmanPrxFactory = dhFactory;
            sspi_provider_factory_ = sspiFactory;
            IsInitalized = false;
            IsFinalized = false;
            IsServer = false;
            // Suite 0 and key size 0 mean nothing is agreed yet; SetAgreedEncryptionSuite must run
            // before key derivation, or the key block and every key slice come out empty.
            AgreedEncSuite = 0;
            EncryptionKeySize = 0;
        }

        //-----------------------------------------------
        public uint MinCnVersion
        { get { return 3; } }

        //-----------------------------------------------
        public uint MaxCnVersion
        { get { return 3; } }



        //-----------------------------------------------
        public void InitializeServerSession(
            out dhInitiate_V6 initiate,
            out ushort[] suites)
        {
            // A session object carries one handshake only; a second call throws instead of
            // replacing the DH state and random.
            if (IsInitalized)
                throw new ProxySecurityException("Server Session is already initialized.");

            // IsServer decides which random counts as server or client random and which derived
            // keys are used locally, so it must be set before any key derivation.
            IsServer = true;

            // The suite list sent to the client comes from the fixed local preference string.
            suites = GetPrefferedEncryptionSuitesAsWORDs();

            //DH Part
            if (DiffieHellmanPrxFactory != null)
            {
                // With a DH factory the pluggable implementation is used; otherwise the managed
                // class is built from the same prime and generator.
                DiffieHellmanPrx = DiffieHellmanPrxFactory.Create();
                DiffieHellmanPrx.Init(dhCrypto2048_p, dhCrypto2048_g, 0);
            }
            else
                dhm_ = new DiffieHellmanManaged(dhCrypto2048_p, dhCrypto2048_g, 0, false);             

            // A fresh 32-byte local random per session; GetNonZeroBytes leaves no zero byte in it.
            local_random_ = new byte[const_iExchangeRandomSize];
            random_.GetNonZeroBytes(local_random_);
            
            //Return the pkt & Finish
            initiate = new dhInitiate_V6();
            // Clones go into the packet so changes made through it cannot alter the static
            // parameters or the stored random.
            initiate.p = (byte[])dhCrypto2048_p.Clone();
            initiate.g = (byte[])dhCrypto2048_g.Clone();
            // The public key comes from whichever DH object was created above; its private half
            // stays inside that object until FinalizeServerSession.
            initiate.public_key = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.CreateKeyExchange() : dhm_.CreateKeyExchange();
            initiate.random = (byte[])local_random_.Clone();

            // Set only at the end, so an exception above leaves the session not initialized and
            // the call can be repeated.
            IsInitalized = true;
        }

        //-----------------------------------------------------
        public void FinalizeServerSession(
            dhRespond_V6 respond,
            dhCredentials_V6 credentials,
            ushort suite,
            string password,
            out bool credentialsValid)
        {
            // Finalizing needs the server initialize step first, because the DH object and local
            // random are created there.
            if (!IsInitalized)
                throw new ProxySecurityException("Session is not initialized.");

            if (IsFinalized)
                throw new ProxySecurityException("Session is already finalized.");

            if (!IsServer)
                throw new ProxySecurityException("Wrong session type.");

            // Validates the client's chosen suite against the local list and sets
            // EncryptionKeySize; this must come before ComputeKeysFromDH, whose key block length
            // is six times that size.
            if (!SetAgreedEncryptionSuite(suite))
                throw new ProxySecurityException("Wrong encryption type.");

            //Extract DH Data
            byte[] kxKeyPayload = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.DecryptKeyExchange(respond.public_key) : dhm_.DecryptKeyExchange(respond.public_key);

            // The DH object is released right after the shared secret is extracted, as no later
            // step uses it.
            if(DiffieHellmanPrx != null && DiffieHellmanPrx is IDisposable)
            {
                (DiffieHellmanPrx as IDisposable).Dispose();
                DiffieHellmanPrx = null;
            }
            else if(dhm_ != null)
            {
                dhm_.Dispose();
                dhm_ = null;
            }

            // The client's random is cloned so later changes to the packet do not affect key
            // derivation.
            peer_random_ = (byte[])respond.random.Clone();

            // With IsServer true, the client's random sits in peer_random_ and the server's in
            // local_random_, which the ClientRandom and ServerRandom properties map back.
            ComputeKeysFromDH(kxKeyPayload);

            // Needs server_session_key_, which exists only after ComputeKeysFromDH; a bad password
            // is reported through the out value, not by throwing, and the session is finalized
            // either way.
            credentialsValid = CheckSimplePasswordCredentials(credentials.hmac, credentials.random, password);

            // Builds the cipher objects from the derived stream keys; an unknown agreed suite
            // throws here.
            InstantiateEncSuite();

            IsFinalized = true;
        }


        //-----------------------------------------------
        public void InitializeClientSession(
            dhInitiate_V6 initiate,
            string encSuites,
            out dhRespond_V6 respond,
            out ushort suite)
        {
            // Also stops a second client handshake made through the byte[] overload, which
            // forwards here.
            if (IsInitalized)
                throw new ProxySecurityException("Client Session is already initialized.");

            IsServer = false;

            // Stores the first suite in the server's list that is also local, together with its
            // key size; 0 means no overlap.
            suite = AgreeOnSuite(encSuites);
            if (suite == 0)
                throw new ProxySecurityException("Wrong encryption type.");


            // The client builds its DH object from the p and g the server sent, so both sides
            // share one group.
            if (DiffieHellmanPrxFactory != null)
            {
                DiffieHellmanPrx = DiffieHellmanPrxFactory.Create();
                DiffieHellmanPrx.Init(initiate.p, initiate.g, 0);
            }
            else
                dhm_ = new DiffieHellmanManaged(initiate.p, initiate.g, 0, false);

            // Client random of 32 nonzero bytes, returned in the respond packet.
            local_random_ = new byte[const_iExchangeRandomSize];
            random_.GetNonZeroBytes(local_random_);

            respond = new dhRespond_V6();
            respond.public_key = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.CreateKeyExchange() : dhm_.CreateKeyExchange();
            respond.random = (byte[])local_random_.Clone();

            // Unlike the server, the client can compute the shared secret immediately, since the
            // server's public key came in the initiate packet.
            byte[] kxKeyPayload = (DiffieHellmanPrx != null) ? DiffieHellmanPrx.DecryptKeyExchange(initiate.public_key) : dhm_.DecryptKeyExchange(initiate.public_key);

            if (DiffieHellmanPrx != null && DiffieHellmanPrx is IDisposable)
            {
                (DiffieHellmanPrx as IDisposable).Dispose();
                DiffieHellmanPrx = null;
            }
            else if (dhm_ != null)
            {
                dhm_.Dispose();
                dhm_ = null;
            }

            // Server random cloned from the initiate packet; the ClientRandom and ServerRandom
            // properties combine it with local_random_.
            peer_random_ = (byte[])initiate.random.Clone();

            // Keys are derived here, but the cipher objects are built only when
            // FinalizeClientSession is called with true.
            ComputeKeysFromDH(kxKeyPayload);
            //-------------------------------

            IsInitalized = true;
        }

        //-----------------------------------------------
        public void InitializeClientSession(
            dhInitiate_V6 initiate,
            byte[] encSuites,
            out dhRespond_V6 respond,
            out ushort suite)
        {
            // Turns the raw suite values into the two-character names the string overload parses;
            // unknown values are dropped.
            string encSuitesStr = GetPrefferedEncryptionSuitesAsString(encSuites);
            InitializeClientSession(initiate, encSuitesStr, out respond, out suite);
        }

        //-----------------------------------------------
        public void InitializeClientSessionWithCredentials(
            dhInitiate_V6 initiate,
            byte[] encSuites,
            string password,
            out dhRespond_V6 respond,
            out dhCredentials_V6 credentials,
            out ushort suite)
        {
            // Checked before the inner call, which sets IsInitalized to true itself when it
            // succeeds.
            if (IsInitalized)
                throw new ProxySecurityException("Client Session is already initialized.");

            IsServer = false;

            // The inner call derives the session keys, which ComputeSimplePasswordCredentials
            // below uses as its HMAC key.
            InitializeClientSession(initiate, encSuites, out respond, out suite);

            // The credentials carry their own 32-byte random, separate from the handshake random,
            // plus the HMAC over password, constant phrase and that random.
            credentials = new dhCredentials_V6();
            credentials.random = new byte[const_iExchangeRandomSize];
            random_.GetNonZeroBytes(credentials.random);
            credentials.hmac = ComputeSimplePasswordCredentials(credentials.random, password);

            // The inner call already set the flag; it stays true after the credentials are built.
            IsInitalized = true;
        }


        //-----------------------------------------------
        public void FinalizeClientSession(bool
            bSimpleSecret)
        {
            // With false, the initialization check is skipped, no cipher is built and the session
            // is not marked finalized; only the finalized and role checks run.
            if (bSimpleSecret)
            {
                if (!IsInitalized)
                    throw new ProxySecurityException("Session is not initialized.");
            }

            if (IsFinalized)
                throw new ProxySecurityException("Session is already finalized.");

            if (IsServer)
                throw new ProxySecurityException("Wrong session type.");

            // Only with true are the encryptor and decryptor created, which Encrypt and Decrypt
            // depend on.
            if (bSimpleSecret)
            {
                InstantiateEncSuite();

                IsFinalized = true;
            }
        }

        //-----------------------------------------------------
        public void NTLMv2Initialize(
            string bstrDomain,
            string bstrUsername,
            string bstrPassword)
        {
            // Stored for the built-in NTLMv2 path, which passes them when building the type 3
            // message.
            AuthDomain = bstrDomain;
            AuthUsername = bstrUsername;
            AuthPassword = bstrPassword;
            // A given SSPI factory takes precedence; an existing provider is reset and reused
            // rather than created again.
            if (sspi_provider_factory_ != null)
            {
                if (sspi_provider_ != null) sspi_provider_.Reset();
                else sspi_provider_ = sspi_provider_factory_.Create();
                sspi_provider_.Initialize(null, AuthDomain, AuthUsername, AuthPassword);
                return;
            }

            // Without an SSPI factory the built-in object is reset or created; the other NTLMv2
            // methods throw until one of the two back ends exists.
            if (ntlm_auth_ != null) ntlm_auth_.Reset();
            else ntlm_auth_ = new NTLMv2();
        }

        //-----------------------------------------------
        public byte[] NTLMv2GetType1Message()
        {
            // First leg: the SSPI provider is asked for its opening token with no input.
            if (sspi_provider_ != null)
                return sspi_provider_.GenerateOutboundContext(null);
            
            if (ntlm_auth_ == null)
                throw new ProxySecurityException("Missing call to NTLMv2Initialize().");

            return ntlm_auth_.GetType1Message();
        }

        //-----------------------------------------------
        public byte[] NTLMv2GetType3Message(byte[] type2Message)
        {
            // With SSPI the server's type 2 message goes into the same context call; the built-in
            // path combines it with the stored domain, user name and password.
            if (sspi_provider_ != null)
                return sspi_provider_.GenerateOutboundContext(type2Message); 
            
            if (ntlm_auth_ == null)
                throw new ProxySecurityException("Missing call to NTLMv2Initialize().");

            return ntlm_auth_.GetType3Message(type2Message, AuthDomain, AuthUsername, AuthPassword);
        }

        //-----------------------------------------------
        public byte[] NTLMv2Sign(byte[] payload)
        {
            // Signing and checking use whichever back end NTLMv2Initialize set up, SSPI first.
            if (sspi_provider_ != null)
                return sspi_provider_.Sign(payload);

            if (ntlm_auth_ == null)
                throw new ProxySecurityException("Missing call to NTLMv2Initialize().");

            return ntlm_auth_.Sign(payload);
        }

        //-----------------------------------------------
        public bool NTLMv2CheckSign(byte[] payload, byte[] signature)
        {
            if (sspi_provider_ != null)
                return sspi_provider_.CheckSign(payload, signature);

            if (ntlm_auth_ == null)
                throw new ProxySecurityException("Missing call to NTLMv2Initialize().");
            
            return ntlm_auth_.CheckSign(payload, signature);


        }

        //-----------------------------------------------
        public void Encrypt(byte[] bstrIn, int inOffset, int count, byte[] bstrOut, int outOffset)
        {
            // encryptor_ exists only after a finalize step ran InstantiateEncSuite; before that
            // this call fails on a null reference.
            encryptor_.Transform(bstrIn, inOffset, count, bstrOut, outOffset);
        }

        //-----------------------------------------------
        public void Decrypt(byte[] bstrIn, byte[] bstrOut)
        {
            // Uses the peer's stream key and IV, so it reverses what the peer's Encrypt produced.
            decryptor_.Transform(bstrIn, bstrOut);
        }

        //-----------------------------------------------
        public void Decrypt(byte[] bstrIn, int inOffset, int count, byte[] bstrOut, int outOffset)
        {
            decryptor_.Transform(bstrIn, inOffset, count, bstrOut, outOffset);
        }

        //-----------------------------------------------
        byte[] ServerRandom
        { get { return (IsServer) ? this.local_random_ : this.peer_random_; } }

        //-----------------------------------------------
        byte[] ClientRandom
        { get { return (!IsServer) ? this.local_random_ : this.peer_random_; } }

        //-----------------------------------------------
        void ComputeKeysFromDH(
            byte[] bstrPayload)
        {
            // The DH shared secret acts as the pre-master secret and yields a 48-byte master
            // secret.
            master_secret_ = ComputeMasterSecret(bstrPayload, const_iMasterSecretSizeForTLS1);

            //Final key will consist of
            //ClientSessKey    : EncryptionKeySize * 1 - Will be used for HMAC and signing 
            //ServerSessKey    : EncryptionKeySize * 1 - Will be used for HMAC and signing
            //ClientStreamKey  : EncryptionKeySize * 1 
            //ServerStreamKey  : EncryptionKeySize * 1 
            //ClientStreamKeyIv: EncryptionKeySize * 1
            //ServerStreamKeyIv: EncryptionKeySize * 1 

            int iReqOutSize = EncryptionKeySize * 6;

            // Length is EncryptionKeySize times six, e.g. 32 * 6 = 192 bytes for A4, or 16 * 6 =
            // 96 for A2 and R2.
            byte[] keyBlock = ComputeKeyBlockTLS1(iReqOutSize);

            // Both sides compute the same key block; the role-based properties later choose which
            // slices encrypt and which decrypt.
            AssignKeys(keyBlock);
        }

        //-----------------------------------------------
        void AssignKeys(
            byte[] bstrKey)
        {
            // Each slot is EncryptionKeySize bytes, IVs included; InstantiateEncSuite later keeps
            // only as many IV bytes as the block size.
            client_session_key_ = new byte[EncryptionKeySize];
            server_session_key_ = new byte[EncryptionKeySize];
            client_stream_key_ = new byte[EncryptionKeySize];
            server_stream_key_ = new byte[EncryptionKeySize];
            client_stream_key_Iv_ = new byte[EncryptionKeySize];
            server_stream_key_Iv_ = new byte[EncryptionKeySize];

            // Slices in order: client session, server session, client stream, server stream,
            // client IV, server IV; for A4 the server stream key is bytes 96 to 127.
            System.Array.Copy(bstrKey, 0, client_session_key_, 0, EncryptionKeySize);
            System.Array.Copy(bstrKey, EncryptionKeySize, server_session_key_, 0, EncryptionKeySize);
            System.Array.Copy(bstrKey, EncryptionKeySize * 2, client_stream_key_, 0, EncryptionKeySize);
            System.Array.Copy(bstrKey, EncryptionKeySize * 3, server_stream_key_, 0, EncryptionKeySize);
            System.Array.Copy(bstrKey, EncryptionKeySize * 4, client_stream_key_Iv_, 0, EncryptionKeySize);
            System.Array.Copy(bstrKey, EncryptionKeySize * 5, server_stream_key_Iv_, 0, EncryptionKeySize);
        }

        //-----------------------------------------------
        byte[] ComputeSimplePasswordCredentials(
            byte[] bstrRandom,
            string password)
        {
            // UTF-16 bytes of password plus constant phrase, followed by the credential random; a
            // null password leaves just the phrase.
            byte[] tmpBytes = Concatenate(
                Encoding.Unicode.GetBytes((password + const_bstrSimpleSecret)),
                bstrRandom);

            //Use KeyedHashAlgorithm to calc final private static credentials
            HMACSHA256 hmac = new HMACSHA256();
            // Keyed with server_session_key_ on both sides; because client and server derive the
            // same key block, the same password and random give the same HMAC.
            hmac.Key = server_session_key_;

            return hmac.ComputeHash(tmpBytes);
        }

        //-----------------------------------------------
        bool CheckSimplePasswordCredentials(
            byte[] hmac,
            byte[] random,
            string password)
        {
            var bstrCredentials = ComputeSimplePasswordCredentials(random, password);

            // Compares the received HMAC with the recomputed one element by element; any
            // difference in length or content gives false.
            return Enumerable.SequenceEqual(hmac, bstrCredentials);
        }

        //-----------------------------------------------
        byte[] ComputeMasterSecret(
            byte[] preMasterSecret,
            int size)
        {
            // The label bytes end with a zero character, so both ends must encode labels the same
            // way to agree.
            byte[] htmp = Encoding.UTF8.GetBytes("master secret\0");
            // The seed is client random then server random; the properties choose local or peer
            // random by IsServer, so both ends build the same seed.
            byte[] ltmp = Concatenate(ClientRandom, ServerRandom);
            return TLS1_PRF(preMasterSecret, htmp, ltmp, size);
        }

        //-----------------------------------------------
        byte[] ComputeKeyBlockTLS1(
            int size)
        {
            // Also ends with a zero byte, like the master secret label.
            byte[] ktmp = Encoding.UTF8.GetBytes("key expansion\0");

            //Swap Applies here only
            byte[] sRand = ServerRandom;
            byte[] cRand = ClientRandom;

            // Here the order is server random then client random, the reverse of the master secret
            // seed, as in TLS 1.0 key expansion.
            byte[] ltmp = Concatenate(sRand, cRand);
            return TLS1_PRF(master_secret_, ktmp, ltmp, size);
        }

        //-----------------------------------------------
        byte[] TLS1_PRF(
            byte[] secret,
            byte[] label,
            byte[] seed,
            int size)
        {
            byte[] bstrSplitSecretPart1;
            byte[] bstrSplitSecretPart2;

            // Half the secret rounded up; for an odd length the halves share the middle byte, e.g.
            // 7 bytes gives 4-byte halves from offsets 0 and 3, while 48 bytes splits into 24 and
            // 24.
            int iLength = secret.Length / 2 + (secret.Length & 1);

            bstrSplitSecretPart1 = new byte[iLength];
            Array.Copy(secret, 0, bstrSplitSecretPart1, 0, iLength);

            bstrSplitSecretPart2 = new byte[iLength];
            Array.Copy(secret, secret.Length / 2, bstrSplitSecretPart2, 0, iLength);

            byte[] htmp = Concatenate(label, seed);

            // Each P_hash returns exactly size bytes, so the XOR loop below stays in range.
            byte[] hashMD5 = TLS1_P_HASH(new HMACMD5(), bstrSplitSecretPart1, htmp, size);
            byte[] hashSHA1 = TLS1_P_HASH(new HMACSHA1(), bstrSplitSecretPart2, htmp, size);

            byte[] resBytes = new byte[size];
            for (int i = 0; i < size; ++i)
            {
                // Output byte i is the MD5 stream byte XOR the SHA-1 stream byte.
                resBytes[i] = (byte)(hashMD5[i] ^ hashSHA1[i]);
            }

            return resBytes;
        }

        //-----------------------------------------------
        byte[] TLS1_P_HASH(
            KeyedHashAlgorithm hmac,
            byte[] secret,
            byte[] seed,
            int size)
        {
            //* P_hash(secret, seed) = HMAC_hash(secret, A(1) + seed) +
            //*                        HMAC_hash(secret, A(2) + seed) +
            //*                        HMAC_hash(secret, A(3) + seed) + ...
            //* Where + indicates concatenation.
            //* A() is defined as:
            //*     A(0) = seed
            //*     A(i) = HMAC_hash(secret, A(i-1))

            int iCount = hmac.HashSize / 8;
            // Rounds needed, size divided by the hash length rounded up: 48 bytes needs 3 MD5
            // rounds (16 each) and 3 SHA-1 rounds (20 each, 60 bytes, later cut to 48).
            int iLen = (size - 1) / iCount + 1;
            byte[] bstrRes = new byte[iLen * iCount];

            // Setting the key once keys every ComputeHash call below with the same secret half.
            hmac.Key = secret;

            var A = seed;
            //calc hash - remember A(0) = just input data:)
            for (int i = 0; i < iLen; i++)
            {
                // A(i) is the HMAC of A(i-1), with the seed itself as A(0).
                A = hmac.ComputeHash(A);
                // Each round's block goes to offset i times the hash length in the oversized
                // buffer.
                hmac.ComputeHash(Concatenate(A, seed)).CopyTo(bstrRes, i * iCount);
            }

            byte[] btsOutput = new byte[size];
            // Keeps the first size bytes and drops the surplus of the last round.
            Array.Copy(bstrRes, btsOutput, size);

            return btsOutput;
        }

        //-----------------------------------------------
        byte[] Concatenate(
            byte[] first,
            byte[] second)
        {
            // The result holds first followed by second.
            byte[] bstrRet = new byte[first.Length + second.Length];

            first.CopyTo(bstrRet, 0);
            second.CopyTo(bstrRet, first.Length);

            return bstrRet;
        }

        //-----------------------------------------------
        public ushort[] GetPrefferedEncryptionSuitesAsWORDs()
        {
            //-----------------------------
            string bstrEncSuites;

                // Five two-character names in preference order, A4, A3, A2, 33, R2; AgreeOnSuite
                // and SetAgreedEncryptionSuite parse the same string.
                bstrEncSuites = "A4A3A233R2";

            //-----------------------------
            byte[] btsRes = Encoding.UTF8.GetBytes(bstrEncSuites);

            // Swapping each byte pair makes Buffer.BlockCopy on a little-endian machine yield the
            // same values as EncSuiteNameToWORD, e.g. 'A','4' becomes 0x4134.
            for (int i = 0; i < btsRes.Length; i += 2)
            {
                byte b = btsRes[i];
                btsRes[i] = btsRes[i + 1];
                btsRes[i + 1] = b;
            }

            // Ten bytes give five ushort values.
            ushort[] btsOut = new ushort[btsRes.Length / 2];
            Buffer.BlockCopy(btsRes, 0, btsOut, 0, btsOut.Length * 2);

            return btsOut;
        }

        //-----------------------------------------------
        public string GetPrefferedEncryptionSuitesAsString(byte[] suites)
        {
            // Bytes are read in pairs as native ushorts; an odd trailing byte is ignored.
            ushort[] modes = new ushort[suites.Length / 2];
            Buffer.BlockCopy(suites, 0, modes, 0, modes.Length * 2);

            var sb = new StringBuilder();

            foreach (var mode in modes)
            {
                // Unknown values map to an empty name and are skipped, so the string holds only
                // known suites.
                string lbl = EncSuiteWORDToName(mode);
                if (lbl.Length > 0)
                    sb.Append(lbl);
            }

            return sb.ToString();
        }

        //-----------------------------------------------
        public ushort AgreeOnSuite(
            string encSuites)
        {
            // The peer's order decides: the first peer suite that is also local wins, e.g. peer
            // list 'R2A4' agrees on R2.
            var list = SplitStringToSuites(encSuites);

            var thisOpts = SplitStringToSuites("A4A3A233R2");

            foreach (var peerSuite in list)
            {
                foreach (var localSuite in thisOpts)
                {
                    // The value was found in the local list, so SetAgreedEncryptionSuite accepts
                    // it and sets EncryptionKeySize as well.
                    if (peerSuite == localSuite)
                    {
                        //Set it as var 
                        SetAgreedEncryptionSuite(peerSuite);

                        //Return
                        return (ushort)peerSuite;
                    }
                }
            }

            // 0 signals no common suite; InitializeClientSession throws on it.
            return 0;
        }

        //-----------------------------------------------
        public bool SetAgreedEncryptionSuite(
            ushort suite)
        {
            //Check if it's in the local ones
            var opts = SplitStringToSuites("A4A3A233R2");

            // Anything outside the local list is rejected and the agreed suite and key size stay
            // unchanged.
            if (!opts.Any(s => s == suite))
            {
                return false;
            }


            AgreedEncSuite = suite;
            // Key size in bytes: 32 for A4, 24 for A3 and 33, 16 for A2 and R2.
            EncryptionKeySize = EncSuiteToKeySize(suite);

            return true;
        }

        //-----------------------------------------------
        void InstantiateEncSuite()
        {
            int keySize = 0;

            // Each case's key size in bits equals EncryptionKeySize * 8 for the same suite, so the
            // derived key slices fit exactly.
            switch (AgreedEncSuite)
            {
                case 0x4134:  // A4 - Aes256
                    enc_alg_ = Aes.Create();
                    dec_alg_ = Aes.Create();
                    keySize = 256;
                    break;
                case 0x4133: // A3 - Aes192
                    enc_alg_ = Aes.Create();
                    dec_alg_ = Aes.Create();
                    keySize = 192;
                    break;
                case 0x4132: // A2 - Aes128
                    enc_alg_ = Aes.Create();
                    dec_alg_ = Aes.Create();
                    keySize = 128;
                    break;
                case 0x3333: // TripleDES
                    enc_alg_ = new TripleDESCryptoServiceProvider();
                    dec_alg_ = new TripleDESCryptoServiceProvider();
                    keySize = 192;
                    break;
                case 0x5232: // R2: RC4-128:
                    enc_alg_ = new ARC4Managed();
                    dec_alg_ = new ARC4Managed();
                    keySize = 128;
                    break;

                // Reached while no suite has been agreed, since AgreedEncSuite starts at 0.
                default:
                    throw new ProxySecurityException("Wrong encryption type.");
            }

            // Both objects get the same mode and key size; the local algorithm encrypts and the
            // peer's decrypts.
            enc_alg_.Mode = CipherMode.CBC;
            enc_alg_.KeySize = keySize;

            dec_alg_.Mode = CipherMode.CBC;
            dec_alg_.KeySize = keySize;

            // The local key and IV pair with the peer's decrypt side, e.g. the client encrypts
            // with client_stream_key_ and the server decrypts with that same slice.
            enc_alg_.Key = LocalStreamKey;
            // The IV is cut to the block size in bytes: 16 of the 32-byte slot for AES-256, 8 of
            // the 24-byte slot for TripleDES.
            enc_alg_.IV = LocalStreamKeyIv.Take(enc_alg_.BlockSize / 8).ToArray();

            dec_alg_.Key = PeerStreamKey;
            // The block size is read from enc_alg_; both objects come from the same case, so it
            // matches dec_alg_.
            dec_alg_.IV = PeerStreamKeyIv.Take(enc_alg_.BlockSize / 8).ToArray();

            // These are the transforms that Encrypt and Decrypt call.
            encryptor_ = new SymmetricTransformOFB(enc_alg_);
            decryptor_ = new SymmetricTransformOFB(dec_alg_);
        }

        //-----------------------------------------------
        ushort EncSuiteNameToWORD(string name)
        {
            switch (name)
            {
                case "A4":
                    return 0x4134;
                case "A3":
                    return 0x4133;
                case "A2":
                    return 0x4132;
                case "33":
                    return 0x3333;
                case "R2":
                    return 0x5232;
            }

            // 0 marks an unknown name; names must already be upper case, which SplitStringToSuites
            // ensures.
            return 0;
        }

        //-----------------------------------------------
        string EncSuiteWORDToName(ushort suite)
        {
            switch (suite)
            {
                case 0x4134:
                    return "A4";
                case 0x4133:
                    return "A3";
                case 0x4132:
                    return "A2";
                case 0x3333:
                    return "33";
                case 0x5232:
                    return "R2";
            }

            // An empty string marks an unknown value; GetPrefferedEncryptionSuitesAsString skips
            // it.
            return "";
        }

        //-----------------------------------------------
        int EncSuiteToKeySize(ushort suite)
        {
            switch (suite)
            {
                case 0x4134:
                    return 32;
                case 0x4133:
                    return 24;
                case 0x4132:
                    return 16;
                case 0x3333:
                    return 24;
                case 0x5232:
                    return 16;
            }

            // 0 for unknown values; SetAgreedEncryptionSuite only passes suites from the local
            // list.
            return 0;
        }

        //-----------------------------------------------
        List<ushort> SplitStringToSuites(
            string suites)
        {
            var retIt = new List<ushort>();

            // Reads two characters at a time, ignoring an odd trailing character and dropping
            // unknown pairs, e.g. 'a4xx33' gives 0x4134 and 0x3333.
            for (int i = 0; i < suites.Length - 1; i += 2)
            {
                ushort val = EncSuiteNameToWORD(suites.Substring(i, 2).ToUpper());
                if (val != 0)
                    retIt.Add(val);
            }

            return retIt;
        }

        //-----------------------------------------------
        public bool IsInitalized
        { get; private set; }

        //-----------------------------------------------
        public bool IsFinalized
        { get; private set; }

        //-----------------------------------------------
        public bool IsServer
        { get; private set; }

        //-----------------------------------------------
        public ushort AgreedEncSuite
        { get; private set; }

        //-----------------------------------------------
        public int EncryptionKeySize
        { get; private set; }


        //-------------------------------------------------------------------
        byte[] LocalStreamKey
        { get { return (IsServer) ? server_stream_key_ : client_stream_key_; } }

        //-------------------------------------------------------------------
        byte[] PeerStreamKey
        { get { return (!IsServer) ? server_stream_key_ : client_stream_key_; } }

        //-------------------------------------------------------------------
        byte[] LocalStreamKeyIv
        { get { return (IsServer) ? server_stream_key_Iv_ : client_stream_key_Iv_; } }

        //-------------------------------------------------------------------
        byte[] PeerStreamKeyIv
        { get { return (!IsServer) ? server_stream_key_Iv_ : client_stream_key_Iv_; } }

        /// <summary>
        /// Set by NTLMv2Initialize and passed to the built-in NTLMv2 type 3 message.
        /// </summary>
        string AuthDomain;
        string AuthUsername;
        string AuthPassword;

        /// <summary>
        /// Only one of dhm_ and DiffieHellmanPrx is created per session, chosen by whether a DH
        /// factory was given; after the shared secret is computed, the one in use is disposed and
        /// set to null.
        /// </summary>
        DiffieHellmanManaged dhm_ = null;
        private IDiffieHellmanPrxFactory DiffieHellmanPrxFactory;
        private IDiffieHellmanPrx DiffieHellmanPrx = null;

        /// <summary>
        /// When a factory is present, sspi_provider_ is created in NTLMv2Initialize and takes
        /// priority in every NTLMv2 method.
        /// </summary>
        private ISSPIProviderFactory sspi_provider_factory_;
        private ISSPIProvider sspi_provider_;

        //-----------------------------------------------------------
        //Local Variables
        byte[] local_random_ = null;

        //Remote Party Variables
        byte[] peer_random_ = null;

        //Final Key Data
        byte[] master_secret_ = null;

        byte[] client_session_key_ = null;

        /// <summary>
        /// HMAC key for the simple password credentials on both client and server.
        /// </summary>
        byte[] server_session_key_ = null;

        /// <summary>
        /// Stream keys and IVs are chosen by role through LocalStreamKey, PeerStreamKey and their
        /// IV counterparts.
        /// </summary>
        byte[] client_stream_key_ = null;

        byte[] server_stream_key_ = null;

        byte[] client_stream_key_Iv_ = null;

        byte[] server_stream_key_Iv_ = null;

        //Encryption Alg ---
        SymmetricAlgorithm enc_alg_ = null;

        SymmetricAlgorithm dec_alg_ = null;

        SymmetricTransformOFB encryptor_ = null;

        SymmetricTransformOFB decryptor_ = null;

        /// <summary>
        /// One generator per session supplies the handshake and credential randoms.
        /// </summary>
        RandomNumberGenerator random_ = RandomNumberGenerator.Create();

        /// <summary>
        /// Created only when no SSPI factory was given.
        /// </summary>
        NTLMv2 ntlm_auth_ = null;
    };
}
