// Stand-in for the maker's separate Mailer add-in: it "sends" each declaration's
// "erp_pdf_doWyslania_" attachments into an outbox folder that stands in for the mail server,
// <temp>/PRIDAREX.enova365.Mailer, one file for each attachment under the attachment's name.
using Soneta.Business;
using Soneta.Deklaracje;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace enova365.Mailer.API
{
    public class ApiModel
    {
        public static readonly string Skrzynka = Path.Combine(Path.GetTempPath(), typeof(ApiModel).Assembly.GetName().Name);

        /// <summary>
        /// Returns the JSON of { Status, Msg }: true with the count of files sent, or false naming
        /// the subjects that had nothing to send.
        /// </summary>
        public static string SendMailDeklaracjeJSON(Deklaracja[] deklaracje, Log log, int typ)
        {
            Directory.CreateDirectory(Skrzynka);
            int wyslane = 0;
            var bezPlikow = new List<string>();
            foreach (var deklaracja in deklaracje)
            {
                var zalaczniki = deklaracja.Attachments.Where(a => a.Name.StartsWith("erp_pdf_doWyslania_")).ToArray();
                if (zalaczniki.Length == 0)
                    bezPlikow.Add(deklaracja.Podmiot.NazwaFormatowana);
                foreach (var zalacznik in zalaczniki)
                {
                    using (var plik = File.Create(Path.Combine(Skrzynka, zalacznik.Name)))
                        zalacznik.SaveToStream(plik);
                    log.WriteLine("Wysłano: " + zalacznik.Name);
                    wyslane++;
                }
            }
            if (bezPlikow.Count > 0)
                return JsonSerializer.Serialize(new { Status = false, Msg = "Brak plików do wysłania: " + string.Join(", ", bezPlikow) });
            return JsonSerializer.Serialize(new { Status = true, Msg = "Wysłano plików: " + wyslane });
        }
    }
}
