/*
 * Holds one chosen certificate and uses it to sign PDF bytes for the export. The constructor
 * resolves the platform certificate service and asks the certificate manager for a thumbprint.
 * JestCertyfikat tells the caller whether a certificate was chosen. PodpiszPKCS7 passes the PDF
 * and an optional password to SignManager_e and leaves the signed result in baseDokumentPodpisany,
 * which the caller reads afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Soneta.Business.UI;
using Soneta.Business;
using System;
using Soneta.ClientOperation.Signing;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using iTextSharp.text;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    using Podpisy;
    using Soneta.Deklaracje;

    public class PodpisPDF : ContextBase
    {
        SignManager_e _signManager;
        CertificateManager _certificateManager;
        ICertificateService _certificateService;

        private string _certThumbprint;

        /// <summary>
        /// Holds the result of the latest signing. Each call overwrites it, so read it before
        /// signing again.
        /// </summary>
        public MemoBin baseDokumentPodpisany;
        public FormatEPodpisu baseFormatPodpisu;

        public bool JestCertyfikat = false;

        /// <summary>  
        /// Konstruktor
        /// </summary>
        public PodpisPDF(Context context) : base(context)
        {
            _certThumbprint = null;
            CheckCertificateService();

            if (_certThumbprint == null)
            {
                JestCertyfikat = false;
            }
            else
            {
                JestCertyfikat = true;
            }
        }

        /// <summary>  
        /// Funkcja podpisujące plik PDF 
        /// </summary>
        public void PodpiszPKCS7(byte[] bytePDF, string pass)
        {
            // _certificateService is set by CheckCertificateService during construction.
            if (_certificateService == null) throw new ArgumentNullException("service");

            byte[] passByte = null;

            if (!string.IsNullOrEmpty(pass))
            {
                // The same conversion iTextSharp uses when it encrypts with a password, so
                // passwords with Polish characters match too.
                passByte = DocWriter.GetIsoBytes(pass);
            }

            // The stored thumbprint is passed, so SignManager_e finds that certificate without
            // asking the user again. SignPdfFile produces an invisible signature.
            Podpisz(_signManager.SignPdfFile(bytePDF, passByte, _certThumbprint), FormatEPodpisu.PKCS7);
        }
        /// <summary>  
        /// Nowa funkcja do podpisywania z nowymi wytycznymi
        /// </summary>
        private void Podpisz(byte[] content, FormatEPodpisu format)
        {
            baseDokumentPodpisany = (MemoBin)content;
            baseFormatPodpisu = format;
        }



        private void CheckCertificateService()
        {
            if (_certificateService == null)
            {
                _certificateService = (ICertificateService)Session.GetRequiredService(typeof(ICertificateService));
            }

            // Runs once, from the constructor. If ChooseThumbprint returns null, JestCertyfikat
            // stays false.
            if (_certThumbprint == null)
            {
                _certificateManager = new CertificateManager(new ChoosCertificateParams());
                _signManager = new SignManager_e(_certificateManager);

                _certThumbprint = _certificateManager.ChooseThumbprint();
            }
        }

    }
}
