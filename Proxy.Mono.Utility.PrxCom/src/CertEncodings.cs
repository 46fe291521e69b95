/*
 * Unsigned encoding identifiers, where the X509 members reuse the CRYPT members' values.
 */
namespace Proxy.Mono.Utility.PrxCom
{
    public enum CertEncodings : uint
    {
        CRYPT_ASN_ENCODING = 1,
        CRYPT_NDR_ENCODING = 2,
        X509_ASN_ENCODING = CRYPT_ASN_ENCODING,
        X509_NDR_ENCODING = CRYPT_NDR_ENCODING,
        /// <summary>
        /// 65536 and 131072 are bits 16 and 17, clear of the low values 1 and 2, so they can be
        /// OR'd with them.
        /// </summary>
        PKCS_7_ASN_ENCODING = 65536,
        PKCS_7_NDR_ENCODING = 131072
    }
}
