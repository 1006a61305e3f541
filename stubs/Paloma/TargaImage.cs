// Stand-in for Paloma.TargaImage, a published .tga reader that no package registry serves: it
// decodes with the Pfim package and returns a 32bpp ARGB bitmap, as Common.TexTure.Load expects.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Paloma
{
    public class TargaImage
    {
        public static Bitmap LoadTargaImage(string path)
        {
            using (Pfim.IImage image = Pfim.Pfim.FromFile(path))
            {
                int bytes = image.BitsPerPixel / 8;
                if (image.Format != Pfim.ImageFormat.Rgb24 && image.Format != Pfim.ImageFormat.Rgba32 && image.Format != Pfim.ImageFormat.Rgb8)
                    throw new NotSupportedException("Targa pixel format " + image.Format + " is not supported.");
                // Pfim gives rows top to bottom in B, G, R(, A) order, the byte order of
                // Format32bppArgb; grey images have one byte a pixel.
                byte[] bgra = new byte[image.Width * image.Height * 4];
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                    {
                        int from = y * image.Stride + x * bytes;
                        int to = (y * image.Width + x) * 4;
                        for (int c = 0; c < 3; c++)
                            bgra[to + c] = image.Data[from + (bytes == 1 ? 0 : c)];
                        bgra[to + 3] = bytes == 4 ? image.Data[from + 3] : (byte)255;
                    }
                Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < image.Height; y++)
                    Marshal.Copy(bgra, y * image.Width * 4, data.Scan0 + y * data.Stride, image.Width * 4);
                bitmap.UnlockBits(data);
                return bitmap;
            }
        }
    }
}
