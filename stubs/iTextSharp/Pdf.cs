// Stand-in for iTextSharp 5's iTextSharp.text.pdf (not served by the registry): only the members HostSocket calls,
// each wrapping the type of the same name in iTextSharp.LGPLv2.Core (Goc), which does the real work.
extern alias lgpl;
using System;
using System.IO;

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly lgpl::iTextSharp.text.pdf.PdfReader Goc;

        public PdfReader(string filename)
        {
            Goc = new lgpl::iTextSharp.text.pdf.PdfReader(filename);
        }

        public void Close()
        {
            Goc.Close();
        }

        public void Dispose()
        {
            Goc.Dispose();
        }
    }

    public class PdfStamper : IDisposable
    {
        internal readonly lgpl::iTextSharp.text.pdf.PdfStamper Goc;

        private PdfStamper(lgpl::iTextSharp.text.pdf.PdfStamper goc)
        {
            Goc = goc;
            // As iText 5 draws by default: only the layers n0 and n2, no "Signature Not Verified" text.
            goc.SignatureAppearance.Acro6Layers = true;
            SignatureAppearance = new PdfSignatureAppearance(goc.SignatureAppearance);
        }

        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            return new PdfStamper(lgpl::iTextSharp.text.pdf.PdfStamper.CreateSignature(reader.Goc, os, pdfVersion, tempFile, append));
        }

        public void Close()
        {
            Goc.Close();
        }

        public void Dispose()
        {
            Goc.Dispose();
        }
    }

    public class PdfSignatureAppearance
    {
        /// <summary>
        /// Only DESCRIPTION exists here; iText 5's RenderingMode also has NAME_AND_DESCRIPTION,
        /// GRAPHIC_AND_DESCRIPTION and GRAPHIC.
        /// </summary>
        public enum RenderingMode
        {
            DESCRIPTION = lgpl::iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender.Description
        }

        internal readonly lgpl::iTextSharp.text.pdf.PdfSignatureAppearance Goc;

        internal PdfSignatureAppearance(lgpl::iTextSharp.text.pdf.PdfSignatureAppearance goc)
        {
            Goc = goc;
        }

        public string Reason
        {
            get { return Goc.Reason; }
            set { Goc.Reason = value; }
        }

        public string Location
        {
            get { return Goc.Location; }
            set { Goc.Location = value; }
        }

        public string Contact
        {
            get { return Goc.Contact; }
            set { Goc.Contact = value; }
        }

        public DateTime SignDate
        {
            get { return Goc.SignDate; }
            set { Goc.SignDate = value; }
        }

        public Image Image
        {
            // Each get returns a new wrapper around the same inner image, so two reads are not the
            // same reference, unlike iText 5, which returns the stored object.
            get { return Goc.Image == null ? null : new Image(Goc.Image); }
            set { Goc.Image = value == null ? null : value.Goc; }
        }

        public string Layer2Text
        {
            get { return Goc.Layer2Text; }
            set { Goc.Layer2Text = value; }
        }

        public Font Layer2Font
        {
            get { return Goc.Layer2Font == null ? null : new Font(Goc.Layer2Font); }
            set { Goc.Layer2Font = value == null ? null : value.Goc; }
        }

        public RenderingMode SignatureRenderingMode
        {
            get { return (RenderingMode)Goc.Render; }
            set { Goc.Render = (lgpl::iTextSharp.text.pdf.PdfSignatureAppearance.SignatureRender)value; }
        }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Goc.SetVisibleSignature(pageRect.Goc, page, fieldName);
        }
    }

    public class BaseFont
    {
        internal readonly lgpl::iTextSharp.text.pdf.BaseFont Goc;

        private BaseFont(lgpl::iTextSharp.text.pdf.BaseFont goc)
        {
            Goc = goc;
        }

        public static BaseFont CreateFont(string name, string encoding, bool embedded)
        {
            return new BaseFont(lgpl::iTextSharp.text.pdf.BaseFont.CreateFont(name, encoding, embedded));
        }
    }
}
