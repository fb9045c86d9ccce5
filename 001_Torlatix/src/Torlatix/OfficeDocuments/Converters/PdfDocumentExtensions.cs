using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Torlatix.OfficeDocuments.Converters
{
    static class PdfDocumentExtensions
    {
        /// <summary>
        /// Appends every page of the PDF file at path.
        /// </summary>
        public static void AddDocument(this PdfDocument document, string path)
        {
            using (PdfDocument source = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                foreach (PdfPage page in source.Pages)
                {
                    document.AddPage(page);
                }
            }
        }
    }
}
