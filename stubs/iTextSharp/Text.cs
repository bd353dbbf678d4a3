// Replacement of the iTextSharp 5 API for this project (namespace iTextSharp.text): hands the work on to iTextSharp.LGPLv2.Core.
extern alias lgpl;

namespace iTextSharp.text
{
    public class Rectangle
    {
        internal readonly lgpl::iTextSharp.text.Rectangle Inner;

        internal Rectangle(lgpl::iTextSharp.text.Rectangle inner)
        {
            Inner = inner;
        }

        public Rectangle(float llx, float lly, float urx, float ury)
            : this(new lgpl::iTextSharp.text.Rectangle(llx, lly, urx, ury))
        {
        }
    }

    public class Document
    {
        internal readonly lgpl::iTextSharp.text.Document Inner;

        /// <summary>
        /// The stream that a writer or a copy was given for this document; closing the document closes it, as in iTextSharp 5.
        /// </summary>
        internal System.IO.Stream Output;

        public Document()
        {
            Inner = new lgpl::iTextSharp.text.Document();
        }

        public Document(Rectangle pageSize)
        {
            Inner = new lgpl::iTextSharp.text.Document(pageSize.Inner);
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
            Output?.Close();
        }
    }

    public class Font
    {
        public enum FontFamily
        {
            HELVETICA = lgpl::iTextSharp.text.Font.HELVETICA
        }

        public const int NORMAL = lgpl::iTextSharp.text.Font.NORMAL;

        internal readonly lgpl::iTextSharp.text.Font Inner;

        public Font(FontFamily family, float size, int style)
        {
            Inner = new lgpl::iTextSharp.text.Font((int)family, size, style);
        }
    }
}
