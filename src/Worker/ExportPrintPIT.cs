/*
 * Exports PIT11 declarations whose StatusEDeklaracji is Zatwierdzona from the current context, one
 * PDF per declaration in the configured folder. Export gathers the declarations and returns a
 * message box when none remain; otherwise ExportujDoFolderu validates or creates the folder and
 * loops over them. Each printout comes from ExportPrintTools.GenerujWydruk, is signed when a
 * PodpisPDF is given, and is written to disk, with per-declaration errors logged while the loop
 * continues. When mailing is switched on, all declarations are sent afterwards in a single call.
 */
using Soneta.Business;
using Soneta.Deklaracje.PIT;
using System;
using System.Linq;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;
using Soneta.Deklaracje;
using System.Diagnostics;
using Soneta.Business.UI;
using System.IO;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    public class ExportPrintPIT
    {        
        public static object Export(Context cx, PodpisPDF podpis, PridarexGenPrintWorkerPrms prms)
        {
            Log logExp = new Log("ExportPrintPIT");
            UstawieniaEnova ustawienia = new UstawieniaEnova(cx.Session);

            PIT11[] tablicaPIT = null;
            bool bladOdczytu = false;

            try
            {
                // Any exception while reading or filtering the context array is caught and
                // recorded in bladOdczytu, which leads Export to report that there is nothing to
                // print.
                tablicaPIT = ((PIT11[])cx[typeof(PIT11[])]).Where(p => p.StatusEDeklaracji == StatusEDeklaracji.Zatwierdzona).ToArray();
            }
            catch { bladOdczytu = true; }

            // Setting PrzyciskBelkaPIT.testFunction skips the status filter, so every PIT11 in the
            // context is exported whatever its status.
            if (PrzyciskBelkaPIT.testFunction)
            {
                tablicaPIT = ((PIT11[])cx[typeof(PIT11[])]);                
            }

            // bladOdczytu is checked first so a null array from a failed read is never counted.
            if (bladOdczytu || tablicaPIT.Count() == 0)
            {
                return new MessageBoxInformation("ExportPrint PIT", "Brak PITów do wydruku");
            }
            else
            {
                return ExportujDoFolderu(cx, ustawienia, tablicaPIT, logExp, podpis, prms);
            }
        }

        private static object ExportujDoFolderu(Context cx, UstawieniaEnova ustawienia, PIT11[] tablicaPIT, Log logExp, PodpisPDF podpis, PridarexGenPrintWorkerPrms prms)
        {
            string folder = prms.SciezkaDoFolderu;
            var now = DateTime.Now;
            logExp.WriteLine("Rozpoczęcie wydruku PIT: " + Tools.KonwersjaDataTimeString(now));
            var total = tablicaPIT.Count();

            logExp.WriteLine("Sprawdzenie scieżki do plików...");
            try
            {
                // An empty folder path is raised as an exception so it is logged and rethrown like
                // any directory error, aborting the export before the loop starts.
                if (string.IsNullOrEmpty(folder)) throw new Exception("Nie wskazano ścieżki do folderu zapisu wydruków...");
                bool isExists = Directory.Exists(folder);
                if (!isExists)
                    Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                logExp.WriteLine(ex.Message);
                throw ex;
            }

            logExp.WriteLine("Przygotowanie wydruków...");

            int i = 0;

            foreach (var item in tablicaPIT)
            {
                // The declaration Guid in the name keeps files of payers with the same formatted
                // name from overwriting each other.
                string nazwaPlik = "PIT_" + Tools.FormatujNazwePlik(item.Podmiot.NazwaFormatowana) + "_" + item.Guid.ToString() + ".pdf";
                string fileOut = Path.Combine(folder, nazwaPlik);

                i++;
                // Export guarantees total is at least 1; with 5 declarations the third gives 3 / 5
                // * 100 = 60, shown as 60% in the trace.
                double procent = (double)i / total * 100.0d;
                Trace.WriteLine("[ " + ((int)procent).ToString() + "% ] [ " + i.ToString() + " z " + total.ToString() + " ] : " + item.Podmiot.NazwaFormatowana, "Progress");

                try
                {
                    byte[] buffer = ExportPrintTools.GenerujWydruk(cx, ustawienia, item, RodzajePrmsDeklaracje.PIT, prms, nazwaPlik);
                    byte[] doZapisu = null;
                    string hasloPDF = null;

                    if (prms.HasloPlikPdf && !string.IsNullOrEmpty(ustawienia.SzablonPDF_HasloFeature))
                    {
                        hasloPDF = item.Features.GetString(ustawienia.SzablonPDF_HasloFeature);
                    }

                    if (podpis != null)
                    {
                        // The signed document is read from podpis.baseDokumentPodpisany after
                        // signing, so the same PodpisPDF object is reused and its result replaced
                        // for each declaration.
                        podpis.PodpiszPKCS7(buffer, hasloPDF);
                        doZapisu = (byte[])podpis.baseDokumentPodpisany;
                    }
                    else
                    {
                        doZapisu = buffer;
                    }

                    Tools.ByteArrayToFile(fileOut, doZapisu);                    
                    logExp.WriteLine("Wygnerowano plik: " + nazwaPlik);
                }
                catch (Exception ex)
                {
                    logExp.WriteLine(item.Podmiot.NazwaFormatowana + " błąd: " + ex.Message);
                }
            }

            //Wysyłamy na mcałego! jeżeli zostanie zaznaczone
            if(prms.WyslijDeklaracjeMail)
            {                
                try
                {
                    // Progress and log entries are written before the mailing call so that a long
                    // send is visible in the trace.
                    Trace.WriteLine("Wysyłka deklaracji...", "Progress");
                    logExp.WriteLine("Wysyłka...");
                    Log logWysylka = new Log("Wysyłka_PIT");
                    // The full array is mailed once after the loop, including declarations whose
                    // file failed, and any exception here is only logged so the closing message is
                    // still shown.
                    ExportPrintTools.WyslijDeklaracjeMail(cx, ustawienia, RodzajePrmsDeklaracje.PIT, tablicaPIT);
                }
                catch(Exception ex)
                {
                    logExp.WriteLine("Błąd przy wysyłce deklaracji: " + ex.Message);
                }
            }       

            return new MessageBoxInformation("Export PIT", "Dane zostały zapisane - szczegóły w logu.");
        }
    }
}
