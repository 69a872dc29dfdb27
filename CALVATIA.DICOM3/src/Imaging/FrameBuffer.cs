using System;
using System.IO;
using System.Linq;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// The pixel data behind an Image.
    /// </summary>
    public class FileMetadata
    {
        internal FileMetadata(Image image)
        {
            FrameBuffer = new FrameBuffer(image);
        }

        public FrameBuffer FrameBuffer { get; }
    }

    /// <summary>
    /// Rescaled pixel values of the frames for measuring. Frames come from the files under the
    /// image's TempFolder, or are decoded when not cached. Masks (Matrix&lt;bool&gt;) address rows
    /// from the bottom of the frame: mask row r is image row Height - 1 - r.
    /// </summary>
    public class FrameBuffer
    {
        private readonly Image _image;

        internal FrameBuffer(Image image)
        {
            _image = image;
        }

        /// <summary>
        /// The rescaled value of the pixel at column x, row y. Colour pixels give their mean.
        /// </summary>
        public double GetValue(int frame, int x, int y)
        {
            return ValueAt(ReadFrame(frame), x, y);
        }

        /// <summary>
        /// Statistics of the rectangle from (x1, y1) to (x2, y2); inclusive takes in the pixels of
        /// row y2 and column x2.
        /// </summary>
        public MesureValue GetMinMax(int frame, int x1, int y1, int x2, int y2, bool inclusive)
        {
            if (!inclusive)
            {
                x2--;
                y2--;
            }

            var region = GetMinMax(frame, x1, y1, x2, y2);
            if (region == null)
                return null;

            var mask = new Matrix<bool>(region.Height, region.Width);
            for (int r = 0; r < region.Height; r++)
                for (int c = 0; c < region.Width; c++)
                    mask[r][c] = true;

            return region.GetMinMax(mask);
        }

        /// <summary>
        /// Statistics of the pixels a mask marks; mask column c is image column c.
        /// </summary>
        public MesureValue GetMinMax(int frame, Matrix<bool> mask)
        {
            return new FrameRegion(this, ReadFrame(frame), 0, _image.Width - 1, 0, _image.Height - 1).GetMinMax(mask);
        }

        /// <summary>
        /// The columns x1 to x2 of a frame, for statistics of a mask over rows y1 to y2; null when
        /// the rectangle lies outside the image.
        /// </summary>
        public FrameRegion GetMinMax(int frame, int x1, int y1, int x2, int y2)
        {
            x1 = Math.Max(0, Math.Min(x1, x2));
            x2 = Math.Min(_image.Width - 1, Math.Max(x1, x2));
            y1 = Math.Max(0, Math.Min(y1, y2));
            y2 = Math.Min(_image.Height - 1, Math.Max(y1, y2));
            if (x1 > x2 || y1 > y2)
                return null;

            return new FrameRegion(this, ReadFrame(frame), x1, x2, y1, y2);
        }

        internal Image Image => _image;

        internal double ValueAt(byte[] pixels, int x, int y)
        {
            var samples = _image.SamplesPerPixel;
            var index = (y * _image.Width + x) * samples;
            if (samples == 1)
                return _image.Rescale(_image.GetSample(pixels, index));

            double sum = 0;
            for (int s = 0; s < samples; s++)
                sum += _image.GetSample(pixels, index + s);

            return sum / samples;
        }

        private byte[] ReadFrame(int frame)
        {
            var file = string.IsNullOrEmpty(_image.TempFolder) ? null : Path.Combine(_image.TempFolder, frame.ToString());
            if (file != null && File.Exists(file))
                return File.ReadAllBytes(file);

            using (var decoder = new PixelDataDecoder(_image))
            {
                var pixels = decoder.DecodeFrames().Skip(frame).FirstOrDefault();
                if (pixels == null)
                    throw new ArgumentOutOfRangeException(nameof(frame));

                return pixels;
            }
        }
    }

    /// <summary>
    /// Part of a frame: columns OffsetX to OffsetX + Width - 1 over the full Height. A mask row r
    /// is image row Height - 1 - r and mask column c is image column OffsetX + c; only the rows
    /// of the region's rectangle count.
    /// </summary>
    public class FrameRegion
    {
        private readonly FrameBuffer _buffer;
        private readonly byte[] _pixels;
        private readonly int _y1;
        private readonly int _y2;

        internal FrameRegion(FrameBuffer buffer, byte[] pixels, int x1, int x2, int y1, int y2)
        {
            _buffer = buffer;
            _pixels = pixels;
            _y1 = y1;
            _y2 = y2;
            OffsetX = x1;
            Width = x2 - x1 + 1;
            Height = buffer.Image.Height;
        }

        public int OffsetX { get; }

        public int Width { get; }

        public int Height { get; }

        public MesureValue GetMinMax(Matrix<bool> mask)
        {
            var result = new MesureValue();
            double sum = 0, squares = 0;
            var rows = Math.Min(mask.Rows, Height);
            for (int r = 0; r < rows; r++)
            {
                var y = Height - 1 - r;
                if (y < _y1 || y > _y2)
                    continue;

                var row = mask[r];
                var columns = Math.Min(row.Length, Width);
                for (int c = 0; c < columns; c++)
                {
                    if (!row[c])
                        continue;

                    var value = _buffer.ValueAt(_pixels, OffsetX + c, y);
                    if (result.Count == 0 || value < result.Min)
                        result.Min = value;
                    if (result.Count == 0 || value > result.Max)
                        result.Max = value;

                    sum += value;
                    squares += value * value;
                    result.Count++;
                }
            }

            if (result.Count > 0)
            {
                result.Mean = sum / result.Count;
                result.StandardDeviation = Math.Sqrt(Math.Max(0, squares / result.Count - result.Mean * result.Mean));
            }

            return result;
        }
    }

    /// <summary>
    /// Statistics of the rescaled values in a measured area.
    /// </summary>
    public class MesureValue
    {
        public double Min { get; set; }

        public double Max { get; set; }

        public double Mean { get; set; }

        public double StandardDeviation { get; set; }

        public int Count { get; set; }
    }
}
