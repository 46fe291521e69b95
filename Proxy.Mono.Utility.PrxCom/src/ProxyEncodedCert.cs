/*
 * Holds a certificate's encoding, raw bytes, thumbprint, name and validity dates, filled in
 * through property setters. Only Thumbprint and Name can be read back.
 */
using System;
using System.Text;

namespace Proxy.Mono.Utility.PrxCom
{
    public class ProxyEncodedCert
    {
        uint m_dwEncoding;
        byte[] m_psaData;
        byte[] m_psaThumbprint;
        string m_bstrName;
        DateTime m_vtNotBefore;
        DateTime m_vtNotAfter;
        /// <summary>
        /// Write-only, like Data, NotBefore and NotAfter: no getter exposes the stored value.
        /// </summary>
        public uint Encoding
        {
            set { m_dwEncoding = value; }
        }
        /// <summary>
        /// The array is kept by reference, so later changes by the caller show through.
        /// </summary>
        public byte[] Data
        {
            set { m_psaData = value; }
        }
        public byte[] Thumbprint
        {
            get { return m_psaThumbprint; }
            set { m_psaThumbprint = value; }
        }
        public string Name
        {
            get { return m_bstrName; }
            set { m_bstrName = value; }
        }
        public DateTime NotBefore
        {
            set { m_vtNotBefore = value; }
        }
        public DateTime NotAfter
        {
            set { m_vtNotAfter = value; }
        }
    }
}
