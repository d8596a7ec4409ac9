/*
 * Merges several PDF files into one output file page by page, and separately writes a
 * password-protected copy of a PDF held in memory. Both methods are static and share no state, and
 * each creates or overwrites its target file.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;

namespace enova365.Pridarex.GeneratorWydrukPIT._dodatek.Worker
{
    public class ESMergePDF
    {
        /// <summary>
        /// Files are appended in array order, so the output holds every page of the first file,
        /// then every page of the second, and so on.
        /// </summary>
        public static void CombineMultiplePDFs(string[] fileNames, string outFile)
        {
            // step 1: creation of a document-object
            Document document = new Document();
            
            // step 2: we create a writer that listens to the document
            using (FileStream fs = new FileStream(outFile, FileMode.Create))
            {
                PdfCopy writer = new PdfCopy(document, fs);
                if (writer == null)
                {
                    return;
                }
                
                // step 3: we open the document
                document.Open();

                foreach (string fileName in fileNames)
                {
                    // we create a reader for a certain document
                    PdfReader reader = new PdfReader(fileName);
                    // Named destinations are resolved into explicit ones before the pages are
                    // imported, so internal links keep pointing at the right page once the pages
                    // sit in a different document.
                    reader.ConsolidateNamedDestinations();
                    
                    // step 4: we add content
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                    {
                        // PDF page numbers start at 1, so the loop runs from 1 to NumberOfPages
                        // inclusive.
                        PdfImportedPage page = writer.GetImportedPage(reader, i);
                        writer.AddPage(page);
                    }
                    
                    PrAcroForm form = reader.AcroForm;
                    if (form != null)
                    {
                        writer.CopyAcroForm(reader);
                    }
                    
                    reader.Close();
                }

                // step 5: we close the document and writer
                writer.Close();
                document.Close();
            }
        }

        public static void EncryptPDFs(byte[] byteFile, string outFile, string pass)
        {
            using (Stream input = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {                                
                PdfReader reader = new PdfReader(byteFile);
                // The same string serves as user and owner password, the true flag selects the
                // stronger 128-bit key, and screen reader access is the only permission granted
                // without the owner password.
                PdfEncryptor.Encrypt(reader, input, true, pass, pass, PdfWriter.ALLOW_SCREENREADERS);
                reader.Close();                
            }
        }
    }
}
