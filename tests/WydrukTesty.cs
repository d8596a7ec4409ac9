/*
 * Runs the PIT, IMIR and IFT print exports end to end. Each test logs in, adds declarations with
 * chosen approval states and names, and builds the host context from a declaration kind and a
 * selection. It then exports into a fresh temp folder and checks the files, their text, the
 * returned message and the console log. An approved declaration of a handled version gives a file
 * named kind_formatted-name_Guid.pdf, an unapproved one gives no file, and an older version is
 * reported in the log. Other tests cover an empty result, a missing folder, a PDF password taken
 * from a declaration feature and the licence refusal.
 */
using enova365.Pridarex.GeneratorWydrukPIT._dodatek;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker;
using iTextSharp.text.pdf;
using Soneta.Business.UI;
using Soneta.Config;
using Soneta.Deklaracje;
using Soneta.Deklaracje.PIT;
using Soneta.Deklaracje.ZUS;
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Tests.Pomocnik;

namespace Tests
{
    public class WydrukTesty
    {
        /// <summary>
        /// Both sides of each comparison are sorted the same way, so the order in which
        /// Directory.GetFiles returns files does not matter.
        /// </summary>
        static string[] Pliki(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void PIT_drukuje_zatwierdzone_PIT11_25_do_29()
        {
            var sesja = Zaloguj();
            var nowak = Dodaj(sesja, new PIT11_29 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Nowak - Kowalska Anna");
            var wojcik = Dodaj(sesja, new PIT11_25 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Wójcik-Źdźbło Łukasz");
            // A buffered declaration must give no file, which the file list check below confirms.
            var bufor = Dodaj(sesja, new PIT11_29 { StatusEDeklaracji = StatusEDeklaracji.Bufor }, "Bufor Jan");
            // Plain PIT11 is approved but is not one of versions 25 to 29, so it gives no file and
            // a log line instead, checked at the end.
            var stary = Dodaj(sesja, new PIT11 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Stary Adam");
            var cx = Kontekst(sesja, RodzajePrmsDeklaracje.PIT, new PIT11[] { nowak, wojcik, bufor, stary });
            var folder = NowyFolder();

            // wynik is set inside the lambda because Konsola returns only the captured console
            // text.
            object wynik = null;
            var log = Konsola(() => wynik = ExportPrintPIT.Export(cx, null, new PridarexGenPrintWorkerPrms(cx) { SciezkaDoFolderu = folder }));

            Assert.Equal("Dane zostały zapisane - szczegóły w logu.", ((MessageBoxInformation)wynik).Text);
            // "Nowak - Kowalska Anna" becomes "Nowak_Kowalska_Anna", so the spaced hyphen
            // collapses into one underscore, while "Wójcik-Źdźbło Łukasz" keeps its Polish letters
            // and turns the hyphen and the space each into an underscore.
            var plikNowak = "PIT_Nowak_Kowalska_Anna_" + nowak.Guid + ".pdf";
            var plikWojcik = "PIT_Wójcik_Źdźbło_Łukasz_" + wojcik.Guid + ".pdf";
            Assert.Equal(new[] { plikNowak, plikWojcik }.OrderBy(n => n), Pliki(folder));
            // Tekst decodes page content as Cp1250, so names with Polish letters can be matched as
            // written.
            var tekst = Tekst(File.ReadAllBytes(Path.Combine(folder, plikNowak)));
            Assert.Contains("Informacja PIT-11 (29)", tekst);
            Assert.Contains("Nowak - Kowalska Anna", tekst);
            tekst = Tekst(File.ReadAllBytes(Path.Combine(folder, plikWojcik)));
            Assert.Contains("Informacja PIT-11 (25)", tekst);
            Assert.Contains("Wójcik-Źdźbło Łukasz", tekst);
            Assert.Contains("Stary Adam błąd: Starsze wersje PIT - nie są obsługiwane", log);
        }

        [Fact]
        public void IMIR_drukuje_zatwierdzone_RMUA()
        {
            var sesja = Zaloguj();
            var lis = Dodaj(sesja, new RMUA { Zatwierdzona = true }, "Lis-Zając Ewa");
            var bufor = Dodaj(sesja, new RMUA(), "Bufor Jan");
            var cx = Kontekst(sesja, RodzajePrmsDeklaracje.IMIR, new RMUA[] { lis, bufor });
            var folder = NowyFolder();

            ExportPrintIMIR.Export(cx, null, new PridarexGenPrintWorkerPrms(cx) { SciezkaDoFolderu = folder });

            // Only the RMUA with Zatwierdzona set gives a file; the one created without it is
            // skipped.
            var plik = "IMIR_Lis_Zając_Ewa_" + lis.Guid + ".pdf";
            Assert.Equal(new[] { plik }, Pliki(folder));
            var tekst = Tekst(File.ReadAllBytes(Path.Combine(folder, plik)));
            Assert.Contains("Informacja IMIR (RMUA)", tekst);
            Assert.Contains("Lis-Zając Ewa", tekst);
        }

        [Fact]
        public void IFT_drukuje_zatwierdzone_IFT1R_15_i_16()
        {
            var sesja = Zaloguj();
            var smith = Dodaj(sesja, new IFT1R_16 { Zatwierdzona = true }, "Smith John");
            var muller = Dodaj(sesja, new IFT1R_15 { Zatwierdzona = true }, "Müller - Schmidt Hans");
            var bufor = Dodaj(sesja, new IFT1R_16(), "Bufor Jan");
            // A bare IFT1R is approved but is not version 15 or 16, so it is expected only as an
            // error line in the log.
            var stary = Dodaj(sesja, new IFT1R { Zatwierdzona = true }, "Stary Adam");
            var cx = Kontekst(sesja, RodzajePrmsDeklaracje.IFT, new IFT1R[] { smith, muller, bufor, stary });
            var folder = NowyFolder();

            var log = Konsola(() => ExportPrintIFT.Export(cx, null, new PridarexGenPrintWorkerPrms(cx) { SciezkaDoFolderu = folder }));

            var plikSmith = "IFT_Smith_John_" + smith.Guid + ".pdf";
            var plikMuller = "IFT_Müller_Schmidt_Hans_" + muller.Guid + ".pdf";
            Assert.Equal(new[] { plikSmith, plikMuller }.OrderBy(n => n), Pliki(folder));
            Assert.Contains("Informacja IFT-1R (16)", Tekst(File.ReadAllBytes(Path.Combine(folder, plikSmith))));
            var tekst = Tekst(File.ReadAllBytes(Path.Combine(folder, plikMuller)));
            Assert.Contains("Informacja IFT-1R (15)", tekst);
            Assert.Contains("Müller - Schmidt Hans", tekst);
            Assert.Contains("Stary Adam błąd: Starsze wersje IFT - nie są obsługiwane", log);
        }

        [Fact]
        public void Bez_zatwierdzonych_i_bez_folderu_nic_nie_powstaje()
        {
            var sesja = Zaloguj();
            var bufor = Dodaj(sesja, new PIT11_29 { StatusEDeklaracji = StatusEDeklaracji.Bufor }, "Bufor Jan");
            var cx = Kontekst(sesja, RodzajePrmsDeklaracje.PIT, new PIT11[] { bufor });
            var folder = NowyFolder();

            // With only a buffered declaration selected, the export returns this message and
            // writes nothing.
            var wynik = (MessageBoxInformation)ExportPrintPIT.Export(cx, null, new PridarexGenPrintWorkerPrms(cx) { SciezkaDoFolderu = folder });
            Assert.Equal("Brak PITów do wydruku", wynik.Text);
            Assert.Empty(Directory.GetFiles(folder));

            var rmua = Dodaj(sesja, new RMUA { Zatwierdzona = true }, "Lis Ewa");
            cx = Kontekst(sesja, RodzajePrmsDeklaracje.IMIR, new RMUA[] { rmua });
            // No SciezkaDoFolderu is set here; Assert.Throws requires exactly Exception, so a
            // subclass thrown instead would fail the test.
            var blad = Assert.Throws<Exception>(() => ExportPrintIMIR.Export(cx, null, new PridarexGenPrintWorkerPrms(cx)));
            Assert.StartsWith("Nie wskazano ścieżki", blad.Message);
        }

        [Fact]
        public void Haslo_z_cechy_deklaracji_chroni_PDF()
        {
            var sesja = Zaloguj();
            // Points the setting named by nazwaSzablonPDF_HasloFeature at a string feature called
            // HasloPDF. With HasloPlikPdf on, that feature's value on the declaration is expected
            // to become the PDF password.
            PridarexGenPrintPIT.SetValueWithType(sesja, PridarexGenPrintPIT.nazwaSzablonPDF_HasloFeature, "HasloPDF", AttributeType._string);
            var pit = Dodaj(sesja, new PIT11_28 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Nowak Anna");
            pit.Features["HasloPDF"] = "Tajne123";
            var cx = Kontekst(sesja, RodzajePrmsDeklaracje.PIT, new PIT11[] { pit });
            var folder = NowyFolder();

            ExportPrintPIT.Export(cx, null, new PridarexGenPrintWorkerPrms(cx) { SciezkaDoFolderu = folder, HasloPlikPdf = true });

            var pdf = File.ReadAllBytes(Directory.GetFiles(folder).Single());
            // Opening with no password or a wrong one must fail with BadPasswordException, while
            // "Tajne123" opens the file and shows the name.
            Assert.Throws<BadPasswordException>(() => Tekst(pdf));
            Assert.Throws<BadPasswordException>(() => Tekst(pdf, "Inne"));
            Assert.Contains("Nowak Anna", Tekst(pdf, "Tajne123"));
        }

        [Fact]
        public void Licencja_stand_in_odmawia()
        {
            var sesja = Zaloguj();
            // Without BezLicencji the licence switch is on, as Zaloguj turns it back on after
            // installing templates. The test expects FunctionCommon to refuse even with an empty
            // selection.
            var cx = Kontekst(sesja, RodzajePrmsDeklaracje.PIT, new PIT11[0]);

            var blad = Assert.Throws<UnauthorizedAccessException>(() => ExportPrintTools.FunctionCommon(cx, RodzajePrmsDeklaracje.PIT));
            Assert.Contains("nie ma licencji", blad.Message);
        }
    }
}
