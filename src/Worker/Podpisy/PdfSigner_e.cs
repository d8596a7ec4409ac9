/*
 * Signs a PDF in two passes with iTextSharp. It opens the document and reserves space for the
 * signature. It then hands the bytes the signature covers to a function supplied by the caller,
 * and writes the returned PKCS#7 into the reserved space. iTextSharp never receives a private key;
 * only the certificate's public part is parsed into a one-element chain for the signature
 * dictionary.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Security;
using System;
using System.Collections;
using System.util;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker.Podpisy
{
    public class PdfSigner_e
    {
        /// <summary>
        /// Makes a detached PKCS#7 signature: the document's byte range is read here and signFile
        /// signs it with a SHA-256 digest.
        /// </summary>
        public static byte[] SignPdfFile(SignParams_e signParams, Func<SignParams_e, byte[]> signFile, bool withSign)
        {
            // The password is needed to open a PDF that the report step has encrypted.
            var reader = signParams.Pass == null ? new PdfReader(signParams.Data) : new PdfReader(signParams.Data, signParams.Pass);

            var output = new MemoryStream();
            // Append mode adds the signature as an incremental update and leaves the original
            // bytes in place.
            var signatureAppearance = PdfStamper.CreateSignature(reader, output, '\0', null, true).SignatureAppearance;
            signatureAppearance.Render = PdfSignatureAppearance.SignatureRender.Description;
            signatureAppearance.Layer2Font = FontFactory.GetFont("Helvetica", "Cp1250", 8.25f);

            X509Certificate2 signCertificate = signParams.Certificate;
            var chain = new Org.BouncyCastle.X509.X509Certificate[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(signCertificate.RawData) };

            if (withSign) signatureAppearance.SetVisibleSignature(new iTextSharp.text.Rectangle(10, 10, 110, 60), 1, null);
            signatureAppearance.SetCrypto(null, chain, null, null);

            var pdfSignature = new PdfSignature(PdfName.AdobePpkms, PdfName.AdbePkcs7Detached) { Date = new PdfDate(signatureAppearance.SignDate), Name = PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN") };
            signatureAppearance.CryptoDictionary = pdfSignature;

            // Reserves 32002 characters: 16000 signature bytes written as hex take 32000, plus the
            // two angle brackets.
            signatureAppearance.PreClose(new NullValueDictionary<PdfName, int> { { PdfName.Contents, 32002 } });


            var sp = new SignParams_e(signCertificate, Tools.ReadFully(signatureAppearance.RangeStream), null);
            var pkcs7 = signFile.Invoke(sp);

            // The PKCS#7 is zero-padded to exactly 16000 bytes to fill the reserved space. A
            // signature longer than 16000 bytes makes Array.Copy throw.
            var out2 = new byte[16000];
            var dic = new PdfDictionary();
            Array.Copy(pkcs7, 0, out2, 0, pkcs7.Length);
            dic.Put(PdfName.Contents, new PdfString(out2).SetHexWriting(true));
            signatureAppearance.Close(dic);
            return output.ToArray();
        }

    }
}
