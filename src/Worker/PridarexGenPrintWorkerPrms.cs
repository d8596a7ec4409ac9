/*
 * Holds the options of one declaration print run, namely the output folder and the sign, password
 * and mail switches, and fills the first three from the saved settings of the declaration kind
 * found in the context when constructed.
 */
using Soneta.Business;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    public class PridarexGenPrintWorkerPrms : ContextBase
    {
        public Log logExp = new Log("LogWydrukDeklaracjiPRIDAREX");
        public string SciezkaDoFolderu { get; set; } = "";
        public bool PodpiszPlikPdf { get; set; } = false;
        public bool HasloPlikPdf { get; set; } = false;
        public bool WyslijDeklaracjeMail { get; set; } = false;

        public PridarexGenPrintWorkerPrms(Context cx) : base(cx)
        {
            PrzypiszDefaultConfig(cx);
        }

        private void PrzypiszDefaultConfig(Context cx)
        {
            UstawieniaEnova ustawienie = new UstawieniaEnova(cx.Session);
            // The kind is read from the context, so it must be placed there before this object is
            // built; a kind other than PIT, IMIR or IFT leaves the defaults of an empty folder and
            // all switches off.
            var rodzaj = (RodzajePrmsDeklaracje)cx[typeof(RodzajePrmsDeklaracje)];
            if (rodzaj == RodzajePrmsDeklaracje.PIT)
            {
                PodpiszPlikPdf = ustawienie.PIT.Szablon_Podpis;
                SciezkaDoFolderu = ustawienie.PIT.Szablon_Folder;
                HasloPlikPdf = ustawienie.PIT.Szablon_Haslo;
            }
            else if (rodzaj == RodzajePrmsDeklaracje.IMIR)
            {
                PodpiszPlikPdf = ustawienie.IMIR.Szablon_Podpis;
                SciezkaDoFolderu = ustawienie.IMIR.Szablon_Folder;
                HasloPlikPdf = ustawienie.IMIR.Szablon_Haslo;
            }
            else if (rodzaj == RodzajePrmsDeklaracje.IFT)
            {
                PodpiszPlikPdf = ustawienie.IFT.Szablon_Podpis;
                SciezkaDoFolderu = ustawienie.IFT.Szablon_Folder;
                HasloPlikPdf = ustawienie.IFT.Szablon_Haslo;
            }
        }

        public bool SprawdzCzyJestMailer
        {
            // Returns true when Tools.DLL_Mailer is null.
            get { return Tools.DLL_Mailer == null; }
        }
    }    
}
