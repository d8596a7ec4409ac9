// The start: a short console program that does the host platform's part through the stand-ins. It
// loads the add-in and the Mailer stand-in, logs in, shows the settings page and the actions of one
// list, and answers them as the user would, from the JSON file named on the command line.
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.UI;
using Soneta.Config;
using Soneta.Deklaracje;
using Soneta.Deklaracje.PIT;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Example
{
    /// <summary>
    /// Shape of the JSON file named on the command line; System.Text.Json matches property names
    /// case-sensitively by default, so keys in the file must be spelled exactly as here.
    /// </summary>
    class Dane
    {
        public List<DaneDeklaracji> Deklaracje { get; set; } = new List<DaneDeklaracji>();
        /// <summary>
        /// Property name to JSON value for every settings class; when the file has no such key it
        /// stays null and the settings step is skipped.
        /// </summary>
        public Dictionary<string, JsonElement> Konfiguracja { get; set; }
        /// <summary>
        /// Goes into the UILocation; the add-in's tests show each action is visible only in its own
        /// folder, e.g. "KadryIPlace/DeklaracjePIT/PIT11".
        /// </summary>
        public string Folder { get; set; }
        /// <summary>
        /// Values for the parameter form an action opens; keys left out keep whatever the parameter
        /// class set itself.
        /// </summary>
        public Dictionary<string, JsonElement> Parametry { get; set; } = new Dictionary<string, JsonElement>();
    }

    class DaneDeklaracji
    {
        /// <summary>
        /// Simple class name such as "PIT11_26"; it must match exactly one type, because Single is
        /// used below.
        /// </summary>
        public string Typ { get; set; }
        public string Podmiot { get; set; }
        /// <summary>
        /// PIT11 types get StatusEDeklaracji Zatwierdzona or Bufor from it; other types get their
        /// own Zatwierdzona bool.
        /// </summary>
        public bool Zatwierdzona { get; set; }
        public Dictionary<string, string> Cechy { get; set; } = new Dictionary<string, string>();
    }

    class Program
    {
        /// <summary>
        /// Static, so that Wykonaj can reach Parametry without it being passed through each call.
        /// </summary>
        static Dane dane;

        static int Main(string[] args)
        {
            // Any argument count other than one prints the usage line and exits with code 1.
            if (args.Length != 1)
            {
                Console.WriteLine("Użycie: dotnet run --project example -- example/dane.json");
                return 1;
            }
            dane = JsonSerializer.Deserialize<Dane>(File.ReadAllText(args[0]));
            // Sends Trace output to the console, so it appears among the printed steps.
            Trace.Listeners.Add(new ConsoleTraceListener());

            // Both assemblies are loaded from the program's own output folder by file name; if
            // either DLL is missing, this throws before any other step runs.
            var dodatki = new[] { "enova365.Pridarex.GeneratorWydrukPIT", "PRIDAREX.enova365.Mailer" }
                .Select(n => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, n + ".dll"))).ToArray();

            var login = new Login();
            // Plays the host's login: every ILoginListener registered by a ServiceAttribute in
            // either assembly gets a fresh instance and AfterLogin.
            foreach (var usluga in dodatki.SelectMany(a => a.GetCustomAttributes<ServiceAttribute>()).Where(u => u.ServiceType == typeof(ILoginListener)))
                ((ILoginListener)Activator.CreateInstance(usluga.ImplementationType)).AfterLogin(login);
            // The stub ignores both flags; this one session holds the rows and serves every list
            // action.
            var sesja = login.CreateSession(false, false);

            var wiersze = new List<Deklaracja>();
            foreach (var d in dane.Deklaracje)
            {
                // Searches every type of the Deklaracje assembly by simple name.
                var typ = typeof(Deklaracja).Assembly.GetTypes().Single(t => t.Name == d.Typ);
                var wiersz = (Deklaracja)Activator.CreateInstance(typ);
                wiersz.Podmiot.NazwaFormatowana = d.Podmiot;
                // PIT11 and its subclasses carry the status enum, while IFT1R and RMUA have a bool
                // Zatwierdzona, which is set by reflection.
                if (wiersz is PIT11 pit) pit.StatusEDeklaracji = d.Zatwierdzona ? StatusEDeklaracji.Zatwierdzona : StatusEDeklaracji.Bufor;
                else typ.GetProperty("Zatwierdzona").SetValue(wiersz, d.Zatwierdzona);
                // Values stay strings; Cechy.GetString reads them back through Convert.ToString.
                foreach (var cecha in d.Cechy) wiersz.Features[cecha.Key] = cecha.Value;
                // AddRow links the row to the login, which its Attachments lookup later searches.
                DeklaracjeModule.GetInstance(sesja).Deklaracje.AddRow(wiersz);
                wiersze.Add(wiersz);
            }

            if (dane.Konfiguracja != null)
            {
                // Every type in either assembly marked CustomConfig is built as a settings page
                // from a Context and filled from Konfiguracja.
                foreach (var typ in dodatki.SelectMany(a => a.GetTypes()).Where(t => t.GetCustomAttribute<CustomConfigAttribute>() != null))
                {
                    Console.WriteLine("Ustawienia: " + typ.Name);
                    Wykonaj(() =>
                    {
                        var sesjaKonfiguracji = login.CreateSession(false, true);
                        var konfiguracja = Activator.CreateInstance(typ, Context.Empty.Clone(sesjaKonfiguracji));
                        // The tests show that setting these properties already writes them into
                        // the login's config tree, so Save has nothing more to do here.
                        Ustaw(konfiguracja, dane.Konfiguracja);
                        sesjaKonfiguracji.Save();
                        foreach (var p in typ.GetProperties())
                            Console.WriteLine("  " + p.Name + " = " + p.GetValue(konfiguracja));
                        // Null gives Wykonaj nothing to show.
                        return null;
                    });
                }
            }

            Console.WriteLine("Lista: " + dane.Folder);
            foreach (var worker in dodatki.SelectMany(a => a.GetCustomAttributes<WorkerAttribute>()))
            {
                // Each created row whose type is DataType or derives from it, e.g. PIT11_26 rows
                // for the PIT11 worker.
                var zaznaczone = wiersze.Where(worker.DataType.IsInstanceOfType).ToArray();
                // A typed array such as PIT11[] is needed because Context.Set keys by run-time
                // type; an object[] would sit under the wrong key.
                var selekcja = Array.CreateInstance(worker.DataType, zaznaczone.Length);
                Array.Copy(zaznaczone, selekcja, zaznaczone.Length);
                // A fresh context per worker, so one list's selection and folder do not reach the
                // next.
                var cx = Context.Empty.Clone(sesja);
                cx.Set(new UILocation { FolderNormalizedPath = dane.Folder });
                cx.Set(selekcja);

                var obiekt = Activator.CreateInstance(worker.WorkerType);
                foreach (var p in worker.WorkerType.GetProperties().Where(p => p.GetCustomAttribute<ContextAttribute>() != null))
                    p.SetValue(obiekt, cx);
                // GetMethods also returns inherited and plain methods; only those with
                // ActionAttribute run.
                foreach (var metoda in worker.WorkerType.GetMethods())
                {
                    var akcja = metoda.GetCustomAttribute<ActionAttribute>();
                    // An optional static IsVisible plus the method name, taking a Context and
                    // returning bool; when it returns false the action is skipped, as the host
                    // would hide it.
                    var widocznosc = worker.WorkerType.GetMethod("IsVisible" + metoda.Name);
                    if (akcja == null || (widocznosc != null && !(bool)widocznosc.Invoke(null, new object[] { cx })))
                        continue;
                    Console.WriteLine("Akcja: " + akcja.Caption);
                    // Exceptions from Invoke arrive wrapped in TargetInvocationException, which
                    // Wykonaj unwraps.
                    Wykonaj(() => metoda.Invoke(obiekt, new object[] { cx }));
                }
            }
            // Returns 0 even after printed errors, because Wykonaj catches them all.
            return 0;
        }

        /// <summary>
        /// Runs what the user started and answers as the host does: a parameter form is filled from
        /// "Parametry" and accepted, a message is printed, and so is an exception's message.
        /// </summary>
        static void Wykonaj(Func<object> akcja)
        {
            try
            {
                var wynik = akcja();
                // An action may answer with a form; the form is filled, and its Accept result goes
                // through Wykonaj again, so a form that ends in a message prints both.
                if (wynik is QueryContextInformation zapytanie)
                {
                    Console.WriteLine("Formularz: " + zapytanie.Caption);
                    var parametry = zapytanie.CreateParameters();
                    // The parameter object is built on the query's Context first, so keys absent
                    // from Parametry keep defaults taken from the settings.
                    Ustaw(parametry, dane.Parametry);
                    Wykonaj(() => zapytanie.Accept(parametry));
                }
                else if (wynik is MessageBoxInformation komunikat)
                    Console.WriteLine(komunikat.Caption + ": " + komunikat.Text);
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                // After unwrapping, the inner cause's message is printed, e.g. "Nie wybrano
                // certyfikatu" rather than the generic invocation text.
                Console.WriteLine("Błąd: " + e.Message);
            }
        }

        /// <summary>
        /// Sets each named public property, converting the JSON value to that property's type, e.g.
        /// {"SzablonIMIR_Podpis": true} sets a bool; an unknown name or a value of the wrong JSON
        /// kind throws, and Wykonaj prints it.
        /// </summary>
        static void Ustaw(object cel, Dictionary<string, JsonElement> wartosci)
        {
            foreach (var wartosc in wartosci)
            {
                var wlasciwosc = cel.GetType().GetProperty(wartosc.Key);
                wlasciwosc.SetValue(cel, wartosc.Value.Deserialize(wlasciwosc.PropertyType));
            }
        }
    }
}
