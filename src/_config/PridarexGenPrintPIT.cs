/*
 * Keeps the add-on's settings as typed attributes on the config leaf PRIDAREX/GeneratorWydrukPIT.
 * Each property reads its own attribute name and falls back to a static default when the node,
 * leaf, attribute or value is missing. SprawdzWersjeSzablonu runs at login and compares the stored
 * template version with defaultWersjaSzablonow. When the stored version is lower, it builds an
 * instance in a new session; that instance first runs the licence check, then copies eight
 * embedded report templates into the storage provider under SciezkaSzablonowRepx. The stored
 * version is raised only if none of those writes failed, and the new session is saved afterwards.
 */
using Soneta.Business;
using Soneta.Config;
using Soneta.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;


namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek._config
{
    /// <summary>
    /// Add-on settings stored in the config tree under PRIDAREX/GeneratorWydrukPIT. Building an
    /// instance runs the licence check.
    /// </summary>
    [CustomConfig]
    public class PridarexGenPrintPIT : ContextBase
    {
        /// <summary>
        /// Prefix joined to each default path by Path.Combine. Because it ends in a slash,
        /// defaultSzablonPIT_25 is written to "XtraReports/Wzorce
        /// użytkownika/deklaracje/pit11_25_em.repx.cs".
        /// </summary>
        public static string SciezkaSzablonowRepx = "XtraReports/Wzorce użytkownika/";
        /// <summary>
        /// Version of the templates embedded in this assembly. A database whose stored version is
        /// below it gets every template rewritten at the next login, so it has to be raised
        /// whenever an embedded template changes.
        /// </summary>
        public static int defaultWersjaSzablonow = 4;

        //parametry wersji szablonów
        private static string NodeConfigS = "PRIDAREX";
        /// <summary>
        /// Leaf under the NodeConfigS node; every attribute of this class lives on it.
        /// </summary>
        private static string LeafConfigS = "GeneratorWydrukPIT";

        /// <summary>
        /// Attribute names are public so UstawieniaEnova reads the same entries. Renaming one
        /// leaves values already stored under the old name unread.
        /// </summary>
        public static string nazwaWersjaSzablonow = "EFP_WersjaSzablonow";

        public static string nazwaSzablonPIT_25 = "EFP_SzablonPIT_25";
        public static string nazwaSzablonPIT_26 = "EFP_SzablonPIT_26";
        public static string nazwaSzablonPIT_27 = "EFP_SzablonPIT_27";
        public static string nazwaSzablonPIT_28 = "EFP_SzablonPIT_28";
        public static string nazwaSzablonPIT_29 = "EFP_SzablonPIT_29";
        public static string nazwaSzablonPIT_Folder = "EFP_SzablonPIT_Folder";
        public static string nazwaSzablonPIT_Podpis = "EFP_SzablonPIT_Podpis";
        public static string nazwaSzablonPIT_Haslo = "EFP_SzablonPIT_Haslo";
        public static string nazwaSzablonPIT_Use = "EFP_SzablonPIT_Use";


        public static string nazwaSzablonIMIR = "EFP_SzablonIFT";
        public static string nazwaSzablonIMIR_Folder = "EFP_SzablonIMIR_Folder";
        public static string nazwaSzablonIMIR_Podpis = "EFP_SzablonIMIR_Podpis";
        public static string nazwaSzablonIMIR_Haslo = "EFP_SzablonIMIR_Haslo";
        public static string nazwaSzablonIMIR_Use = "EFP_SzablonIMIR_Use";

        public static string nazwaSzablonIFT_15 = "EFP_SzablonIFT_15";
        public static string nazwaSzablonIFT_16 = "EFP_SzablonIFT_16";
        public static string nazwaSzablonIFT_Folder = "EFP_SzablonIFT_Folder";
        public static string nazwaSzablonIFT_Podpis = "EFP_SzablonIFT_Podpis";
        public static string nazwaSzablonIFT_Haslo = "EFP_SzablonIFT_Haslo";
        public static string nazwaSzablonIFT_Use = "EFP_SzablonIFT_Use";

        public static string nazwaSzablonPDF_HasloFeature = "EFP_SzablonPDF_Haslo";

        //ustawienia domyślne
        public static int defaultWersjaSzablonowC = 0;

        /// <summary>
        /// Default paths are relative to SciezkaSzablonowRepx and are the same targets the
        /// WczytajWydrukiDLL methods write to, so settings left untouched point at the freshly
        /// copied templates.
        /// </summary>
        public static string defaultSzablonPIT_25 = "deklaracje/pit11_25_em.repx.cs";
        public static string defaultSzablonPIT_26 = "deklaracje/pit11_26_em.repx.cs";
        public static string defaultSzablonPIT_27 = "deklaracje/pit11_27_em.repx.cs";
        public static string defaultSzablonPIT_28 = "deklaracje/pit11_28_em.repx.cs";
        public static string defaultSzablonPIT_29 = "deklaracje/pit11_29_em.repx.cs";
        public static string defaultSzablonPIT_Folder = "";
        public static bool defaultSzablonPIT_Podpis = false;
        public static bool defaultSzablonPIT_Haslo = false;
        public static bool defaultSzablonPIT_Use = true;
        public static string defaultSzablonIMIR = "deklaracje/imir_em.repx.cs";
        public static string defaultSzablonIMIR_Folder = "";
        public static bool defaultSzablonIMIR_Podpis = false;
        public static bool defaultSzablonIMIR_Haslo = false;
        public static bool defaultSzablonIMIR_Use = false;

        public static string defaultSzablonIFT_15 = "deklaracje/ift15_em.repx.cs";
        public static string defaultSzablonIFT_16 = "deklaracje/ift16_em.repx.cs";
        public static string defaultSzablonIFT_Folder = "";
        public static bool defaultSzablonIFT_Podpis = false;
        public static bool defaultSzablonIFT_Haslo = false;
        public static bool defaultSzablonIFT_Use = false;

        public static string defaultSzablonPDF_HasloFeature = "";

        public InfoCompilation info { get; set; }
        /// <summary>
        /// Set by any failed write in ZapiszWydrukDoBazy and never cleared, so a single failure
        /// blocks the version update for this instance.
        /// </summary>
        private bool bladZapisu = false;
        public PridarexGenPrintPIT(Context cx) : base(cx)
        {
            // The licence check runs before anything else, so every instance goes through it,
            // including the one built for the template update.
            _licence.LicenceAddons.CheckLicence(cx);
            info = new InfoCompilation();
        }




        #region Metody operujące na szablonach

        //wczytanie plików z DLLa
        public void WczytajWydrukiDLL()
        {
            WczytajWydrukiDLLPIT();
            WczytajWydrukiDLLIMIR();
            WczytajWydrukiDLLIFT();

            // The version is recorded only when every write succeeded, so a failed one is retried
            // at the next login.
            if (!bladZapisu)
                WersjaSzablonow = defaultWersjaSzablonow;
        }
        public void WczytajWydrukiDLLPIT()
        {
            // Each call pairs an embedded resource name with a configured default path. The
            // resource name has no deklaracje segment, but the target path does.
            ZapiszWydrukDoBazy("pit11_29_em.repx.cs", defaultSzablonPIT_29);
            ZapiszWydrukDoBazy("pit11_28_em.repx.cs", defaultSzablonPIT_28);
            ZapiszWydrukDoBazy("pit11_27_em.repx.cs", defaultSzablonPIT_27);
            ZapiszWydrukDoBazy("pit11_26_em.repx.cs", defaultSzablonPIT_26);
            ZapiszWydrukDoBazy("pit11_25_em.repx.cs", defaultSzablonPIT_25);
        }
        public void WczytajWydrukiDLLIMIR()
        {
            // The resource name carries an extra "imir." segment that the target path
            // "deklaracje/imir_em.repx.cs" lacks.
            ZapiszWydrukDoBazy("imir.imir_em.repx.cs", defaultSzablonIMIR);
        }
        public void WczytajWydrukiDLLIFT()
        {
            // Same pattern as the IMIR call: the "ift." segment exists only in the resource name.
            ZapiszWydrukDoBazy("ift.ift15_em.repx.cs", defaultSzablonIFT_15);
            ZapiszWydrukDoBazy("ift.ift16_em.repx.cs", defaultSzablonIFT_16);
        }
        //właściwy zapis do tabeli
        private bool ZapiszWydrukDoBazy(string fileName, string filePath)
        {
            // When the resource is missing, WczytajFileEmbeded returns null and the GetStream call
            // throws before the try block. bladZapisu then stays false and the exception goes to
            // the caller.
            NamedStream nm = WczytajFileEmbeded(fileName);
            StreamReader sr = new StreamReader(nm.GetStream());
            string repxFile = sr.ReadToEnd();

            string sciezka = Path.Combine(SciezkaSzablonowRepx, filePath);
            try
            {
                var sp = base.Session.Login.StorageProvider;
                // Picks the storage context by its name. If none is called "Wszyscy operatorzy",
                // storageContext stays null and GetStreamWriter receives null.
                IEnumerable<IStorageContext> contexts = sp.GetContexts(false);
                IStorageContext storageContext = null;
                foreach (IStorageContext context in contexts)
                {
                    if (context.Name == "Wszyscy operatorzy")
                    {
                        storageContext = context;
                        break;
                    }
                }

                Stream s = sp.GetStreamWriter(sciezka, storageContext);
                // Disposing the writer flushes the text and closes s, so the stored template is
                // complete once the block ends.
                using (StreamWriter sw = new StreamWriter(s))
                {
                    sw.Write(repxFile);
                }
            }
            catch (Exception)
            {
                // Any failure during the context lookup or the write is recorded in bladZapisu.
                // The WczytajWydrukiDLL methods ignore the returned bool, so the flag is the only
                // trace of the failure.
                bladZapisu = true;
                return false;
            }

            return true;
        }

        //metoda aktualizująca wszystkie szablony
        public static void SprawdzWersjeSzablonu(Session session)
        {
            // Static read through the given session. A database without the attribute yields
            // defaultWersjaSzablonowC (0), which is below 4 and triggers the update. A stored 3
            // updates, while a stored 4 or higher does nothing.
            int version = GetValue<int>(session, nazwaWersjaSzablonow, defaultWersjaSzablonowC);
            bool aktualizuj = false;

            if (version < defaultWersjaSzablonow) aktualizuj = true;
            if (aktualizuj)
            {
                //do aktualizacji używamy oddzielnej sesji i automatu - ma to związek z działaniem CustomConfiga
                using (var sessAktualizacjaSzablonow = session.Login.CreateSession(false, true))
                {
                    // The cloned context binds the instance built from it to the new session, so
                    // its config reads and writes go through that session.
                    Context cxSesja = Context.Empty.Clone(sessAktualizacjaSzablonow);

                    AktualizujSzablony(cxSesja);
                    // Reached only after AktualizujSzablony returns; if it throws, the using block
                    // disposes the session without this Save.
                    sessAktualizacjaSzablonow.Save();
                }
            }
        }

        //wczytanie strumienia do konfiguracji
        private static void AktualizujSzablony(Context cx)
        {
            // Constructing the instance also runs the licence check done in the constructor.
            PridarexGenPrintPIT pridarexWydruk = new PridarexGenPrintPIT(cx);
            pridarexWydruk.WczytajWydrukiDLL();
        }
        //wczytanie pliku z dll
        private NamedStream WczytajFileEmbeded(string fileName)
        {
            // The resource is looked up in the executing assembly, the add-on itself, under this
            // namespace prefix plus "Wydruki." plus fileName.
            var curAssembly = Assembly.GetExecutingAssembly();
            var resourceName = "enova365.Pridarex.GeneratorWydrukPIT._dodatek.Wydruki." + fileName;
            using (var stream = curAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                // The resource is copied into an array sized by stream.Length, so the returned
                // NamedStream does not depend on the resource stream disposed here.
                var outputBytes = new byte[stream.Length];
                stream.Read(outputBytes, 0, outputBytes.Length);
                return new NamedStream(resourceName, outputBytes);
            }
        }
        #endregion

        #region Wersja szablonu
        /// <summary>
        /// Shows the stored version, while WersjaSzablonuDisplayDLL shows the embedded one; a lower
        /// stored number means an update is still pending.
        /// </summary>
        public string WersjaSzablonuDisplay => "szablony v:" + WersjaSzablonow.ToString();
        public string WersjaSzablonuDisplayDLL => "szablony DLL v: " + defaultWersjaSzablonow.ToString();
        public int WersjaSzablonow
        {
            get
            {
                // Returns 0 when nothing is stored. The setter writes through SetValueWithType as
                // _int and replaces an attribute stored with another type.
                return GetValue(nazwaWersjaSzablonow, defaultWersjaSzablonowC);
            }
            set
            {
                SetValue(nazwaWersjaSzablonow, value, AttributeType._int);
            }
        }
        /// <summary>
        /// Feature hasła do pliku PDF
        /// </summary>
        public string SzablonPDF_HasloFeature
        {
            get
            {
                return GetValue(nazwaSzablonPDF_HasloFeature, defaultSzablonPDF_HasloFeature);
            }
            set
            {
                SetValue(nazwaSzablonPDF_HasloFeature, value, AttributeType._string);
            }
        }
        #endregion

        #region Szablony PIT
        /// <summary>
        /// Every property in the three template regions follows one pattern. The getter reads its
        /// own attribute name with its default, and the setter writes it with a fixed
        /// AttributeType, recreating the attribute when the stored type differs.
        /// </summary>
        public string SzablonPIT_Folder
        {
            get
            {
                return GetValue(nazwaSzablonPIT_Folder, defaultSzablonPIT_Folder);
            }
            set
            {
                SetValue(nazwaSzablonPIT_Folder, value, AttributeType._string);
            }
        }
        public bool SzablonPIT_Podpis
        {
            get
            {
                return GetValue(nazwaSzablonPIT_Podpis, defaultSzablonPIT_Podpis);
            }
            set
            {
                SetValue(nazwaSzablonPIT_Podpis, value, AttributeType._boolean);
            }
        }
        public bool SzablonPIT_Haslo
        {
            get
            {
                return GetValue(nazwaSzablonPIT_Haslo, defaultSzablonPIT_Haslo);
            }
            set
            {
                SetValue(nazwaSzablonPIT_Haslo, value, AttributeType._boolean);
            }
        }
        public bool SzablonPIT_Use
        {
            get
            {
                return GetValue(nazwaSzablonPIT_Use, defaultSzablonPIT_Use);
            }
            set
            {
                SetValue(nazwaSzablonPIT_Use, value, AttributeType._boolean);
            }
        }
        public string SzablonPIT_25
        {
            get
            {
                return GetValue(nazwaSzablonPIT_25, defaultSzablonPIT_25);
            }
            set
            {
                SetValue(nazwaSzablonPIT_25, value, AttributeType._string);
            }
        }
        public string SzablonPIT_26
        {
            get
            {
                return GetValue(nazwaSzablonPIT_26, defaultSzablonPIT_26);
            }
            set
            {
                SetValue(nazwaSzablonPIT_26, value, AttributeType._string);
            }
        }
        public string SzablonPIT_27
        {
            get
            {
                return GetValue(nazwaSzablonPIT_27, defaultSzablonPIT_27);
            }
            set
            {
                SetValue(nazwaSzablonPIT_27, value, AttributeType._string);
            }
        }
        public string SzablonPIT_28
        {
            get
            {
                return GetValue(nazwaSzablonPIT_28, defaultSzablonPIT_28);
            }
            set
            {
                SetValue(nazwaSzablonPIT_28, value, AttributeType._string);
            }
        }
        public string SzablonPIT_29
        {
            get
            {
                return GetValue(nazwaSzablonPIT_29, defaultSzablonPIT_29);
            }
            set
            {
                SetValue(nazwaSzablonPIT_29, value, AttributeType._string);
            }
        }
        #endregion

        #region Szablony IMIR
        public string SzablonIMIR
        {
            get
            {
                return GetValue(nazwaSzablonIMIR, defaultSzablonIMIR);
            }
            set
            {
                SetValue(nazwaSzablonIMIR, value, AttributeType._string);
            }
        }
        public string SzablonIMIR_Folder
        {
            get
            {
                return GetValue(nazwaSzablonIMIR_Folder, defaultSzablonIMIR_Folder);
            }
            set
            {
                SetValue(nazwaSzablonIMIR_Folder, value, AttributeType._string);
            }
        }
        public bool SzablonIMIR_Podpis
        {
            get
            {
                return GetValue(nazwaSzablonIMIR_Podpis, defaultSzablonIMIR_Podpis);
            }
            set
            {
                SetValue(nazwaSzablonIMIR_Podpis, value, AttributeType._boolean);
            }
        }
        public bool SzablonIMIR_Haslo
        {
            get
            {
                return GetValue(nazwaSzablonIMIR_Haslo, defaultSzablonIMIR_Haslo);
            }
            set
            {
                SetValue(nazwaSzablonIMIR_Haslo, value, AttributeType._boolean);
            }
        }
        /// <summary>
        /// Defaults to false, like SzablonIFT_Use, while SzablonPIT_Use defaults to true.
        /// </summary>
        public bool SzablonIMIR_Use
        {
            get
            {
                return GetValue(nazwaSzablonIMIR_Use, defaultSzablonIMIR_Use);
            }
            set
            {
                SetValue(nazwaSzablonIMIR_Use, value, AttributeType._boolean);
            }
        }
        #endregion

        #region Szablony IFT
        public string SzablonIFT_15
        {
            get
            {
                return GetValue(nazwaSzablonIFT_15, defaultSzablonIFT_15);
            }
            set
            {
                SetValue(nazwaSzablonIFT_15, value, AttributeType._string);
            }
        }
        public string SzablonIFT_16
        {
            get
            {
                return GetValue(nazwaSzablonIFT_16, defaultSzablonIFT_16);
            }
            set
            {
                SetValue(nazwaSzablonIFT_16, value, AttributeType._string);
            }
        }
        public string SzablonIFT_Folder
        {
            get
            {
                return GetValue(nazwaSzablonIFT_Folder, defaultSzablonIFT_Folder);
            }
            set
            {
                SetValue(nazwaSzablonIFT_Folder, value, AttributeType._string);
            }
        }
        public bool SzablonIFT_Podpis
        {
            get
            {
                return GetValue(nazwaSzablonIFT_Podpis, defaultSzablonIFT_Podpis);
            }
            set
            {
                SetValue(nazwaSzablonIFT_Podpis, value, AttributeType._boolean);
            }
        }
        public bool SzablonIFT_Haslo
        {
            get
            {
                return GetValue(nazwaSzablonIFT_Haslo, defaultSzablonIFT_Haslo);
            }
            set
            {
                SetValue(nazwaSzablonIFT_Haslo, value, AttributeType._boolean);
            }
        }
        /// <summary>
        /// Defaults to false, so IFT output stays off until it is switched on.
        /// </summary>
        public bool SzablonIFT_Use
        {
            get
            {
                return GetValue(nazwaSzablonIFT_Use, defaultSzablonIFT_Use);
            }
            set
            {
                SetValue(nazwaSzablonIFT_Use, value, AttributeType._boolean);
            }
        }
        #endregion

        #region CustomOption - metody get set
        /// <summary>
        /// Both S-suffixed helpers forward in exactly the same way as SetValue and GetValue below.
        /// </summary>
        private void SetValueS<T>(string name, T value, AttributeType type)
        {
            SetValueWithType(Session, name, value, type);
        }
        private T GetValueS<T>(string name, T def)
        {
            return GetValue(Session, name, def);
        }

        /// <summary>
        /// Forwards to SetValueWithType rather than the static SetValue overload, so every property
        /// write gets the type check.
        /// </summary>
        private void SetValue<T>(string name, T value, AttributeType type)
        {
            SetValueWithType(Session, name, value, type);
        }
        /// <summary>
        /// Resolves to the static three-argument GetValue, using this instance's Session.
        /// </summary>
        private T GetValue<T>(string name, T def)
        {
            return GetValue(Session, name, def);
        }

        /// <summary>
        /// Creates the PRIDAREX node and the GeneratorWydrukPIT leaf when absent. Unlike
        /// SetValueWithType, it never checks the stored attribute type.
        /// </summary>
        public static void SetValue<T>(Session session, string name, T value, AttributeType type)
        {
            using (ITransaction tr = session.Logout(true))
            {
                CfgManager cm = new CfgManager(session);
                // The ?? operands add the node and the leaf only when FindSubNode finds none, so
                // later calls reuse them.
                CfgNode node = cm.Root.FindSubNode(NodeConfigS, false) ?? cm.Root.AddNode(NodeConfigS, CfgNodeType.Node);
                CfgNode leaf = node.FindSubNode(LeafConfigS, false) ?? node.AddNode(LeafConfigS, CfgNodeType.Leaf);
                CfgAttribute attr = leaf.FindAttribute(name, false);
                if (attr == null) leaf.AddAttribute(name, type, value);
                else attr.Value = value;
                tr.CommitUI();
            }
        }
        public static void SetValueWithType<T>(Session session, string name, T value, AttributeType type)
        {
            using (ITransaction tr = session.Logout(true))
            {
                CfgManager cm = new CfgManager(session);
                CfgNode node = cm.Root.FindSubNode(NodeConfigS, false) ?? cm.Root.AddNode(NodeConfigS, CfgNodeType.Node);
                CfgNode leaf = node.FindSubNode(LeafConfigS, false) ?? node.AddNode(LeafConfigS, CfgNodeType.Leaf);
                CfgAttribute attr = leaf.FindAttribute(name, false);
                if (attr == null) leaf.AddAttribute(name, type, value);
                else
                {
                    // A type mismatch replaces the attribute: a value stored as _string and now
                    // written as _int is deleted and added again rather than assigned.
                    if (attr.Type != type)
                    {
                        attr.Delete();
                        leaf.AddAttribute(name, type, value);
                    }
                    else
                    {
                        attr.Value = value;
                    }
                }
                tr.CommitUI();
            }
        }
        /// <summary>
        /// Returns def at the first missing step: no node, no leaf, no attribute, or a null value.
        /// </summary>
        public static T GetValue<T>(Session session, string name, T def)
        {
            CfgManager cm = new CfgManager(session);
            CfgNode node = cm.Root.FindSubNode(NodeConfigS, false);
            if (node == null)
                return def;
            CfgNode leaf = node.FindSubNode(LeafConfigS, false);
            if (leaf == null)
                return def;
            CfgAttribute attr = leaf.FindAttribute(name, false);
            if (attr == null)
                return def;
            if (attr.Value == null)
                return def;
            // This is a direct cast, so a stored value whose runtime type is not T, such as a
            // boolean read with T = int, throws InvalidCastException instead of returning def.
            return (T)attr.Value;
        }
        #endregion

    }
    public class InfoCompilation
    {
        /// <summary>
        /// Uses the long form of the build date, with the "Aktualizacja: " prefix.
        /// </summary>
        public string Aktualizacja => PobierzDateKompilacji();
        public string Opis => PobierzOpis();
        public string Copyright => PobierzCopyright();
        private string PobierzDateKompilacji() => ToolsVersion.PobierzDateKompilacji();
        private string PobierzOpis() => "Menedżer dodatku";
        /// <summary>
        /// The year is taken from the clock at each read, unlike the fixed text returned by
        /// ToolsVersion.PobierzCopyrigth.
        /// </summary>
        private string PobierzCopyright() => string.Format("created by PRIDAREX Copyright Ⓒ {0}", DateTime.Now.Year);
    }
}
