using System;
using System.Drawing;

namespace ADI2012
{
    /// <summary>
    /// Turns a resource image into the picture type the host's icons take. AxHost's conversion is
    /// COM-only, so the image is wrapped by a plain IPictureDisp instead.
    /// </summary>
    internal static class PictureDispConverter
    {
        public static stdole.IPictureDisp ToIPictureDisp(Image image)
        {
            return new ImagePicture(image);
        }

        private class ImagePicture : stdole.IPictureDisp
        {
            // OLE picture sizes are in HIMETRIC units: hundredths of a millimetre.
            private const double HimetricPerInch = 2540.0;

            private readonly Image image;
            private IntPtr handle;

            public ImagePicture(Image image)
            {
                this.image = image;
            }

            public int Handle
            {
                get
                {
                    if (handle == IntPtr.Zero)
                    {
                        handle = new Bitmap(image).GetHbitmap();
                    }
                    return handle.ToInt32();
                }
            }

            public int hPal { get; set; }

            // PICTYPE_BITMAP
            public short Type
            {
                get { return 1; }
            }

            public int Width
            {
                get { return (int)Math.Round(image.Width * HimetricPerInch / image.HorizontalResolution); }
            }

            public int Height
            {
                get { return (int)Math.Round(image.Height * HimetricPerInch / image.VerticalResolution); }
            }

            public void Render(int hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, IntPtr prcWBounds)
            {
                // Draws the whole picture into the target rectangle.
                using (Graphics graphics = Graphics.FromHdc(new IntPtr(hdc)))
                {
                    graphics.DrawImage(image, x, y, cx, cy);
                }
            }
        }
    }
}
