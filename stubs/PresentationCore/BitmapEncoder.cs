// Stand-in for WPF's System.Windows.Media.Imaging.BitmapEncoder, JpegBitmapEncoder and
// PngBitmapEncoder (PresentationCore): Frames, Save and QualityLevel, writing real JPEG and PNG
// through System.Drawing (libgdiplus under Mono).
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapEncoder
    {
        internal BitmapEncoder()
        {
        }

        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        /// <summary>
        /// Writes the first frame to the stream. JPEG and PNG hold one image each.
        /// </summary>
        public virtual void Save(Stream stream)
        {
            using (var bitmap = ToBitmap(Frames[0]))
            {
                Save(bitmap, stream);
            }
        }

        internal abstract void Save(Bitmap bitmap, Stream stream);

        private static Bitmap ToBitmap(BitmapSource source)
        {
            var width = source.PixelWidth;
            var height = source.PixelHeight;
            // Any non-gray source is copied as three bytes per pixel; WPF encoders convert from
            // any pixel format.
            var gray = source.Format.IsGray;
            var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            try
            {
                var row = new byte[Math.Abs(data.Stride)];
                for (int y = 0; y < height; y++)
                {
                    var offset = y * source.Stride;
                    if (gray)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            var v = source.Pixels[offset + x];
                            row[x * 3 + 0] = v;
                            row[x * 3 + 1] = v;
                            row[x * 3 + 2] = v;
                        }
                    }
                    else
                    {
                        Buffer.BlockCopy(source.Pixels, offset, row, 0, width * 3);
                    }

                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, width * 3);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }
    }

    public sealed class JpegBitmapEncoder : BitmapEncoder
    {
        /// <summary>
        /// JPEG quality from 1 (smallest) to 100 (best); 75 unless set.
        /// </summary>
        public int QualityLevel { get; set; } = 75;

        internal override void Save(Bitmap bitmap, Stream stream)
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (var parameters = new EncoderParameters(1))
            {
                // No range check here; WPF's setter rejects values outside 1 to 100.
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)QualityLevel);
                bitmap.Save(stream, codec, parameters);
            }
        }
    }

    public sealed class PngBitmapEncoder : BitmapEncoder
    {
        internal override void Save(Bitmap bitmap, Stream stream)
        {
            bitmap.Save(stream, ImageFormat.Png);
        }
    }
}
