// Stand-in for iTextSharp 5's iTextSharp.text (not served by the registry): only the members HostSocket calls,
// each wrapping the type of the same name in iTextSharp.LGPLv2.Core (Goc), which does the real work.
extern alias lgpl;

namespace iTextSharp.text
{
    public class Image
    {
        internal readonly lgpl::iTextSharp.text.Image Goc;

        internal Image(lgpl::iTextSharp.text.Image goc)
        {
            Goc = goc;
        }

        public static Image GetInstance(byte[] imgb)
        {
            return new Image(lgpl::iTextSharp.text.Image.GetInstance(imgb));
        }

        public void ScaleAbsolute(float newWidth, float newHeight)
        {
            Goc.ScaleAbsolute(newWidth, newHeight);
        }
    }

    public class Rectangle
    {
        public const int BOX = lgpl::iTextSharp.text.Rectangle.BOX;
        internal readonly lgpl::iTextSharp.text.Rectangle Goc;

        public Rectangle(float llx, float lly, float urx, float ury, int rotation)
        {
            Goc = new HinhXoay(llx, lly, urx, ury, rotation);
        }

        public int Border
        {
            get { return Goc.Border; }
            set { Goc.Border = value; }
        }

        public BaseColor BorderColor
        {
            // Each get wraps the inner color anew, so the result is never the same reference
            // twice, unlike iText 5's getter.
            get { return Goc.BorderColor == null ? null : new BaseColor(Goc.BorderColor); }
            set { Goc.BorderColor = value == null ? null : value.Goc; }
        }

        public float BorderWidth
        {
            get { return Goc.BorderWidth; }
            set { Goc.BorderWidth = value; }
        }

        private class HinhXoay : lgpl::iTextSharp.text.Rectangle
        {
            public HinhXoay(float llx, float lly, float urx, float ury, int rotation) : base(llx, lly, urx, ury)
            {
                this.rotation = rotation;
            }
        }
    }

    public class BaseColor
    {
        public static readonly BaseColor RED = new BaseColor(lgpl::iTextSharp.text.BaseColor.Red);
        internal readonly lgpl::iTextSharp.text.BaseColor Goc;

        public BaseColor(int red, int green, int blue) : this(new lgpl::iTextSharp.text.BaseColor(red, green, blue))
        {
        }

        internal BaseColor(lgpl::iTextSharp.text.BaseColor goc)
        {
            Goc = goc;
        }
    }

    public class Font
    {
        public const int NORMAL = lgpl::iTextSharp.text.Font.NORMAL;
        public const int BOLD = lgpl::iTextSharp.text.Font.BOLD;
        internal readonly lgpl::iTextSharp.text.Font Goc;

        public Font(pdf.BaseFont bf, float size, int style)
        {
            Goc = new lgpl::iTextSharp.text.Font(bf.Goc, size, style);
        }

        internal Font(lgpl::iTextSharp.text.Font goc)
        {
            Goc = goc;
        }

        public BaseColor Color
        {
            get { return Goc.Color == null ? null : new BaseColor(Goc.Color); }
            set { Goc.Color = value == null ? null : value.Goc; }
        }
    }
}
