/*
 * Writes small PDFs with the iTextSharp-style classes into a temporary folder and checks the
 * stamped copies that CreatePDF.ProcessPDF makes and the text that
 * Utilidades.obtenerTextoFicheroPDF reads back. xUnit creates a new instance for each test, so
 * each test gets its own folder, which Dispose deletes with its contents.
 */
using System;
using System.IO;
using System.Linq;
using appSolutionRS;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

public class PdfTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private static void OnePage(string path, string text)
    {
        // 595 by 842 points is an A4 page, and the text is centred near its middle at (300, 500).
        var document = new Document(new Rectangle(0, 0, 595, 842));
        PdfWriter writer = PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
        document.Open();
        PdfContentByte cb = writer.DirectContent;
        cb.BeginText();
        cb.SetFontAndSize(BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED), 12);
        cb.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, 300, 500, 0);
        cb.EndText();
        // Closing the document also closes the FileStream handed to the writer, so the file is
        // complete before it is read.
        document.Close();
    }

    [Theory]
    [InlineData("X", "COPIA SIN VALIDEZ LEGAL")]
    [InlineData("C", "Recibí CONFORME la suma de PESOS")]
    [InlineData("D", "Recibí en DISCONFORMIDAD la suma de PESOS")]
    public void ProcessPDF_WritesTheStampedCopyBesideTheSource(string mode, string stamp)
    {
        OnePage(Path.Combine(dir, "R1_E.PDF"), "Recibo de haberes");

        new CreatePDF().ProcessPDF(dir, "R1_E.PDF", mode);

        // The copy sits beside the source and is named by the mode: with mode "C" the source
        // R1_E.PDF gives R1_C.PDF.
        string text = new Utilidades().obtenerTextoFicheroPDF(Path.Combine(dir, "R1_" + mode + ".PDF"));
        Assert.Contains("Recibo de haberes", text);
        Assert.Contains(stamp, text);
        using (var copy = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(dir, "R1_" + mode + ".PDF")))
        {
            // The imported source page is drawn by the first Do operator, and the stamp text must
            // come after it, at a later Tj, to lie on top.
            var operators = copy.GetPage(1).Operations.Select(operation => operation.Operator).ToList();
            int page = operators.IndexOf("Do");
            Assert.True(page >= 0 && page < operators.LastIndexOf("Tj"), "the stamp is drawn over the source page");
        }
    }

    [Fact]
    public void ProcessPDF_MissingSource_ThrowsAndWritesNothing()
    {
        // A missing source must fail before any output file is created.
        Assert.ThrowsAny<IOException>(() => new CreatePDF().ProcessPDF(dir, "R9_E.PDF", "X"));

        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void obtenerTextoFicheroPDF_GivesEveryPage()
    {
        OnePage(Path.Combine(dir, "a.pdf"), "CUIL 20-12345678-9");
        OnePage(Path.Combine(dir, "b.pdf"), "Hoja dos");
        var document = new Document();
        var copy = new PdfCopy(document, new FileStream(Path.Combine(dir, "both.pdf"), FileMode.Create));
        document.Open();
        using (var first = new PdfReader(Path.Combine(dir, "a.pdf")))
        using (var second = new PdfReader(Path.Combine(dir, "b.pdf")))
        {
            copy.AddPage(copy.GetImportedPage(first, 1));
            copy.AddPage(copy.GetImportedPage(second, 1));
            document.Close();
        }

        string text = new Utilidades().obtenerTextoFicheroPDF(Path.Combine(dir, "both.pdf"));

        Assert.Contains("20-12345678-9", text);
        Assert.Contains("Hoja dos", text);
    }

    [Fact]
    public void obtenerTextoFicheroPDF_MissingFileIsEmpty_NotAPdfIsNull()
    {
        File.WriteAllText(Path.Combine(dir, "texto.pdf"), "no es un PDF");

        Assert.Equal("", new Utilidades().obtenerTextoFicheroPDF(Path.Combine(dir, "falta.pdf")));
        Assert.Null(new Utilidades().obtenerTextoFicheroPDF(Path.Combine(dir, "texto.pdf")));
    }
}
