// Replacement of the iTextSharp 5 API for this project (namespace iTextSharp.text.pdf.parser): hands text extraction on to PdfPig.
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace iTextSharp.text.pdf.parser
{
    public interface ITextExtractionStrategy
    {
    }

    /// <summary>
    /// The text in the order the page draws it, with a line break between lines.
    /// </summary>
    public class SimpleTextExtractionStrategy : ITextExtractionStrategy
    {
    }

    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfReader reader, int pageNumber, ITextExtractionStrategy strategy)
        {
            using (PdfDocument document = PdfDocument.Open(reader.FileName))
            {
                return ContentOrderTextExtractor.GetText(document.GetPage(pageNumber));
            }
        }
    }
}
