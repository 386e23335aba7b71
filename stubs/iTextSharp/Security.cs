// Stand-in for iTextSharp 5's iTextSharp.text.pdf.security (not served by the registry): only the members HostSocket
// calls, handing the signing on to iTextSharp.LGPLv2.Core's MakeSignature, X509Certificate2Signature and PdfPkcs7.X509Name.
extern alias lgpl;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;

namespace iTextSharp.text.pdf.security
{
    /// <summary>
    /// Only CMS exists here; iText 5's CryptoStandard also offers CADES.
    /// </summary>
    public enum CryptoStandard
    {
        CMS = lgpl::iTextSharp.text.pdf.security.CryptoStandard.Cms
    }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    // No member of these is called: HostSocket passes null for each.
    public interface ICrlClient
    {
    }

    public interface IOcspClient
    {
    }

    public interface ITsaClient
    {
    }

    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly lgpl::iTextSharp.text.pdf.security.X509Certificate2Signature goc;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            goc = new lgpl::iTextSharp.text.pdf.security.X509Certificate2Signature(certificate, hashAlgorithm);
        }

        public string GetHashAlgorithm()
        {
            return goc.GetHashAlgorithm();
        }

        public string GetEncryptionAlgorithm()
        {
            return goc.GetEncryptionAlgorithm();
        }

        public byte[] Sign(byte[] message)
        {
            return goc.Sign(message);
        }
    }

    public static class CertificateInfo
    {
        public class X509Name
        {
            private readonly lgpl::iTextSharp.text.pdf.PdfPkcs7.X509Name goc;

            public X509Name(string dirName)
            {
                goc = new lgpl::iTextSharp.text.pdf.PdfPkcs7.X509Name(dirName);
            }

            public string GetField(string name)
            {
                return goc.GetField(name);
            }
        }
    }

    public static class MakeSignature
    {
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<Org.BouncyCastle.X509.X509Certificate> chain, ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITsaClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // crlList, ocspClient and tsaClient are ignored and null is always passed on, whereas
            // iText 5 uses them to embed revocation data and a timestamp.
            lgpl::iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap.Goc, new ChuKyNgoai(externalSignature), chain, null, null, null, estimatedSize, (lgpl::iTextSharp.text.pdf.security.CryptoStandard)sigtype);
        }

        private class ChuKyNgoai : lgpl::iTextSharp.text.pdf.security.IExternalSignature
        {
            private readonly IExternalSignature chuKy;

            public ChuKyNgoai(IExternalSignature chuKy)
            {
                this.chuKy = chuKy;
            }

            public string GetHashAlgorithm()
            {
                return chuKy.GetHashAlgorithm();
            }

            public string GetEncryptionAlgorithm()
            {
                return chuKy.GetEncryptionAlgorithm();
            }

            public byte[] Sign(byte[] message)
            {
                return chuKy.Sign(message);
            }
        }
    }
}
