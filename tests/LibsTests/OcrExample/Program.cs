using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using CALVATIA.Imaging.OCR;

namespace OcrExample
{
    // Renders the given text (large, black on white) into a PNG, reads the PNG back through Reader and
    // prints what Reader read. Usage: mono OcrExample.exe [text] [png path]
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var text = args.Length > 0 ? args[0] : "CALVATIA-2024";
            var png = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ocr-example.png");

            using (var bitmap = new Bitmap(60 + 40 * text.Length, 120))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 48, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 20, 30);
                bitmap.Save(png, ImageFormat.Png);
            }

            using (var image = new Bitmap(png))
            using (var reader = new Reader())
            {
                Console.WriteLine(reader.ReadText(image).Trim());
            }
            return 0;
        }
    }
}
