using enova365.Pridarex.GeneratorWydrukPIT._dodatek;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._licence;
using iTextSharp.text.pdf;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Deklaracje;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

// The licence switch is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Pomocnik
    {
        static Pomocnik()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Runs the action with the add-in's licencjonowanie switch off, and turns it back on after.
        /// </summary>
        public static void BezLicencji(Action akcja)
        {
            var przelacznik = typeof(LicenceAddons).GetField("licencjonowanie", BindingFlags.NonPublic | BindingFlags.Static);
            przelacznik.SetValue(null, false);
            try
            {
                akcja();
            }
            finally
            {
                przelacznik.SetValue(null, true);
            }
        }

        /// <summary>
        /// A new login with the templates installed the way the add-in installs them.
        /// </summary>
        public static Session Zaloguj()
        {
            var login = new Login();
            BezLicencji(() => PridarexGenPrintPIT.SprawdzWersjeSzablonu(login.CreateSession(false, true)));
            return login.CreateSession(false, false);
        }

        public static T Dodaj<T>(Session sesja, T deklaracja, string podmiot) where T : Deklaracja
        {
            deklaracja.Podmiot.NazwaFormatowana = podmiot;
            DeklaracjeModule.GetInstance(sesja).Deklaracje.AddRow(deklaracja);
            return deklaracja;
        }

        /// <summary>
        /// The context as the host puts it: the session, the declaration kind and the selection.
        /// </summary>
        public static Context Kontekst(Session sesja, RodzajePrmsDeklaracje rodzaj, object zaznaczone)
        {
            var cx = Context.Empty.Clone(sesja);
            cx.Set(rodzaj);
            cx.Set(zaznaczone);
            return cx;
        }

        public static string NowyFolder() => Directory.CreateTempSubdirectory("wydruki").FullName;

        public static PdfReader Otworz(byte[] pdf, string haslo = null)
        {
            return haslo == null ? new PdfReader(pdf) : new PdfReader(pdf, iTextSharp.text.DocWriter.GetIsoBytes(haslo));
        }

        /// <summary>
        /// The text drawn on the PDF's pages (Cp1250, as the report is printed), brackets unescaped.
        /// </summary>
        public static string Tekst(byte[] pdf, string haslo = null)
        {
            var reader = Otworz(pdf, haslo);
            var tekst = new StringBuilder();
            for (int i = 1; i <= reader.NumberOfPages; i++)
                tekst.Append(Encoding.GetEncoding(1250).GetString(reader.GetPageContent(i)));
            return tekst.Replace("\\(", "(").Replace("\\)", ")").ToString();
        }

        /// <summary>
        /// Runs the action and gives what it wrote to the console, where the host's Log writes.
        /// </summary>
        public static string Konsola(Action akcja)
        {
            var dawne = Console.Out;
            var zapis = new StringWriter();
            Console.SetOut(zapis);
            try
            {
                akcja();
            }
            finally
            {
                Console.SetOut(dawne);
            }
            return zapis.ToString();
        }
    }
}
