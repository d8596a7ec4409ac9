// Stand-in for the host platform (Soneta.Business.UI): the answers an action gives the host, and a
// report service that stands in for the host's report renderer.
using iTextSharp.text;
using iTextSharp.text.pdf;
using Soneta.Deklaracje;
using System;
using System.IO;

namespace Soneta.Business.UI
{
    public class MessageBoxInformation
    {
        public MessageBoxInformation(string caption, string text)
        {
            Caption = caption;
            Text = text;
        }

        public string Caption { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Asks the user for a parameters object of type T, built on the query's Context, and hands it
    /// to the callback when the user accepts.
    /// </summary>
    public class QueryContextInformation
    {
        Type typParametrow;
        Func<object, object> akceptacja;

        public Context Context { get; set; }
        public string Caption { get; set; }

        public static QueryContextInformation Create<T>(Func<T, object> accept)
        {
            return new QueryContextInformation { typParametrow = typeof(T), akceptacja = p => accept((T)p) };
        }

        public object CreateParameters() => Activator.CreateInstance(typParametrow, Context);

        public object Accept(object parameters) => akceptacja(parameters);
    }

    public enum AspxSource
    {
        File
    }

    public enum ReportResultFormat
    {
        PDF
    }

    public class ReportResult
    {
        public string TemplateFileName { get; set; }
        public Type DataType { get; set; }
        public Context Context { get; set; }
        public AspxSource TemplateFileSource { get; set; }
        public ReportResultFormat Format { get; set; }
        /// <summary>
        /// When not empty, the PDF is encrypted with it as both the user and the owner password.
        /// </summary>
        public string Encrypt { get; set; }
    }

    public interface IReportService
    {
        Stream GenerateReport(ReportResult report);
    }

    /// <summary>
    /// Prints the template's lines (read from the login's storage), then the row's subject and Guid,
    /// on one PDF page.
    /// </summary>
    class UslugaRaportow : IReportService
    {
        readonly Session sesja;

        public UslugaRaportow(Session session)
        {
            sesja = session;
        }

        public Stream GenerateReport(ReportResult report)
        {
            string szablon;
            using (var sr = new StreamReader(sesja.Login.StorageProvider.GetStreamReader(report.TemplateFileName)))
                szablon = sr.ReadToEnd();
            var wiersz = (Deklaracja)report.Context[report.DataType];

            var wynik = new MemoryStream();
            var dokument = new Document();
            var writer = PdfWriter.GetInstance(dokument, wynik);
            writer.CloseStream = false;
            if (!string.IsNullOrEmpty(report.Encrypt))
                writer.SetEncryption(PdfWriter.STRENGTH128BITS, report.Encrypt, report.Encrypt, PdfWriter.AllowPrinting);
            dokument.Open();
            var czcionka = FontFactory.GetFont("Helvetica", "Cp1250", 12);
            foreach (var linia in szablon.Split('\n'))
                dokument.Add(new Paragraph(linia.TrimEnd('\r'), czcionka));
            dokument.Add(new Paragraph(wiersz.Podmiot.NazwaFormatowana, czcionka));
            dokument.Add(new Paragraph(wiersz.Guid.ToString(), czcionka));
            dokument.Close();
            wynik.Position = 0;
            return wynik;
        }
    }
}
