/*
 * Takes a read-only snapshot of the add-on settings for one session. The constructor reads the PDF
 * password feature and then one group each for PIT, IMIR and IFT through the static
 * PridarexGenPrintPIT.GetValue. Each group adds its template paths to the folder, signature,
 * password and use flags it shares through CommonOption_c. Only static methods are called, so no
 * licence check runs here. Nothing writes back to the config, and values read once do not follow
 * later changes.
 */
using Soneta.Business;
using Cfg = Soneta.Config;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek._config
{
    public class UstawieniaEnova
    {
        /// <summary>
        /// Feature hasła do pliku PDF
        /// </summary>
        public string SzablonPDF_HasloFeature { get; private set; }

        /// <summary>
        /// Each group is built once in the constructor and has a private setter, so callers cannot
        /// swap a group for another.
        /// </summary>
        public PIT_c PIT { get; private set; }
        public IMIR_c IMIR { get; private set; }
        public IFT_c IFT { get; private set; }

        public UstawieniaEnova(Session session)
        {
            // Uses the same keys and defaults as PridarexGenPrintPIT, so both classes read
            // identical values.
            SzablonPDF_HasloFeature = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonPDF_HasloFeature, PridarexGenPrintPIT.defaultSzablonPDF_HasloFeature);
            // A missing node, leaf or attribute yields the default, so a fresh database gives PIT
            // output on and IMIR and IFT output off.
            PIT = new PIT_c(session);
            IMIR = new IMIR_c(session);
            IFT = new IFT_c(session);
        }


        /// <summary>
        /// Five template paths, one per key. Each defaults to the matching deklaracje path that the
        /// template update writes.
        /// </summary>
        public class PIT_c : CommonOption_c
        {
            public PIT_c(Session session)
            {
                SzablonWydrukuPIT_25 = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonPIT_25, PridarexGenPrintPIT.defaultSzablonPIT_25);
                SzablonWydrukuPIT_26 = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonPIT_26, PridarexGenPrintPIT.defaultSzablonPIT_26);
                SzablonWydrukuPIT_27 = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonPIT_27, PridarexGenPrintPIT.defaultSzablonPIT_27);
                SzablonWydrukuPIT_28 = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonPIT_28, PridarexGenPrintPIT.defaultSzablonPIT_28);

                SzablonWydrukuPIT_29 = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonPIT_29, PridarexGenPrintPIT.defaultSzablonPIT_29);
                Szablon_Folder = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonPIT_Folder, PridarexGenPrintPIT.defaultSzablonPIT_Folder);
                // GetValue<bool> casts the stored value directly, so an attribute holding a
                // non-boolean value makes this constructor throw.
                Szablon_Podpis = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonPIT_Podpis, PridarexGenPrintPIT.defaultSzablonPIT_Podpis);
                Szablon_Haslo = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonPIT_Haslo, PridarexGenPrintPIT.defaultSzablonPIT_Haslo);
                Szablon_Use = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonPIT_Use, PridarexGenPrintPIT.defaultSzablonPIT_Use);
            }

            public string SzablonWydrukuPIT_25 { get; private set; }
            public string SzablonWydrukuPIT_26 { get; private set; }
            public string SzablonWydrukuPIT_27 { get; private set; }
            public string SzablonWydrukuPIT_28 { get; private set; }
            public string SzablonWydrukuPIT_29 { get; private set; }
        }

        /// <summary>
        /// One template path plus the shared options.
        /// </summary>
        public class IMIR_c : CommonOption_c
        {
            public IMIR_c(Session session)
            {
                SzablonWydrukuIMIR = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonIMIR, PridarexGenPrintPIT.defaultSzablonIMIR);

                Szablon_Folder = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonIMIR_Folder, PridarexGenPrintPIT.defaultSzablonIMIR_Folder);
                Szablon_Podpis = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonIMIR_Podpis, PridarexGenPrintPIT.defaultSzablonIMIR_Podpis);
                Szablon_Haslo = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonIMIR_Haslo, PridarexGenPrintPIT.defaultSzablonIMIR_Haslo);
                Szablon_Use = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonIMIR_Use, PridarexGenPrintPIT.defaultSzablonIMIR_Use);
            }

            public string SzablonWydrukuIMIR { get; private set; }
        }

        /// <summary>
        /// Two template paths, for 15 and 16, plus the shared options.
        /// </summary>
        public class IFT_c : CommonOption_c
        {
            public IFT_c(Session session)
            {
                SzablonWydrukuIFT_15 = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonIFT_15, PridarexGenPrintPIT.defaultSzablonIFT_15);
                SzablonWydrukuIFT_16 = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonIFT_16, PridarexGenPrintPIT.defaultSzablonIFT_16);
                Szablon_Folder = PridarexGenPrintPIT.GetValue<string>(session, PridarexGenPrintPIT.nazwaSzablonIFT_Folder, PridarexGenPrintPIT.defaultSzablonIFT_Folder);
                Szablon_Podpis = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonIFT_Podpis, PridarexGenPrintPIT.defaultSzablonIFT_Podpis);
                Szablon_Haslo = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonIFT_Haslo, PridarexGenPrintPIT.defaultSzablonIFT_Haslo);
                Szablon_Use = PridarexGenPrintPIT.GetValue<bool>(session, PridarexGenPrintPIT.nazwaSzablonIFT_Use, PridarexGenPrintPIT.defaultSzablonIFT_Use);
            }

            public string SzablonWydrukuIFT_15 { get; private set; }
            public string SzablonWydrukuIFT_16 { get; private set; }
        }

        /// <summary>
        /// The options shared by all three groups. Unlike the template paths they have public
        /// setters, but assigning one changes only this snapshot, not the stored config.
        /// </summary>
        public class CommonOption_c
        {
            public string Szablon_Folder { get; set; }
            public bool Szablon_Podpis { get; set; }
            public bool Szablon_Haslo { get; set; }
            public bool Szablon_Use { get; set; }
        }
    }
}
