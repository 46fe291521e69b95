/*
 * Lists three choices for how a certificate error is handled.
 */
namespace Proxy.Mono.Utility.PrxCom
{
    public enum CertErrorAction
    {
        certReject,
        certAcceptCertWithError,
        certAcceptAny
    }
}
