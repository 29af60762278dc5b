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
            return new ImagePicture(new Bitmap(image));
        }

        private class ImagePicture : stdole.IPictureDisp
        {
            // OLE picture sizes are in HIMETRIC units: hundredths of a millimetre.
            private const double HimetricPerInch = 2540.0;

            private readonly Bitmap bitmap;
            private IntPtr handle;

            public ImagePicture(Bitmap bitmap)
            {
                this.bitmap = bitmap;
            }

            public int Handle
            {
                get
                {
                    if (handle == IntPtr.Zero)
                    {
                        handle = bitmap.GetHbitmap();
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
                get { return (int)Math.Round(bitmap.Width * HimetricPerInch / bitmap.HorizontalResolution); }
            }

            public int Height
            {
                get { return (int)Math.Round(bitmap.Height * HimetricPerInch / bitmap.VerticalResolution); }
            }

            public void Render(int hdc, int x, int y, int cx, int cy, int xSrc, int ySrc, int cxSrc, int cySrc, IntPtr prcWBounds)
            {
                // Draws the whole picture into the target rectangle.
                using (Graphics graphics = Graphics.FromHdc(new IntPtr(hdc)))
                {
                    graphics.DrawImage(bitmap, x, y, cx, cy);
                }
            }
        }
    }
}
