/*
 * Exports RMUA records flagged Zatwierdzona from the current context as IMIR printouts, writing
 * one PDF per record into the configured folder. Export reads the records and either reports that
 * there is nothing to print or hands them to ExportujDoFolderu. That method checks or creates the
 * folder, then for each record builds the printout through ExportPrintTools, signs it when a
 * PodpisPDF is supplied, and saves it. Errors on single records are logged and the loop continues,
 * and mailing of the full set follows when the parameters ask for it.
 */
using Soneta.Business;
using Soneta.Deklaracje.PIT;
using System;
using Soneta.Business.UI;
using System.Diagnostics;
using System.Linq;
using System.IO;
using Soneta.Deklaracje.ZUS;
using enova365.Pridarex.GeneratorWydrukPIT._dodatek._config;
using Soneta.Deklaracje;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    public class ExportPrintIMIR
    {        
        public static object Export(Context cx, PodpisPDF podpis, PridarexGenPrintWorkerPrms prms)
        {
            Log logExp = new Log("ExportPrintIMIR");
            UstawieniaEnova ustawienia = new UstawieniaEnova(cx.Session);

            RMUA[] tablicaIMIR = null;
            bool bladOdczytu = false;

            try
            {
                // A failed read or filter of the context array is swallowed into bladOdczytu,
                // which makes Export return the no-data message instead of throwing.
                tablicaIMIR = ((RMUA[])cx[typeof(RMUA[])]).Where(p => p.Zatwierdzona).ToArray();
            }
            catch { bladOdczytu = true; }

            // With PrzyciskBelkaIMIR.testFunction set, the approval filter is bypassed and all
            // RMUA records from the context are taken.
            if (PrzyciskBelkaIMIR.testFunction)
            {
                tablicaIMIR = ((RMUA[])cx[typeof(RMUA[])]);
            }

            // bladOdczytu is checked first so a null array is never counted.
            if (bladOdczytu || tablicaIMIR.Count() == 0)
            {
                return new MessageBoxInformation("ExportPrint IMIR", "Brak IMIR do wydruku");
            }
            else
            {
                return ExportujDoFolderu(cx, ustawienia, tablicaIMIR, logExp, podpis, prms);
            }
        }

        private static object ExportujDoFolderu(Context cx, UstawieniaEnova ustawienia, RMUA[] tablicaIMIR, Log logExp, PodpisPDF podpis, PridarexGenPrintWorkerPrms prms)
        {
            var now = DateTime.Now;
            logExp.WriteLine("Rozpoczęcie wydruku IMIR: " + Tools.KonwersjaDataTimeString(now));

            var total = tablicaIMIR.Count();
            string folder = prms.SciezkaDoFolderu;

            logExp.WriteLine("Sprawdzenie scieżki do plików...");
            try
            {
                // A null or empty folder is reported by throwing, so it is logged and rethrown
                // like a directory creation failure and stops the export before any record is
                // processed.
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

            foreach (var item in tablicaIMIR)
            {
                // Appending the record Guid keeps two records with the same formatted payer name
                // from writing to the same file.
                string nazwaPlik = "IMIR_" + Tools.FormatujNazwePlik(item.Podmiot.NazwaFormatowana) + "_" + item.Guid.ToString() + ".pdf";
                string fileOut = Path.Combine(folder, nazwaPlik);

                i++;
                // total cannot be zero here since Export returns early on an empty array; for 4
                // records the first gives 1 / 4 * 100 = 25, traced as 25%.
                double procent = (double)i / total * 100.0d;
                Trace.WriteLine("[ " + ((int)procent).ToString() + "% ] [ " + i.ToString() + " z " + total.ToString() + " ] : " + item.Podmiot.NazwaFormatowana, "Progress");

                try
                {
                    byte[] buffer = ExportPrintTools.GenerujWydruk(cx, ustawienia, item, RodzajePrmsDeklaracje.IMIR, prms, nazwaPlik);
                    byte[] doZapisu = null;
                    string hasloPDF = null;

                    if (prms.HasloPlikPdf && !string.IsNullOrEmpty(ustawienia.SzablonPDF_HasloFeature))
                    {
                        hasloPDF = item.Features.GetString(ustawienia.SzablonPDF_HasloFeature);
                    }

                    if (podpis != null)
                    {
                        // The signer keeps its output in baseDokumentPodpisany, so the bytes must
                        // be taken from it right after each call, before the next record replaces
                        // them.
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
                    Log logWysylka = new Log("Wysyłka_IMIR");
                    // The whole array is mailed in one call after all files are written,
                    // regardless of which records failed, and a mailing error is logged without
                    // changing the returned message.
                    ExportPrintTools.WyslijDeklaracjeMail(cx, ustawienia, RodzajePrmsDeklaracje.IMIR, tablicaIMIR);
                }
                catch (Exception ex)
                {
                    logExp.WriteLine("Błąd przy wysyłce deklaracji: " + ex.Message);
                }
            }
            
            return new MessageBoxInformation("Export IMIR", "Dane zostały zapisane - szczegóły w logu.");
        }
    }
}
