/*
 * Checks that exporting approved PIT-11 declarations with mail sending on gives each declaration
 * one attached PDF and delivers it. The test loads the mailer assembly and clears the folder it
 * reads sent files from. It then runs the export twice and checks each attachment name and the
 * person's name inside the delivered PDF.
 */
using enova365.Pridarex.GeneratorWydrukPIT._dodatek;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker;
using Soneta.Deklaracje;
using Soneta.Deklaracje.PIT;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static Tests.Pomocnik;

namespace Tests
{
    public class MailerTesty
    {
        [Fact]
        public void Wysylka_dolacza_PDF_do_deklaracji_i_wysyla_je()
        {
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, Tools.MailerDLLname + ".dll"));
            var skrzynka = Path.Combine(Path.GetTempPath(), Tools.MailerDLLname);
            // Files left from an earlier run would otherwise let the file reads below pass.
            if (Directory.Exists(skrzynka)) Directory.Delete(skrzynka, true);
            var sesja = Zaloguj();
            var nowak = Dodaj(sesja, new PIT11_29 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Nowak Anna");
            var lis = Dodaj(sesja, new PIT11_28 { StatusEDeklaracji = StatusEDeklaracji.Zatwierdzona }, "Lis Ewa");
            var cx = Kontekst(sesja, RodzajePrmsDeklaracje.PIT, new PIT11[] { nowak, lis });
            var folder = NowyFolder();

            string log = null;
            // Two runs check that a repeated send still leaves one attachment, as Single() below
            // demands; log keeps only the second run's output.
            for (int i = 0; i < 2; i++)
                log = Konsola(() => ExportPrintPIT.Export(cx, null, new PridarexGenPrintWorkerPrms(cx) { SciezkaDoFolderu = folder, WyslijDeklaracjeMail = true }));

            foreach (var deklaracja in new Deklaracja[] { nowak, lis })
            {
                var nazwa = "erp_pdf_doWyslania_PIT_" + Tools.FormatujNazwePlik(deklaracja.Podmiot.NazwaFormatowana) + "_" + deklaracja.Guid + ".pdf";
                Assert.Equal(nazwa, deklaracja.Attachments.Single().Name);
                Assert.Contains(deklaracja.Podmiot.NazwaFormatowana, Tekst(File.ReadAllBytes(Path.Combine(skrzynka, nazwa))));
            }
            // "Lis Ewa" becomes "Lis_Ewa" in the file name, so this looks for a send line for that
            // person.
            Assert.Contains("Wysłano: erp_pdf_doWyslania_PIT_Lis_Ewa_", log);
            Assert.DoesNotContain("Komunikat:", log);
        }
    }
}
