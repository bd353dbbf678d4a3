/*
 * Stamps the first page of a PDF into a new file beside it. The page is imported as a template
 * under freshly drawn content, and Mode selects both the output name's suffix and the text drawn
 * on top. X adds a centered notice near the top, while C and D add a right-aligned receipt line
 * near the bottom; the output holds only page one.
 */
using System;
using System.IO;
using System.Windows;
using iTextSharp.text;
using iTextSharp.text.pdf;


namespace appSolutionRS
{
    public class CreatePDF
    {
        /// <summary>
        /// Writes a new PDF next to the source; Mode X, C or D picks the suffix and stamp text. Any
        /// error is passed on to the caller.
        /// </summary>
        public void ProcessPDF(string di, string filePDF, string Mode)
        {
            try
            {
                string sourcePdfFile = di + @"\" + filePDF;
                // Strips the _E.PDF marker case-sensitively: F001_E.PDF becomes F001, and mode X
                // then writes F001_X.PDF in the same folder. For a Mode other than X, C or D, the
                // target stays the bare stripped name, which resolves against the current
                // directory.
                string filePDF_ori = filePDF.Replace("_E.PDF", "");
                string targetPdfFile = filePDF_ori;

                if (Mode == "X")
                {
                    targetPdfFile = di + @"\" + filePDF_ori + "_X.PDF";

                }
                if (Mode == "C")
                {
                    targetPdfFile = di + @"\" + filePDF_ori + "_C.PDF";

                }
                if (Mode == "D")
                {
                    targetPdfFile = di + @"\" + filePDF_ori + "_D.PDF";

                }


                PdfReader reader = new PdfReader(sourcePdfFile);

                // The page size, with rotation applied, comes from page 1, so the imported page
                // fits the new page exactly.
                iTextSharp.text.Document document = new iTextSharp.text.Document(reader.GetPageSizeWithRotation(1));
                FileStream fs = new FileStream(targetPdfFile, FileMode.Create, FileAccess.Write);

                PdfWriter writer = PdfWriter.GetInstance(document, fs);
                document.Open();

                PdfContentByte cb = writer.DirectContent;

                BaseFont baseFont = BaseFont.CreateFont(BaseFont.TIMES_ROMAN, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                //12 por ej: es el tamañao de fuente
                cb.SetFontAndSize(baseFont, 12);
                cb.BeginText();

                string Txt_Var;

                if (Mode == "X")
                {
                    Txt_Var = "COPIA SIN VALIDEZ LEGAL";
                }
                else
                {
                    Txt_Var = "";
                }

                // Coordinates are PDF points from the bottom-left corner. For modes C and D the
                // text here is empty, so nothing visible is drawn.
                cb.ShowTextAligned(iTextSharp.text.pdf.PdfContentByte.ALIGN_CENTER, Txt_Var, 455, 765, 0);

                cb.EndText();

                BaseFont baseFont2 = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                cb.SetFontAndSize(baseFont2, 8);
                cb.BeginText();

                if (Mode == "C")
                {
                    Txt_Var = "Recibí CONFORME la suma de PESOS";
                    // Right alignment places the end of the text at x, so the longer D text uses
                    // x=230 to end further right than the C text at x=195.
                    cb.ShowTextAligned(iTextSharp.text.pdf.PdfContentByte.ALIGN_RIGHT, Txt_Var, 195, 105, 0);
                }
                if (Mode == "D")
                {
                    Txt_Var = "Recibí en DISCONFORMIDAD la suma de PESOS";
                    cb.ShowTextAligned(iTextSharp.text.pdf.PdfContentByte.ALIGN_RIGHT, Txt_Var, 230, 105, 0);
                }
                if (Mode == "X")
                {
                    Txt_Var = "";
                }

                cb.EndText();

                PdfImportedPage page = writer.GetImportedPage(reader, 1);

                // The imported page goes under the stamps, so opaque page content cannot cover
                // them.
                writer.DirectContentUnder.AddTemplate(page, 0, 0);

                // Closing the document finishes the PDF structure before the underlying stream is
                // closed; reversing these would leave an incomplete file.
                document.Close();

                fs.Close();

                writer.Close();

                reader.Close();
            }
            catch(Exception)
            {
                throw;
            }
        }


        
    }
}
