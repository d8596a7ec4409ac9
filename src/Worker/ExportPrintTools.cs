/*
 * Prints PIT, IMIR and IFT declarations to PDF. A menu action calls FunctionCommon, which returns
 * a parameter dialog. When the user confirms, WydrukNext may prepare a signing certificate and
 * then hands off to the export class for the chosen kind. GenerujWydruk renders one declaration in
 * its own session from a ReportResult built by GetReportResult. If mail sending is on, it also
 * stores the PDF as an attachment on the declaration. ExportujDoPliku writes plain or signed PDFs
 * into a folder one declaration at a time, and WyslijDeklaracjeMail passes declarations to an
 * optional mailer assembly through reflection.
 */
using Microsoft.Extensions.DependencyInjection;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.UI;
using Soneta.Deklaracje;
using Soneta.Deklaracje.PIT;
using Soneta.Deklaracje.ZUS;
using Soneta.Types;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    using _dodatek._config;
    using _dodatek._licence;
    using Soneta.ClientOperation.Signing;
    using Soneta.Core;
    using Worker;
    public class ExportPrintTools
    {
        /// <summary>
        /// Funkcja wsplona na dla generatorów w panelu kadrowym
        /// </summary>
        /// <param name="context"></param>
        /// <param name="prmsPridarex"></param>
        /// <param name="testFunction"></param>
        /// <returns></returns>
        public static object FunctionCommon(Context context, RodzajePrmsDeklaracje prmsPridarex, bool testFunction = false)
        {
            LicenceAddons.CheckLicence(context);
            // The kind is stored in the context itself, besides being captured by the lambda
            // below.
            context.Set(prmsPridarex);

            // The caption follows the enum name; for example RodzajePrmsDeklaracje.IMIR gives
            // "Parametry wydruku IMIR".
            string nazwaParams = "Parametry wydruku " + prmsPridarex.ToString();
            // The lambda captures prmsPridarex and testFunction, so the kind chosen by the button
            // reaches WydrukNext unchanged.
            var query = QueryContextInformation.Create<PridarexGenPrintWorkerPrms>(p => WydrukNext(p, prmsPridarex, testFunction));
            // The query object is the action's result, so the parameters dialog opens with this
            // context and caption.
            query.Context = context;
            query.Caption = nazwaParams;
            return query;
        }

        /// <summary>
        /// Wydruk CORE
        /// </summary>
        /// <param name="prms"></param>
        /// <param name="prmsPridarex"></param>
        /// <param name="testFunction"></param>
        /// <returns></returns>
        private static object WydrukNext(PridarexGenPrintWorkerPrms prms,RodzajePrmsDeklaracje prmsPridarex, bool testFunction)
        {
            // The licence is checked again because this runs later, after the dialog, using the
            // parameters' own context.
            LicenceAddons.CheckLicence(prms.Context);

            PodpisPDF podpis = null;
            bool bezPodpisu = false;
            // Signing is skipped in test mode or when no signed PDF was requested. In that case
            // podpis stays null, and the exporters take null to mean unsigned.
            if (testFunction || !prms.PodpiszPlikPdf)
            {
                bezPodpisu = true;
            }
            if (!bezPodpisu)
            {
                // Creating PodpisPDF asks for a certificate at once, so if none is chosen the
                // export stops before any declaration is rendered.
                podpis = new PodpisPDF(prms.Context);
                if (!podpis.JestCertyfikat)
                    throw new Exception("Nie wybrano certyfikatu");
            }

            // Each branch gets the same context, signature holder (possibly null) and parameters.
            // A value outside the three enum members falls through to null.
            if (prmsPridarex == RodzajePrmsDeklaracje.PIT)
            {
                return ExportPrintPIT.Export(prms.Context, podpis, prms);
            }
            else if (prmsPridarex == RodzajePrmsDeklaracje.IMIR)
            {
                return ExportPrintIMIR.Export(prms.Context, podpis, prms);
            }
            else if(prmsPridarex == RodzajePrmsDeklaracje.IFT)
            {
                return ExportPrintIFT.Export(prms.Context, podpis, prms);
            }

            return null;
        }

        /// <summary>
        /// Wydruk Eksport do plików
        /// </summary>
        /// <param name="cx"></param>
        /// <param name="ustawienia"></param>
        /// <param name="prms"></param>
        /// <param name="prmsPridarex"></param>
        /// <param name="tablicaDeklaracje"></param>
        /// <param name="logExp"></param>
        /// <param name="podpis"></param>
        /// <returns></returns>
        private static object ExportujDoPliku<T>(Context cx
            , UstawieniaEnova ustawienia
            , RodzajePrmsDeklaracje prmsPridarex
            , Deklaracja[] tablicaDeklaracje
            , Log logExp
            , PodpisPDF podpis
            , PridarexGenPrintWorkerPrms prms
            )
        {
            string folder = prms.SciezkaDoFolderu;
            string namePlik = prmsPridarex.ToString();

            DateTime dateStart = DateTime.Now;
            logExp.WriteLine("Rozpoczęcie wydruku " + namePlik + ": " + Tools.KonwersjaDataTimeString(dateStart));

            // The total is used only for the progress trace. With an empty array the loop never
            // runs, so the division below never divides by zero.
            int maxProgress = tablicaDeklaracje.Count();

            logExp.WriteLine("Sprawdzenie scieżki do plików...");
            try
            {
                // Folder problems are logged and rethrown, so they stop the whole export, unlike
                // errors for a single declaration.
                if (string.IsNullOrEmpty(folder))
                    throw new Exception("Nie wskazano ścieżki do folderu zapisu wydruków...");

                // CreateDirectory also creates any missing parent folders.
                bool exists = Directory.Exists(folder);
                if (!exists)
                    Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                logExp.WriteLine(e.Message);
                throw e;
            }

            logExp.WriteLine("Przygotowanie wydruków...");
            int pLog = 0;
            foreach (Deklaracja itemDek in tablicaDeklaracje)
            {
                // The Guid keeps file names distinct when two subjects share a formatted name; for
                // the PIT kind a name looks like PIT_name_guid.pdf.
                string nameWriteFile = namePlik + "_" + Tools.FormatujNazwePlik(itemDek.Podmiot.NazwaFormatowana)
                    + "_" + itemDek.Guid.ToString() + ".pdf";

                string pathFile = Path.Combine(folder, nameWriteFile);

                pLog++;
                // Example: the 3rd of 8 declarations gives 37.5, which the int cast shows as 37%.
                double procent = (((double)pLog) / maxProgress) * 100;
                Trace.WriteLine("[ " + ((int)procent).ToString() + "% ] [ " + pLog.ToString() + " z " + maxProgress.ToString() + " ] : " + itemDek.Podmiot.NazwaFormatowana, "Progress");
                try
                {
                    // nameWriteFile is passed on so that GenerujWydruk can name the mail
                    // attachment of this declaration and replace older copies of it.
                    byte[] wynik = ExportPrintTools.GenerujWydruk(cx, ustawienia, itemDek, prmsPridarex, prms, nameWriteFile);

                    byte[] doZapisu = null;
                    string hasloPdf = null;
                    // Encryption itself is set on the report in GetReportResult; signing needs the
                    // same password to open the PDF.
                    if (prms.HasloPlikPdf && !string.IsNullOrEmpty(ustawienia.SzablonPDF_HasloFeature))
                    {
                        hasloPdf = itemDek.Features.GetString(ustawienia.SzablonPDF_HasloFeature);
                    }
                    // The signed bytes are read from podpis after PodpiszPKCS7, not from a return
                    // value. The same holder is reused, so each iteration overwrites the previous
                    // result.
                    if(podpis != null)
                    {
                        podpis.PodpiszPKCS7(wynik, hasloPdf);
                        doZapisu = (byte[])podpis.baseDokumentPodpisany;
                    }
                    else
                    {
                        doZapisu = wynik;
                    }
                    Tools.ByteArrayToFile(pathFile, doZapisu);
                    logExp.WriteLine("Wygnerowano plik: " + nameWriteFile);

                }
                catch (Exception ee)
                {
                    // A failing declaration is only logged and the loop moves on. The final
                    // message box appears even if some files were not written.
                    logExp.WriteLine(itemDek.Podmiot.NazwaFormatowana + " błąd: " + ee.Message);
                }
            }

            return new MessageBoxInformation("Export " + namePlik, "Dane zostały zapisane - szczegóły w logu.");
        }

        public static byte[] GenerujWydruk(Context sonetaContext, UstawieniaEnova ustawienia, object deklaracja, RodzajePrmsDeklaracje prmsPridarex, PridarexGenPrintWorkerPrms prms, string nameFile)
        {
            byte[] result = null;
            // GetReportResult sets the declaration into newContext, not into the caller's context.
            Context newContext = Context.Empty.Clone(sonetaContext.Session); //tworzymy nowy kontekst na wszelki wypadek

            ReportResult outMessage = GetReportResult(newContext, ustawienia, prmsPridarex, deklaracja, prms);
            IReportService service = null;

            bool wyslijMail = prms.WyslijDeklaracjeMail;

            // The session's first flag is derived from wyslijMail; only the mail path edits data
            // in this session, through the attachment and Save below.
            using (Session newSession = newContext.Login.CreateSession(!wyslijMail, false))
            {
                service = (IReportService)newSession.GetRequiredService(typeof(IReportService));
                // The report is rendered to a stream and copied into a byte array. The stream is
                // closed at the end of this block.
                Stream stream = service.GenerateReport(outMessage);
                result = Tools.ReadFully(stream);

                if (wyslijMail) //wysłanie do maila
                {
                    try
                    {
                        // The declaration is looked up again by Guid inside newSession. This cast
                        // requires deklaracja to be a Deklaracja whenever mail sending is on.
                        using (ITransaction t = newSession.Logout(true))
                        {
                            var cwdk = Soneta.Deklaracje.DeklaracjeModule.GetInstance(newSession).Deklaracje;
                            Deklaracja dek = cwdk[((Deklaracja)deklaracja).Guid];

                            //czy istnieje już dek z szablonem wniosku
                            if (dek.IsAttachment)
                            {
                                // Earlier attachments whose name contains nameFile are deleted.
                                // The new name also contains nameFile, so running the export again
                                // replaces the file instead of adding copies.
                                foreach (Attachment item in dek.Attachments.OfType<Attachment>().Where(a => a.Name.Contains(nameFile)))
                                {
                                    item.Delete();
                                }
                            }
                            Attachment addAttachment = new Attachment(dek, AttachmentType.File);
                            var att = BusinessModule.GetInstance(newSession).Attachments;
                            att.AddRow(addAttachment);
                            addAttachment.Name = "erp_pdf_doWyslania_" + nameFile;
                            using (MemoryStream stream2 = new MemoryStream(result))
                            {
                                addAttachment.LoadFromStream(stream2);
                            }

                            t.Commit();
                        }

                        if (wyslijMail)
                        {
                            newSession.Save();
                        }
                    }
                    catch (Exception e)
                    {
                        // Attachment errors go to the parameters' log, and the rendered PDF is
                        // still returned to the caller.
                        prms.logExp.WriteLine("Zapis załącznika: " + e.Message);
                    }
                }

                stream.Close();
            }

            return result;
        }




        /// <summary>
        /// Chooses the .repx template from the declaration's runtime subtype. The path is
        /// SciezkaSzablonowRepx followed by the configured file name, and the result is a PDF
        /// ReportResult whose context holds the declaration. An unmatched PIT or IFT subtype
        /// throws; an unknown kind returns null.
        /// </summary>
        private static ReportResult GetReportResult(Context sonetaContext, UstawieniaEnova ustawienia, RodzajePrmsDeklaracje prmsPridarex, object deklaracja, PridarexGenPrintWorkerPrms prms)
        {
            ReportResult reportResult = null;

            if (prmsPridarex == RodzajePrmsDeklaracje.PIT)
            {

                PIT11 dek = (PIT11)deklaracja;
                sonetaContext.Set(dek);

                // Each form version has its own template setting; for example, a PIT11_27 uses
                // ustawienia.PIT.SzablonWydrukuPIT_27.
                if (dek is PIT11_29)
                {
                    reportResult = new ReportResult()
                    {
                        TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.PIT.SzablonWydrukuPIT_29,
                        DataType = dek.GetType(),
                        Context = sonetaContext,
                        TemplateFileSource = AspxSource.File,
                        Format = ReportResultFormat.PDF
                    };
                }
                else if (dek is PIT11_28)
                {
                    reportResult = new ReportResult()
                    {
                        TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.PIT.SzablonWydrukuPIT_28,
                        DataType = dek.GetType(),
                        Context = sonetaContext,
                        TemplateFileSource = AspxSource.File,
                        Format = ReportResultFormat.PDF
                    };
                }
                else if (dek is PIT11_27)
                {
                    reportResult = new ReportResult()
                    {
                        TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.PIT.SzablonWydrukuPIT_27,
                        DataType = dek.GetType(),
                        Context = sonetaContext,
                        TemplateFileSource = AspxSource.File,
                        Format = ReportResultFormat.PDF
                    };
                }
                else if (dek is PIT11_26)
                {
                    reportResult = new ReportResult()
                    {
                        TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.PIT.SzablonWydrukuPIT_26,
                        DataType = dek.GetType(),
                        Context = sonetaContext,
                        TemplateFileSource = AspxSource.File,
                        Format = ReportResultFormat.PDF
                    };
                }
                else if (dek is PIT11_25)
                {
                    reportResult = new ReportResult()
                    {
                        TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.PIT.SzablonWydrukuPIT_25,
                        DataType = dek.GetType(),
                        Context = sonetaContext,
                        TemplateFileSource = AspxSource.File,
                        Format = ReportResultFormat.PDF
                    };
                }
                else
                {
                    throw new Exception("Starsze wersje PIT - nie są obsługiwane");
                }

                // Encrypt takes the password from the declaration feature named in settings.
                // ExportujDoPliku repeats the same lookup so that signing can reopen the encrypted
                // PDF.
                if (prms.HasloPlikPdf && !string.IsNullOrEmpty(ustawienia.SzablonPDF_HasloFeature))
                {
                    reportResult.Encrypt = dek.Features.GetString(ustawienia.SzablonPDF_HasloFeature);
                }
            }
            else if (prmsPridarex == RodzajePrmsDeklaracje.IMIR)
            {
                // IMIR uses one template for every RMUA. The cast throws if another declaration
                // type is passed.
                RMUA dek = (RMUA)deklaracja;
                sonetaContext.Set(dek);
                reportResult = new ReportResult()
                {
                    TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.IMIR.SzablonWydrukuIMIR,
                    DataType = dek.GetType(),
                    Context = sonetaContext,
                    TemplateFileSource = AspxSource.File,
                    Format = ReportResultFormat.PDF
                };

                if (prms.HasloPlikPdf && !string.IsNullOrEmpty(ustawienia.SzablonPDF_HasloFeature))
                {
                    reportResult.Encrypt = dek.Features.GetString(ustawienia.SzablonPDF_HasloFeature);
                }
            }
            else if(prmsPridarex == RodzajePrmsDeklaracje.IFT)
            {
                IFT1R dek = (IFT1R)deklaracja;
                sonetaContext.Set(dek);

                // Only IFT1R_16 and IFT1R_15 have templates.
                if (dek is IFT1R_16)
                {
                    reportResult = new ReportResult()
                    {
                        TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.IFT.SzablonWydrukuIFT_16,
                        DataType = dek.GetType(),
                        Context = sonetaContext,
                        TemplateFileSource = AspxSource.File,
                        Format = ReportResultFormat.PDF
                    };
                }
                else if(dek is IFT1R_15)
                {
                    reportResult = new ReportResult()
                    {
                        TemplateFileName = PridarexGenPrintPIT.SciezkaSzablonowRepx + ustawienia.IFT.SzablonWydrukuIFT_15,
                        DataType = dek.GetType(),
                        Context = sonetaContext,
                        TemplateFileSource = AspxSource.File,
                        Format = ReportResultFormat.PDF
                    };
                }
                else
                {
                    throw new Exception("Starsze wersje IFT - nie są obsługiwane");
                }

                if (prms.HasloPlikPdf && !string.IsNullOrEmpty(ustawienia.SzablonPDF_HasloFeature))
                {
                    reportResult.Encrypt = dek.Features.GetString(ustawienia.SzablonPDF_HasloFeature);
                }
            }

            return reportResult;
        }


        /// <summary>
        /// Returns nothing: every outcome, including a missing mailer assembly, is recorded only in
        /// a log named after the kind.
        /// </summary>
        public static void WyslijDeklaracjeMail(Context sonetaContext, UstawieniaEnova ustawienia, RodzajePrmsDeklaracje prmsPridarex, Deklaracja[] deklaracje)
        {
            System.Type klasa;
            MethodInfo met;

            Log log = new Log("ExportPrint" + prmsPridarex.ToString() + " - Wysyłka");

            if (Tools.DLL_Mailer != null)
            {
                try
                {
                    // The type and method are looked up by name at run time, so no compile-time
                    // reference to the mailer is needed. The binding flags also let a non-public
                    // static method match.
                    klasa = Tools.DLL_Mailer.GetType("enova365.Mailer.API.ApiModel");
                    met = klasa.GetMethod("SendMailDeklaracjeJSON", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

                    int typ = 2;

                    // The method is invoked statically with the declarations, the log and typ. Its
                    // result must be the JSON text of an OperationStatus.
                    object res = met.Invoke(null, new object[] { deklaracje, log, typ });

                    string receivedJson = res.ToString();
                    OperationStatus receivedStatus = Newtonsoft.Json.JsonConvert.DeserializeObject<OperationStatus>(receivedJson);

                    if (!receivedStatus.Status)
                    {
                        log.WriteLine("Komunikat: " + receivedStatus.Msg);
                    }
                }
                catch (Exception)
                {
                    // Every failure in the block, such as a type or method not found or JSON that
                    // cannot be read, is logged with this one fixed message.
                    log.WriteLine("Błąd w czasie wywołania PRIDAREX.enova365.Mailer");
                }
            }
            else
            {
                log.WriteLine("Brak DLL PRIDAREX.enova365.Mailer - wysyłka nie jest możliwa.");
            }

        }
    }
}
