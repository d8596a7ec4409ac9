// Stand-in for the host platform (Soneta.ClientOperation.Signing): the certificate choice dialog
// takes the first valid certificate with a private key from the current user's "My" store; the
// XML signers sign with System.Security.Cryptography.Xml.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Soneta.ClientOperation.Signing
{
    public interface ICertificateService
    {
    }

    class UslugaCertyfikatow : ICertificateService
    {
    }

    public class ChoosCertificateParams
    {
    }

    public class CertificateManager
    {
        public CertificateManager(ChoosCertificateParams parameters)
        {
        }

        /// <summary>
        /// Null when the store has no valid certificate with a private key, as when the user cancels.
        /// </summary>
        public X509Certificate2 Choose()
        {
            var teraz = DateTime.Now;
            return Certyfikaty().FirstOrDefault(c => c.HasPrivateKey && c.NotBefore <= teraz && teraz <= c.NotAfter);
        }

        public string ChooseThumbprint() => Choose()?.Thumbprint;

        public X509Certificate2 Find(string thumbprint)
        {
            return Certyfikaty().FirstOrDefault(c => string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));
        }

        static X509Certificate2[] Certyfikaty()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Cast<X509Certificate2>().ToArray();
            }
        }
    }

    /// <summary>
    /// Signs the document in place with an enveloped XML signature.
    /// </summary>
    public class XadesSigner
    {
        readonly XmlDocument dokument;
        readonly X509Certificate2 certyfikat;

        public XadesSigner(XmlDocument document, X509Certificate2 certificate)
        {
            dokument = document;
            certyfikat = certificate;
        }

        public void SignXmlDocument()
        {
            var podpis = Podpis(dokument, certyfikat, SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigSHA1Url);
            dokument.DocumentElement.AppendChild(dokument.ImportNode(podpis, true));
        }

        internal static XmlElement Podpis(XmlDocument document, X509Certificate2 certificate, string signatureMethod, string digestMethod)
        {
            var signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = signatureMethod;
            var reference = new Reference("") { DigestMethod = digestMethod };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            return signedXml.GetXml();
        }
    }

    /// <summary>
    /// Gives the XML text of an RSA-SHA256 signature of the document, leaving the document as it
    /// is. The signature is written with the default namespace declaration, not under prefix.
    /// </summary>
    public class XadesSigner256Ex
    {
        readonly XmlDocument dokument;
        readonly X509Certificate2 certyfikat;

        public XadesSigner256Ex(XmlDocument document, X509Certificate2 certificate, string prefix)
        {
            dokument = document;
            certyfikat = certificate;
        }

        public string CalculateSignature()
        {
            return XadesSigner.Podpis(dokument, certyfikat, SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigSHA256Url).OuterXml;
        }
    }
}
