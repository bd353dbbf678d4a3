// Replacement of the iTextSharp 5 API for this project (namespace iTextSharp.text.pdf): hands the work on to iTextSharp.LGPLv2.Core.
extern alias lgpl;

using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;

namespace iTextSharp.text.pdf
{
    /// <summary>
    /// This port has no byte-array or stream constructors, unlike iTextSharp 5, so a reader can
    /// only open a file by name.
    /// </summary>
    public class PdfReader : IDisposable
    {
        /// <summary>
        /// The port opens owner-protected files without asking, so every reader already reads them.
        /// </summary>
        public static bool unethicalreading;

        internal readonly lgpl::iTextSharp.text.pdf.PdfReader Inner;
        internal readonly string FileName;

        public PdfReader(string filename)
        {
            Inner = new lgpl::iTextSharp.text.pdf.PdfReader(filename);
            FileName = filename;
        }

        public int NumberOfPages => Inner.NumberOfPages;

        public IDictionary<string, string> Info => new Dictionary<string, string>(Inner.Info);

        public AcroFields AcroFields => new AcroFields(Inner.AcroFields);

        public Rectangle GetPageSizeWithRotation(int index)
        {
            return new Rectangle(Inner.GetPageSizeWithRotation(index));
        }

        public void Close()
        {
            Inner.Close();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class AcroFields
    {
        private readonly lgpl::iTextSharp.text.pdf.AcroFields inner;

        internal AcroFields(lgpl::iTextSharp.text.pdf.AcroFields inner)
        {
            this.inner = inner;
        }

        public IList<string> GetSignatureNames()
        {
            return inner.GetSignatureNames();
        }
    }

    public class PdfImportedPage
    {
        internal readonly lgpl::iTextSharp.text.pdf.PdfImportedPage Inner;

        internal PdfImportedPage(lgpl::iTextSharp.text.pdf.PdfImportedPage inner)
        {
            Inner = inner;
        }
    }

    public class PdfWriter
    {
        private readonly lgpl::iTextSharp.text.pdf.PdfWriter inner;

        private PdfWriter(lgpl::iTextSharp.text.pdf.PdfWriter inner)
        {
            this.inner = inner;
        }

        public static PdfWriter GetInstance(Document document, Stream os)
        {
            document.Output = os;
            return new PdfWriter(lgpl::iTextSharp.text.pdf.PdfWriter.GetInstance(document.Inner, os));
        }

        public PdfContentByte DirectContent => new PdfContentByte(inner.DirectContent);
        public PdfContentByte DirectContentUnder => new PdfContentByte(inner.DirectContentUnder);

        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber)
        {
            return new PdfImportedPage(inner.GetImportedPage(reader.Inner, pageNumber));
        }

        public void Close()
        {
            inner.Close();
        }
    }

    public class PdfCopy
    {
        private readonly lgpl::iTextSharp.text.pdf.PdfCopy inner;

        public PdfCopy(Document document, Stream os)
        {
            document.Output = os;
            inner = new lgpl::iTextSharp.text.pdf.PdfCopy(document.Inner, os);
        }

        public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber)
        {
            return new PdfImportedPage(inner.GetImportedPage(reader.Inner, pageNumber));
        }

        public void AddPage(PdfImportedPage iPage)
        {
            inner.AddPage(iPage.Inner);
        }
    }

    public class PdfContentByte
    {
        public const int ALIGN_CENTER = lgpl::iTextSharp.text.pdf.PdfContentByte.ALIGN_CENTER;
        public const int ALIGN_RIGHT = lgpl::iTextSharp.text.pdf.PdfContentByte.ALIGN_RIGHT;

        private readonly lgpl::iTextSharp.text.pdf.PdfContentByte inner;

        internal PdfContentByte(lgpl::iTextSharp.text.pdf.PdfContentByte inner)
        {
            this.inner = inner;
        }

        public void SetFontAndSize(BaseFont bf, float size)
        {
            inner.SetFontAndSize(bf.Inner, size);
        }

        public void BeginText()
        {
            inner.BeginText();
        }

        public void ShowTextAligned(int alignment, string text, float x, float y, float rotation)
        {
            inner.ShowTextAligned(alignment, text, x, y, rotation);
        }

        public void EndText()
        {
            inner.EndText();
        }

        public void AddTemplate(PdfImportedPage template, float x, float y)
        {
            inner.AddTemplate(template.Inner, x, y);
        }
    }

    public class BaseFont
    {
        public const string TIMES_ROMAN = lgpl::iTextSharp.text.pdf.BaseFont.TIMES_ROMAN;
        public const string HELVETICA = lgpl::iTextSharp.text.pdf.BaseFont.HELVETICA;
        public const string CP1252 = lgpl::iTextSharp.text.pdf.BaseFont.CP1252;
        public const bool NOT_EMBEDDED = lgpl::iTextSharp.text.pdf.BaseFont.NOT_EMBEDDED;

        internal readonly lgpl::iTextSharp.text.pdf.BaseFont Inner;

        private BaseFont(lgpl::iTextSharp.text.pdf.BaseFont inner)
        {
            Inner = inner;
        }

        public static BaseFont CreateFont(string name, string encoding, bool embedded)
        {
            return new BaseFont(lgpl::iTextSharp.text.pdf.BaseFont.CreateFont(name, encoding, embedded));
        }
    }

    public class PdfStamper
    {
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        /// <summary>
        /// This wrapper keeps only the signature appearance and drops the port's stamper, so it has
        /// no Close or other stamper members, unlike iTextSharp 5; the signature is finished by
        /// MakeSignature.SignDetached alone.
        /// </summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            var stamper = lgpl::iTextSharp.text.pdf.PdfStamper.CreateSignature(reader.Inner, os, pdfVersion, tempFile, append);
            return new PdfStamper { SignatureAppearance = new PdfSignatureAppearance(stamper.SignatureAppearance) { Output = os } };
        }
    }

    public class PdfSignatureAppearance
    {
        public const int CERTIFIED_NO_CHANGES_ALLOWED = lgpl::iTextSharp.text.pdf.PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;

        /// <summary>
        /// Only DESCRIPTION is defined, where iTextSharp 5 has four rendering modes; it takes the
        /// port's Description value, so the cast in SignatureRenderingMode passes it straight
        /// through.
        /// </summary>
        public enum RenderingMode
        {
            DESCRIPTION = lgpl::iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.Description
        }

        internal readonly lgpl::iTextSharp.text.pdf.PdfSignatureAppearance Inner;

        /// <summary>
        /// The stream that the stamper was given; making the signature closes it, as in iTextSharp 5.
        /// </summary>
        internal Stream Output;

        internal PdfSignatureAppearance(lgpl::iTextSharp.text.pdf.PdfSignatureAppearance inner)
        {
            Inner = inner;
            // Without the Acrobat 6 layers the port draws "Signature Not Verified" over the text.
            Inner.Acro6Layers = true;
        }

        /// <summary>
        /// These properties can only be set here, while the iTextSharp 5 class also lets them be
        /// read.
        /// </summary>
        public Font Layer2Font { set => Inner.Layer2Font = value.Inner; }

        public string Layer2Text { set => Inner.Layer2Text = value; }

        public int CertificationLevel { set => Inner.CertificationLevel = value; }

        public string Reason { set => Inner.Reason = value; }

        public string Location { set => Inner.Location = value; }

        public RenderingMode SignatureRenderingMode
        {
            set => Inner.Render = (lgpl::iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender)value;
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Inner.SetVisibleSignature(pageRect.Inner, page, fieldName);
        }
    }
}
