/*
 * xUnit tests that load the add-in assembly against the host stubs and drive it as the host would.
 * They check that the login listener copies templates into storage only under BezLicencji and
 * keeps a user's edits, and that the settings class writes config which UstawieniaEnova and the
 * print parameters read back. Other tests cover each action's visibility per folder and setting,
 * and printing from the form to named PDF files, signed and password-protected per row. They also
 * cover merging and encrypting PDFs. Each test makes its own Login, but the signing test briefly
 * adds a certificate to the current user's real store.
 */
using enova365.Pridarex.GeneratorWydrukPIT._dodatek;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._licence;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker.Podpisy;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.ClientOperation.Signing;
using Soneta.Config;
using Soneta.Deklaracje;
using Soneta.Deklaracje.PIT;
using Soneta.Deklaracje.ZUS;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static Tests.Pomocnik;

namespace Tests
{
    public class DodatekTesty
    {
        /// <summary>
        /// The add-in assembly, reached through a type it defines; its assembly-level Service and
        /// Worker attributes are what the tests look up.
        /// </summary>
        static readonly Assembly Dodatek = typeof(LicenceAddons).Assembly;

        /// <summary>
        /// Reads a stored file back as text; throws FileNotFoundException when nothing was stored
        /// under that exact path.
        /// </summary>
        static string Plik(Login login, string sciezka)
        {
            using (var sr = new StreamReader(login.StorageProvider.GetStreamReader(sciezka)))
                return sr.ReadToEnd();
        }

        [Fact]
        public void Szablony_instaluja_sie_przy_logowaniu()
        {
            // Single requires the add-in to register exactly one ILoginListener.
            var rejestracja = Dodatek.GetCustomAttributes<ServiceAttribute>().Single(a => a.ServiceType == typeof(ILoginListener));
            var listener = (ILoginListener)Activator.CreateInstance(rejestracja.ImplementationType);
            var login = new Login();
            // Storage folder for user templates; each file keeps its .repx.cs name there.
            var sciezka = "XtraReports/Wzorce użytkownika/deklaracje/";

            BezLicencji(() => listener.AfterLogin(login));

            // Exact text, trailing newline included: the template is copied unchanged.
            Assert.Equal("Informacja PIT-11 (25)\n", Plik(login, sciezka + "pit11_25_em.repx.cs"));
            foreach (var plik in new[] { "pit11_26_em", "pit11_27_em", "pit11_28_em", "pit11_29_em", "imir_em", "ift15_em", "ift16_em" })
                Assert.StartsWith("Informacja ", Plik(login, sciezka + plik + ".repx.cs"));
            Assert.Contains("(RMUA)", Plik(login, sciezka + "imir_em.repx.cs"));
            Assert.Contains("IFT-1R (16)", Plik(login, sciezka + "ift16_em.repx.cs"));
            // The template-set version recorded in config is 4 after installation; GetValue
            // returns the given default 0 when nothing was written, as on the unlicensed login
            // below.
            Assert.Equal(4, PridarexGenPrintPIT.GetValue(login.CreateSession(true, false), PridarexGenPrintPIT.nazwaWersjaSzablonow, 0));

            // Imitates a user editing an installed template; the storage keeps it once the writer
            // is closed.
            using (var sw = new StreamWriter(login.StorageProvider.GetStreamWriter(sciezka + "pit11_25_em.repx.cs", null)))
                sw.Write("własny");
            // Running the listener again must leave the edited file as the user wrote it.
            BezLicencji(() => listener.AfterLogin(login));
            Assert.Equal("własny", Plik(login, sciezka + "pit11_25_em.repx.cs"));

            var bezLicencji = new Login();
            // Called without BezLicencji, AfterLogin must not throw, and it writes neither a file
            // nor a version.
            listener.AfterLogin(bezLicencji);
            Assert.Throws<FileNotFoundException>(() => Plik(bezLicencji, sciezka + "pit11_25_em.repx.cs"));
            Assert.Equal(0, PridarexGenPrintPIT.GetValue(bezLicencji.CreateSession(true, false), PridarexGenPrintPIT.nazwaWersjaSzablonow, 0));
        }

        [Fact]
        public void Ustawienia_zapisane_czyta_UstawieniaEnova_i_parametry_wydruku()
        {
            var sesja = new Login().CreateSession(false, true);
            // Construction and setters run inside BezLicencji; each setter writes through to the
            // login's config tree, which UstawieniaEnova reads below.
            BezLicencji(() => new PridarexGenPrintPIT(Context.Empty.Clone(sesja))
            {
                SzablonPIT_Folder = "/pit",
                SzablonPIT_29 = "moje/pit29.repx",
                SzablonIMIR = "moje/imir.repx",
                SzablonIMIR_Folder = "/imir",
                SzablonIMIR_Podpis = true,
                SzablonIFT_Haslo = true,
                SzablonPDF_HasloFeature = "Haslo"
            });

            var ustawienia = new UstawieniaEnova(sesja);
            Assert.Equal("/pit", ustawienia.PIT.Szablon_Folder);
            Assert.Equal("moje/pit29.repx", ustawienia.PIT.SzablonWydrukuPIT_29);
            // A PIT template that was never set falls back to its bundled default path under
            // deklaracje/.
            Assert.Equal("deklaracje/pit11_28_em.repx.cs", ustawienia.PIT.SzablonWydrukuPIT_28);
            // PIT printing is on by default, while IMIR printing is off until set.
            Assert.True(ustawienia.PIT.Szablon_Use);
            Assert.Equal("moje/imir.repx", ustawienia.IMIR.SzablonWydrukuIMIR);
            Assert.Equal("/imir", ustawienia.IMIR.Szablon_Folder);
            Assert.True(ustawienia.IMIR.Szablon_Podpis);
            Assert.False(ustawienia.IMIR.Szablon_Use);
            Assert.True(ustawienia.IFT.Szablon_Haslo);
            // A folder that was never set reads as an empty string, not null.
            Assert.Equal("", ustawienia.IFT.Szablon_Folder);
            Assert.Equal("Haslo", ustawienia.SzablonPDF_HasloFeature);

            // The parameter object takes folder, signing and password defaults from the settings
            // of its own declaration kind only: IMIR has signing but no password, IFT the reverse.
            var prms = new PridarexGenPrintWorkerPrms(Kontekst(sesja, RodzajePrmsDeklaracje.IMIR, new RMUA[0]));
            Assert.Equal("/imir", prms.SciezkaDoFolderu);
            Assert.True(prms.PodpiszPlikPdf);
            Assert.False(prms.HasloPlikPdf);
            prms = new PridarexGenPrintWorkerPrms(Kontekst(sesja, RodzajePrmsDeklaracje.IFT, new IFT1R[0]));
            Assert.Equal("", prms.SciezkaDoFolderu);
            Assert.False(prms.PodpiszPlikPdf);
            Assert.True(prms.HasloPlikPdf);

            // Writing a string and then a boolean under the same name leaves an attribute of
            // boolean type, so SetValueWithType replaces an attribute of another type rather than
            // only its value.
            PridarexGenPrintPIT.SetValue(sesja, "EFP_Test", "tak", AttributeType._string);
            PridarexGenPrintPIT.SetValueWithType(sesja, "EFP_Test", true, AttributeType._boolean);
            Assert.True(PridarexGenPrintPIT.GetValue(sesja, "EFP_Test", false));
            // The settings live under Root/PRIDAREX/GeneratorWydrukPIT; passing true makes a
            // missing level throw.
            var atrybut = new CfgManager(sesja).Root.FindSubNode("PRIDAREX", true).FindSubNode("GeneratorWydrukPIT", true).FindAttribute("EFP_Test", true);
            Assert.Equal(AttributeType._boolean, atrybut.Type);
        }

        [Fact]
        public void Akcja_widoczna_w_swoim_folderze_i_drukuje_po_akceptacji()
        {
            var sesja = Zaloguj();
            // Maps each data type to its worker; ToDictionary throws on a duplicate, so this also
            // checks there is one worker per type.
            var robocze = Dodatek.GetCustomAttributes<WorkerAttribute>().ToDictionary(a => a.DataType, a => a.WorkerType);
            // Sorted by name for a stable comparison: exactly IFT1R, PIT11 and RMUA.
            Assert.Equal(new[] { typeof(IFT1R), typeof(PIT11), typeof(RMUA) }, robocze.Keys.OrderBy(t => t.Name));
            var foldery = new[] { "KadryIPlace/DeklaracjePIT/PIT11", "KadryIPlace/DeklaracjeZUS/IMIR", "KadryIPlace/DeklaracjePIT/IFT1R" };
            var dane = new[] { typeof(PIT11), typeof(RMUA), typeof(IFT1R) };

            // Calls the worker's static IsVisibleTest with a context that has a UILocation only
            // when a folder is given.
            bool Widoczna(Type dane, string folder)
            {
                var cx = Context.Empty.Clone(sesja);
                if (folder != null) cx.Set(new UILocation { FolderNormalizedPath = folder });
                return (bool)robocze[dane].GetMethod("IsVisibleTest").Invoke(null, new object[] { cx });
            }
            // IMIR and IFT actions stay hidden, even in their own folders, until their Use
            // settings are turned on.
            Assert.False(Widoczna(typeof(RMUA), foldery[1]));
            Assert.False(Widoczna(typeof(IFT1R), foldery[2]));
            PridarexGenPrintPIT.SetValue(sesja, PridarexGenPrintPIT.nazwaSzablonIMIR_Use, true, AttributeType._boolean);
            PridarexGenPrintPIT.SetValue(sesja, PridarexGenPrintPIT.nazwaSzablonIFT_Use, true, AttributeType._boolean);
            for (int i = 0; i < 3; i++)
            {
                // Each action shows in its own folder only: for i = 1 (RMUA) the expected
                // visibility across the three folders is false, true, false; with no UILocation at
                // all it is hidden.
                Assert.Equal(Enumerable.Range(0, 3).Select(j => i == j), foldery.Select(f => Widoczna(dane[i], f)));
                Assert.False(Widoczna(dane[i], null));
            }
            // Turning PIT's Use off hides the PIT action in its own folder too.
            PridarexGenPrintPIT.SetValue(sesja, PridarexGenPrintPIT.nazwaSzablonPIT_Use, false, AttributeType._boolean);
            Assert.False(Widoczna(typeof(PIT11), foldery[0]));

            var pit = Dodaj(sesja, new PIT11_26 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Nowak Anna");
            var folderWydrukow = NowyFolder();
            BezLicencji(() =>
            {
                // The worker is created directly; its Test action returns the query for the
                // parameter form.
                var akcja = (PrzyciskBelkaPIT)Activator.CreateInstance(robocze[typeof(PIT11)]);
                var cx = Context.Empty.Clone(sesja);
                // The selection goes into the context as a PIT11[], the key that a typed array
                // gets.
                cx.Set(new PIT11[] { pit });
                var zapytanie = (QueryContextInformation)akcja.Test(cx);
                Assert.Equal("Parametry wydruku PIT", zapytanie.Caption);
                var prms = (PridarexGenPrintWorkerPrms)zapytanie.CreateParameters();
                prms.SciezkaDoFolderu = folderWydrukow;
                // Accepting the form prints the row and answers with a message box.
                Assert.IsType<MessageBoxInformation>(zapytanie.Accept(prms));
            });
            // One row gives exactly one file, named "PIT_" + subject with spaces as underscores +
            // "_" + Guid + ".pdf", e.g. "Nowak Anna" gives PIT_Nowak_Anna_<guid>.pdf.
            Assert.Equal("PIT_Nowak_Anna_" + pit.Guid + ".pdf", Path.GetFileName(Directory.GetFiles(folderWydrukow).Single()));
        }

        /// <summary>
        /// A self-signed 2048-bit RSA certificate, valid from a day ago to a day ahead, so the
        /// chooser's check on dates and private key accepts it; PFX round-tripping with an
        /// exportable key lets it enter the store with its key.
        /// </summary>
        static X509Certificate2 NowyCertyfikat()
        {
            using (var rsa = RSA.Create(2048))
            {
                var zadanie = new CertificateRequest("CN=Test Podpisu", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var certyfikat = zadanie.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                return X509CertificateLoader.LoadPkcs12(certyfikat.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// The certificate sits in the current user's personal store only while the action runs;
        /// finally removes it even when the action fails.
        /// </summary>
        static void WMagazynie(X509Certificate2 certyfikat, Action akcja)
        {
            using (var magazyn = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                magazyn.Open(OpenFlags.ReadWrite);
                magazyn.Add(certyfikat);
                try
                {
                    akcja();
                }
                finally
                {
                    magazyn.Remove(certyfikat);
                }
            }
        }

        /// <summary>
        /// Opens the PDF, with the password when one is given, takes its only signature field,
        /// requires a SHA256 digest and returns whether that signature verifies.
        /// </summary>
        static bool PodpisPoprawny(byte[] pdf, string haslo = null)
        {
            var reader = Otworz(pdf, haslo);
            var podpis = reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames().Single());
            Assert.Equal("SHA256", podpis.GetHashAlgorithm());
            return podpis.Verify();
        }

        [Fact]
        public void Podpis_certyfikatem_z_magazynu()
        {
            var sesja = Zaloguj();
            // Each row's PDF password is read from the row feature with this name; the row without
            // it is written unencrypted, as the plain open of its file below shows.
            PridarexGenPrintPIT.SetValue(sesja, PridarexGenPrintPIT.nazwaSzablonPDF_HasloFeature, "HasloPDF", AttributeType._string);
            var jawny = Dodaj(sesja, new PIT11_27 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Jawny Jan");
            var chroniony = Dodaj(sesja, new PIT11_29 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Chroniona Anna");
            chroniony.Features["HasloPDF"] = "Tajne123";
            // Polish letters in both the name and the password check that non-ASCII text survives
            // in the file name and in the encryption.
            var polski = Dodaj(sesja, new PIT11_29 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Żółw Ewa");
            polski.Features["HasloPDF"] = "Hasło-żółw";
            var folder = NowyFolder();

            // Prints all three rows with signing and passwords turned on; it runs once before the
            // test certificate is in the store and once while it is.
            void Drukuj() => BezLicencji(() =>
            {
                var cx = Context.Empty.Clone(sesja);
                cx.Set(new PIT11[] { jawny, chroniony, polski });
                var zapytanie = (QueryContextInformation)new PrzyciskBelkaPIT().Test(cx);
                var prms = (PridarexGenPrintWorkerPrms)zapytanie.CreateParameters();
                prms.SciezkaDoFolderu = folder;
                prms.PodpiszPlikPdf = true;
                prms.HasloPlikPdf = true;
                zapytanie.Accept(prms);
            });

            // With no usable certificate the print fails with exactly this message, and no file is
            // written, not even for rows handled earlier.
            var blad = Assert.Throws<Exception>(Drukuj);
            Assert.Equal("Nie wybrano certyfikatu", blad.Message);
            Assert.Empty(Directory.GetFiles(folder));

            var certyfikat = NowyCertyfikat();
            WMagazynie(certyfikat, () =>
            {
                Drukuj();
                var dane = new byte[] { 1, 2, 3, 4 };
                var cms = new SignedCms(new ContentInfo(dane), true);
                // Signs four bytes by thumbprint as a detached CMS; CheckSignature(true) verifies
                // the signature alone without the chain, the OID is SHA-256's, and the signer is
                // the test certificate.
                cms.Decode(new SignManager_e(new CertificateManager(new ChoosCertificateParams())).SignFile(dane, null, certyfikat.Thumbprint));
                cms.CheckSignature(true);
                Assert.Equal("2.16.840.1.101.3.4.2.1", cms.SignerInfos[0].DigestAlgorithm.Value);
                Assert.Equal(certyfikat.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
            });

            // Checked after the certificate has left the store, so verification relies only on
            // what each PDF carries.
            Assert.True(PodpisPoprawny(File.ReadAllBytes(Path.Combine(folder, "PIT_Jawny_Jan_" + jawny.Guid + ".pdf"))));
            var pdf = File.ReadAllBytes(Path.Combine(folder, "PIT_Chroniona_Anna_" + chroniony.Guid + ".pdf"));
            // The protected file does not open without its password.
            Assert.Throws<BadPasswordException>(() => Otworz(pdf));
            Assert.True(PodpisPoprawny(pdf, "Tajne123"));
            Assert.True(PodpisPoprawny(File.ReadAllBytes(Path.Combine(folder, "PIT_Żółw_Ewa_" + polski.Guid + ".pdf")), "Hasło-żółw"));
        }

        /// <summary>
        /// One page per string; the NewPage before the first Add adds no blank page, because iText
        /// ignores NewPage on an empty page.
        /// </summary>
        static string NowyPdf(params string[] strony)
        {
            var plik = Path.GetTempFileName();
            var dokument = new Document();
            using (var fs = new FileStream(plik, FileMode.Create))
            {
                PdfWriter.GetInstance(dokument, fs);
                dokument.Open();
                foreach (var strona in strony)
                {
                    dokument.NewPage();
                    dokument.Add(new Paragraph(strona));
                }
                dokument.Close();
            }
            return plik;
        }

        [Fact]
        public void Laczenie_i_szyfrowanie_PDF()
        {
            var wynik = Path.GetTempFileName();
            // Merging a two-page and a one-page file keeps their order: three pages in sequence.
            ESMergePDF.CombineMultiplePDFs(new[] { NowyPdf("pierwsza", "druga"), NowyPdf("trzecia") }, wynik);
            var reader = new PdfReader(wynik);
            Assert.Equal(3, reader.NumberOfPages);
            // Each page's content stream holds its text as a literal string such as "(pierwsza)",
            // so ASCII decoding is enough for these words.
            var strony = Enumerable.Range(1, 3).Select(i => System.Text.Encoding.ASCII.GetString(reader.GetPageContent(i))).ToArray();
            Assert.Contains("(pierwsza)", strony[0]);
            Assert.Contains("(druga)", strony[1]);
            Assert.Contains("(trzecia)", strony[2]);

            var zaszyfrowany = Path.GetTempFileName();
            // Encrypts the merged bytes into a new file; the file opens only with "Tajne123" and
            // keeps all three pages.
            ESMergePDF.EncryptPDFs(File.ReadAllBytes(wynik), zaszyfrowany, "Tajne123");
            var bajty = File.ReadAllBytes(zaszyfrowany);
            Assert.Throws<BadPasswordException>(() => Otworz(bajty));
            Assert.Equal(3, Otworz(bajty, "Tajne123").NumberOfPages);
        }
    }
}
