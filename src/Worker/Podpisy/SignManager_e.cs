/*
 * Chooses a certificate and runs a signing function with it. Each public method wraps Sign. Sign
 * uses the given thumbprint or lets the user choose, then packs the certificate, data and password
 * into SignParams_e for one of the static implementations. The PDF variants go through
 * PdfSigner_e, which calls SignFileImpl back to build a detached CMS over the document's byte
 * range. The XAdES helpers sign XML read from UTF-8 bytes.
 */
using iTextSharp.text;
using Soneta.ClientOperation.Signing;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker.Podpisy
{
    public class SignManager_e
    {
        private readonly CertificateManager _certificateManager;

        public SignManager_e(CertificateManager certificateManager)
        {
            _certificateManager = certificateManager ?? throw new ArgumentNullException(nameof(certificateManager));
        }

        public byte[] SignFile(byte[] data, byte[] pass, string thumbprint = null)
             => Sign(data, pass, thumbprint, SignFileImpl);

        public byte[] SignPdfFile(byte[] data, byte[] pass, string thumbprint = null)
            => Sign(data, pass, thumbprint, SignPdfFileImpl);

        public byte[] SignPdfFileWithVisibleSign(byte[] data, byte[] pass, string thumbprint = null)
           => Sign(data, pass, thumbprint, SignPdfFileWithSignImpl);

        private byte[] Sign(byte[] data, byte[] pass, string thumbprint, Func<SignParams_e, byte[]> func)
        {
            // A null thumbprint leads to Choose. If no certificate comes back, either way, Sign
            // throws below.
            var certificate = thumbprint != null ? _certificateManager.Find(thumbprint) : _certificateManager.Choose();
            if (certificate == null)
                throw new Exception("Nie wybrano certyfikatu");

            return func.Invoke(new SignParams_e(certificate, data, pass));
        }

        static byte[] SignFileImpl(SignParams_e signParams)
        {
            // For a PDF these bytes are the byte range handed over by PdfSigner_e, not the whole
            // file.
            var cmsContent = new ContentInfo(signParams.Data);

            // true makes a detached signature, so the CMS carries only the signature over the
            // given bytes, not the bytes themselves, as adbe.pkcs7.detached in PdfSigner_e needs.
            var signedCms = new SignedCms(cmsContent, true);

            // The signer digest is SHA-256.
            var cmsSigner = new CmsSigner(signParams.Certificate)
            {
                SignedAttributes = { new Pkcs9SigningTime() },
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1")
            };

            // The signing time is a signed attribute, so the signature covers it. Passing false
            // lets the system prompt the user, for example for a PIN, if the key needs one.
            signedCms.ComputeSignature(cmsSigner, false);
            return signedCms.Encode();
        }

        static byte[] SignPdfFileImpl(SignParams_e signParams)
            => PdfSigner_e.SignPdfFile(signParams, SignFileImpl, false);

        static byte[] SignPdfFileWithSignImpl(SignParams_e signParams)
            => PdfSigner_e.SignPdfFile(signParams, SignFileImpl, true);

        static byte[] SignXadesImpl(SignParams_e signParams)
        {
            // Whitespace is preserved because the signature covers the exact XML text.
            var doc = new XmlDocument
            {
                PreserveWhitespace = true
            };
            doc.LoadXml(Encoding.UTF8.GetString(signParams.Data));

            new XadesSigner(doc, signParams.Certificate).SignXmlDocument();

            return Encoding.UTF8.GetBytes(doc.OuterXml);
        }

        static byte[] CalcSignXades256Impl(SignParams_e signParams)
        {
            var doc = new XmlDocument
            {
                PreserveWhitespace = true
            };

            doc.LoadXml(Encoding.UTF8.GetString(signParams.Data));
            // CalculateSignature returns a string, which is encoded as UTF-8 for the result.
            var signer = new XadesSigner256Ex(doc, signParams.Certificate, "ds");

            return Encoding.UTF8.GetBytes(signer.CalculateSignature());
        }
    }

    /// <summary>
    /// Carries the certificate, the data and the password together; for PDF signing the data is the
    /// document, for the inner CMS it is the document's byte range.
    /// </summary>
    public class SignParams_e
    {
        public X509Certificate2 Certificate { get; }
        public byte[] Data { get; }
        public byte[] Pass { get; }

        public SignParams_e(X509Certificate2 certificate, byte[] data, byte[] pass)
        {
            Certificate = certificate;
            Data = data;
            Pass = pass;
        }
    }
}
