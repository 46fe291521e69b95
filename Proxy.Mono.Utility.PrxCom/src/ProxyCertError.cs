/*
 * Bundles a certificate, an int error code and a CertErrorAction into one mutable holder. The
 * holder uses plain get/set properties and does no validation.
 */
using System;

namespace Proxy.Mono.Utility.PrxCom
{
    public class ProxyCertError
    {
        ProxyEncodedCert m_spCert;
        int m_hrError;
        CertErrorAction m_eAction;
        /// <summary>
        /// The reference is stored as given, with no copy.
        /// </summary>
        public ProxyEncodedCert Cert
        {
            get { return m_spCert; }
            set { m_spCert = value; }
        }
        public int Error
        {
            get { return m_hrError; }
            set { m_hrError = value; }
        }
        public CertErrorAction Action
        {
            get { return m_eAction; }
            set { m_eAction = value; }
        }
    }
}
