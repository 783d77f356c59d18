using CommunicationLib.Log;
using LanriRa.Libs.SharedCode;
using SkiaSharp;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LanriRa.Libs.CompressMedia
{
    /// <summary>
    /// Image work through SkiaSharp: smaller JPEG copies of photos, and screen captures on Windows.
    /// </summary>
    public static class CompressImage
    {
        const int maxWidth = 1280;
        const int quality = 60;

        /// <summary>
        /// Scales the longer side down to maxWidth (smaller images keep their size) and saves a JPEG
        /// at the given quality, with the extension of conPath changed to .jpg. The photo is turned
        /// upright from its EXIF orientation first, because the new file carries no EXIF.
        /// Transparent parts become white. Returns the path written, or null when the source is not
        /// an image Skia can read or the file cannot be written.
        /// </summary>
        public static string Compress(string sourceFilePath, string conPath)
        {
            try
            {
                SKBitmap source;
                SKEncodedOrigin origin;
                // The source is read completely and closed before writing, so conPath may even be
                // the source itself.
                using (var codec = SKCodec.Create(sourceFilePath))
                {
                    if (codec == null)
                        return null;
                    origin = codec.EncodedOrigin;
                    source = SKBitmap.Decode(codec);
                }
                if (source == null)
                    return null;
                using (source)
                {
                    int w = source.Width;
                    int h = source.Height;
                    var turn = originMatrix(origin, w, h);
                    // Origins from LeftTop on are turned a quarter, so width and height swap.
                    if (origin >= SKEncodedOrigin.LeftTop)
                    {
                        var x = w;
                        w = h;
                        h = x;
                    }
                    float scale = Math.Min(1f, (float)maxWidth / Math.Max(w, h));
                    int newW = Math.Max(1, (int)Math.Round(w * scale));
                    int newH = Math.Max(1, (int)Math.Round(h * scale));
                    using (var output = new SKBitmap(newW, newH))
                    using (var canvas = new SKCanvas(output))
                    using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
                    {
                        canvas.Clear(SKColors.White);
                        canvas.Scale((float)newW / w, (float)newH / h);
                        canvas.Concat(ref turn);
                        canvas.DrawBitmap(source, 0, 0, paint);
                        canvas.Flush();
                        conPath = Path.ChangeExtension(conPath, ".jpg");
                        save(output, conPath, SKEncodedImageFormat.Jpeg, quality);
                        return conPath;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the whole desktop (every monitor) into a PNG named "Screenshot-" plus a date stamp
        /// made with id, e.g. Screenshot-20240102x03040512_0.png, in the server folder when isServer
        /// is set and in the Convert folder otherwise. Returns its path. It reads the screen through
        /// the Windows user32/gdi32 calls, so on any other system it returns null, as it does on any
        /// failure.
        /// </summary>
        public static string CaptureScreen(string id, bool isServer)
        {
            try
            {
                int left = GetSystemMetrics(SM_XVIRTUALSCREEN);
                int top = GetSystemMetrics(SM_YVIRTUALSCREEN);
                int width = GetSystemMetrics(SM_CXVIRTUALSCREEN);
                int height = GetSystemMetrics(SM_CYVIRTUALSCREEN);
                if (width <= 0 || height <= 0)
                    return null;
                byte[] pixels = new byte[width * height * 4];
                IntPtr screen = GetDC(IntPtr.Zero);
                IntPtr memory = CreateCompatibleDC(screen);
                IntPtr bitmap = CreateCompatibleBitmap(screen, width, height);
                int lines;
                try
                {
                    IntPtr old = SelectObject(memory, bitmap);
                    BitBlt(memory, 0, 0, width, height, screen, left, top, SRCCOPY | CAPTUREBLT);
                    // GetDIBits needs the bitmap out of the memory DC.
                    SelectObject(memory, old);
                    // A negative height asks for the rows top-down, as Skia stores them.
                    var header = new BITMAPINFOHEADER
                    {
                        biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                        biWidth = width,
                        biHeight = -height,
                        biPlanes = 1,
                        biBitCount = 32,
                        biCompression = BI_RGB
                    };
                    lines = GetDIBits(screen, bitmap, 0, (uint)height, pixels, ref header, DIB_RGB_COLORS);
                }
                finally
                {
                    DeleteObject(bitmap);
                    DeleteDC(memory);
                    ReleaseDC(IntPtr.Zero, screen);
                }
                if (lines == 0)
                    return null;

                string folder = isServer ? SavePath.Serverpath : SavePath.Convertpath;
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "Screenshot-" + GUIDMaker.DateMaker(id) + ".png");
                using (var image = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque)))
                {
                    Marshal.Copy(pixels, 0, image.GetPixels(), pixels.Length);
                    save(image, path, SKEncodedImageFormat.Png, 100);
                }
                return path;
            }
            catch
            {
                return null;
            }
        }

        private static void save(SKBitmap bitmap, string path, SKEncodedImageFormat format, int quality)
        {
            using (var image = SKImage.FromBitmap(bitmap))
            using (var data = image.Encode(format, quality))
            using (var file = File.Create(path))
            {
                data.SaveTo(file);
            }
        }

        /// <summary>
        /// Maps the stored pixels (w x h as stored) onto the upright picture, for each EXIF
        /// orientation.
        /// </summary>
        private static SKMatrix originMatrix(SKEncodedOrigin origin, int w, int h)
        {
            switch (origin)
            {
                case SKEncodedOrigin.TopRight:
                    return new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1);
                case SKEncodedOrigin.BottomRight:
                    return new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1);
                case SKEncodedOrigin.BottomLeft:
                    return new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1);
                case SKEncodedOrigin.LeftTop:
                    return new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1);
                case SKEncodedOrigin.RightTop:
                    return new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1);
                case SKEncodedOrigin.RightBottom:
                    return new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1);
                case SKEncodedOrigin.LeftBottom:
                    return new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1);
                default:
                    return SKMatrix.CreateIdentity();
            }
        }

        #region Windows screen
        const int SM_XVIRTUALSCREEN = 76;
        const int SM_YVIRTUALSCREEN = 77;
        const int SM_CXVIRTUALSCREEN = 78;
        const int SM_CYVIRTUALSCREEN = 79;
        const uint SRCCOPY = 0x00CC0020;
        const uint CAPTUREBLT = 0x40000000;
        const uint BI_RGB = 0;
        const uint DIB_RGB_COLORS = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop);
        [DllImport("gdi32.dll")]
        private static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint cLines, byte[] lpvBits, ref BITMAPINFOHEADER lpbmi, uint usage);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr ho);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);
        #endregion
    }
}
