/*
 * Exports IFT1R declarations flagged Zatwierdzona from the current context as one PDF per
 * declaration into a folder, optionally signing each one and then mailing the whole set. Export
 * reads and filters the records and returns a message box when there is nothing to print.
 * Otherwise ExportujDoFolderu makes sure the folder exists, generates each printout through
 * ExportPrintTools, signs it when a PodpisPDF is given, and writes it to disk. A failure on one
 * declaration is logged and skipped, while a missing or unusable folder aborts the run.
 */
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Deklaracje.PIT;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;
using Soneta.Deklaracje;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    public class ExportPrintIFT
    {
        public static object Export(Context cx, PodpisPDF podpis, PridarexGenPrintWorkerPrms prms)
        {
            Log logExp = new Log("ExportPrintIFT");
            UstawieniaEnova ustawienia = new UstawieniaEnova(cx.Session);

            IFT1R[] tablicaIFT = null;
            bool bladOdczytu = false;

            try
            {
                // Any exception from reading or filtering the context array sets bladOdczytu
                // instead of propagating, and Export turns that into the same no-data message as
                // an empty selection.
                tablicaIFT = ((IFT1R[])cx[typeof(IFT1R[])]).Where(p => p.Zatwierdzona).ToArray();
            }
            catch { bladOdczytu = true; }

            // When PrzyciskBelkaIFT.testFunction is set, the Zatwierdzona filter is dropped and
            // every IFT1R in the context is exported.
            if (PrzyciskBelkaIFT.testFunction)
            {
                tablicaIFT = ((IFT1R[])cx[typeof(IFT1R[])]);
            }

            // bladOdczytu is checked first so a null array is never counted.
            if (bladOdczytu || tablicaIFT.Count() == 0)
            {
                return new MessageBoxInformation("ExportPrint IFT", "Brak IFT do wydruku");
            }
            else
            {
                return ExportujDoFolderu(cx, ustawienia, tablicaIFT, logExp, podpis, prms);
            }
        }

        private static object ExportujDoFolderu(Context cx, UstawieniaEnova ustawienia, IFT1R[] tablicaIFT, Log logExp, PodpisPDF podpis, PridarexGenPrintWorkerPrms prms)
        {
            var now = DateTime.Now;
            logExp.WriteLine("Rozpoczęcie wydruku IFT: " + Tools.KonwersjaDataTimeString(now));

            var total = tablicaIFT.Count();
            string folder = prms.SciezkaDoFolderu;

            logExp.WriteLine("Sprawdzenie scieżki do plików...");
            try
            {
                // An empty path is turned into an exception so it follows the same log-and-rethrow
                // route as a failure to create the directory, ending the export before any file is
                // generated.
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

            foreach (var item in tablicaIFT)
            {
                // The Guid keeps file names distinct when two declarations share the same
                // formatted payer name.
                string nazwaPlik = "IFT_" + Tools.FormatujNazwePlik(item.Podmiot.NazwaFormatowana) + "_" + item.Guid.ToString() + ".pdf";
                string fileOut = Path.Combine(folder, nazwaPlik);

                i++;
                // total is at least 1 here because Export stops on an empty array; with 3 items
                // the second one gives 2 / 3 * 100 = 66.67, which the trace shows as 66%.
                double procent = (double)i / total * 100.0d;
                Trace.WriteLine("[ " + ((int)procent).ToString() + "% ] [ " + i.ToString() + " z " + total.ToString() + " ] : " + item.Podmiot.NazwaFormatowana, "Progress");

                try
                {
                    byte[] buffer = ExportPrintTools.GenerujWydruk(cx, ustawienia, item, RodzajePrmsDeklaracje.IFT, prms, nazwaPlik);
                    byte[] doZapisu = null;
                    string hasloPDF = null;

                    if (prms.HasloPlikPdf && !string.IsNullOrEmpty(ustawienia.SzablonPDF_HasloFeature))
                    {
                        hasloPDF = item.Features.GetString(ustawienia.SzablonPDF_HasloFeature);
                    }

                    if (podpis != null)
                    {
                        // The signed bytes are read back from podpis.baseDokumentPodpisany after
                        // the call, so one PodpisPDF instance is reused and its result replaced
                        // for every declaration.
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
            if (prms.WyslijDeklaracjeMail)
            {
                try
                {                    
                    Log logWysylka = new Log("Wysyłka_IFT");
                    // Mailing runs once for the whole array after the loop, including declarations
                    // whose file failed, and its errors are only logged so the success message is
                    // still returned.
                    ExportPrintTools.WyslijDeklaracjeMail(cx, ustawienia, RodzajePrmsDeklaracje.IFT, tablicaIFT);
                }
                catch (Exception ex)
                {
                    logExp.WriteLine("Błąd przy wysyłce deklaracji: " + ex.Message);
                }
            }
            
            return new MessageBoxInformation("Export IFT", "Dane zostały zapisane - szczegóły w logu.");
        }
    }
}
