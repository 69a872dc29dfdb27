/*
 * Sorts a stack of single-frame slices along their common normal and reslices it into coronal and
 * sagittal planes. The constructor sorts the stack once. ReadyCoronal or ReadySagittal then checks
 * that the slices match and fills Results with one pixel-less Image per plane. DecodeCoronalFrame
 * or DecodeSagittalFrame builds a plane's pixels by index and stores its stored-value range into
 * that Image. Slice pixels are loaded on the first decode and kept for both directions, and
 * because a decode index addresses Results, the matching Ready call must come first.
 */
using System;
using System.IO;
using System.Linq;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Builds coronal and sagittal planes from a stack of parallel single-frame monochrome slices
    /// of one size. Images is the stack ordered along the slice normal (by Image Position, else
    /// Slice Location, else Instance Number). Coronal plane s is row s of every slice, sagittal
    /// plane s is column s; the last slice of the stack is the top row of a plane.
    /// </summary>
    public class MPRCreator
    {
        /// <summary>
        /// Guards the one-time load of _slices, so concurrent decodes read or decode the slices
        /// only once.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// First frame of each slice in stack order, BytesPerSample bytes per sample, little
        /// endian; null until LoadSlices succeeds.
        /// </summary>
        private byte[][] _slices;

        public MPRCreator(Image[] images)
        {
            // This order fixes every later step: plane row k always comes from slice Images.Length
            // - 1 - k.
            Images = Sort(images);
            Results = new Image[0];
        }

        public Image[] Images { get; }

        /// <summary>
        /// The planes made by the last ReadyCoronal or ReadySagittal, by index.
        /// </summary>
        public Image[] Results { get; private set; }

        /// <summary>
        /// Returns false and leaves Results as it was when the stack can't be resliced; otherwise
        /// makes Images[0].Height planes, each Images[0].Width wide with one row per slice.
        /// </summary>
        public bool ReadyCoronal()
        {
            if (!CanBuild())
                return false;

            Results = Enumerable.Range(0, Images[0].Height).Select(s => CreateResult(Images[0].Width, s, Images[0].PixelSpacing?.X)).ToArray();
            return true;
        }

        /// <summary>
        /// Makes Images[0].Width planes, each Images[0].Height wide, using the row spacing
        /// PixelSpacing.Y as the spacing along a plane row.
        /// </summary>
        public bool ReadySagittal()
        {
            if (!CanBuild())
                return false;

            Results = Enumerable.Range(0, Images[0].Width).Select(s => CreateResult(Images[0].Height, s, Images[0].PixelSpacing?.Y)).ToArray();
            return true;
        }

        public byte[] DecodeCoronalFrame(int index)
        {
            var first = Images[0];
            var bytes = first.BytesPerSample;
            var rowLength = first.Width * bytes;
            var slices = LoadSlices();
            var output = new byte[rowLength * slices.Length];

            // Copies row index of each slice whole, last slice first; e.g. 3 slices of width 4 at
            // 8 bits and index 1 put bytes 4..7 of slice 2 into output row 0 and those of slice 0
            // into row 2.
            for (int k = 0; k < slices.Length; k++)
                Buffer.BlockCopy(slices[slices.Length - 1 - k], index * rowLength, output, k * rowLength, rowLength);

            // Results[index] must be the plane made by ReadyCoronal; its MaxValues and MinValues
            // are replaced on each decode.
            SetMinMax(Results[index], output);
            return output;
        }

        public byte[] DecodeSagittalFrame(int index)
        {
            var first = Images[0];
            var bytes = first.BytesPerSample;
            var slices = LoadSlices();
            var rowLength = first.Height * bytes;
            var output = new byte[rowLength * slices.Length];

            for (int k = 0; k < slices.Length; k++)
            {
                var slice = slices[slices.Length - 1 - k];
                // A slice column is not contiguous, so each sample is copied alone; e.g. width 4,
                // 2 bytes, index 3 and r 1 read from byte (1*4+3)*2 = 14 and write at k*rowLength
                // + 2.
                for (int r = 0; r < first.Height; r++)
                    Buffer.BlockCopy(slice, (r * first.Width + index) * bytes, output, k * rowLength + r * bytes, bytes);
            }

            SetMinMax(Results[index], output);
            return output;
        }

        /// <summary>
        /// The first slice of the stack, whose height is the number of coronal planes; null when no
        /// plane can be built.
        /// </summary>
        public Image GetCoronalFirstImage() => CanBuild() ? Images[0] : null;

        /// <summary>
        /// The first slice of the stack, whose width is the number of sagittal planes; null when no
        /// plane can be built.
        /// </summary>
        public Image GetSagittalFirstImage() => CanBuild() ? Images[0] : null;

        private bool CanBuild()
        {
            // With one slice a plane has a single row and the mean slice distance has no gap to
            // average.
            if (Images.Length < 2)
                return false;

            var first = Images[0];
            // Only the first slice is checked for a nonzero size, and every slice must match it;
            // the copy arithmetic relies on one sample per pixel with the same width and sign.
            return first.Width > 0 && first.Height > 0 && Images.All(i =>
                i.Width == first.Width &&
                i.Height == first.Height &&
                i.SamplesPerPixel == 1 &&
                i.NumberOfFrames == 1 &&
                i.BitsAllocated == first.BitsAllocated &&
                i.PixelRepresentation == first.PixelRepresentation);
        }

        private Image CreateResult(int width, int index, double? spacing)
        {
            var first = Images[0];
            var result = new Image();
            result.Width = width;
            result.Height = Images.Length;
            result.InstanceNumber = index + 1;
            result.SamplesPerPixel = 1;
            result.NumberOfFrames = 1;
            result.PhotometricInterpretation = first.PhotometricInterpretation;
            result.BitsAllocated = first.BitsAllocated;
            result.BitsStored = first.BitsStored;
            result.HighBit = first.HighBit;
            result.PixelRepresentation = first.PixelRepresentation;
            result.RescaleSlope = first.RescaleSlope;
            result.RescaleIntercept = first.RescaleIntercept;
            result.RescaleType = first.RescaleType;
            result.WindowLevels = first.WindowLevels;
            result.ImageType = first.ImageType;
            // Plane bytes come from decoded frames, which are uncompressed little endian, so this
            // syntax is used instead of the slices' own.
            result.TransferSyntaxUID = TransferSyntaxUID.EXPLICIT_VR_LITTLE_ENDIAN;

            var between = SliceSpacing();
            // PixelSpacing stays null when the in-plane spacing is missing or no slice distance is
            // known; Y is the distance between slices.
            if (spacing.HasValue && between > 0)
                result.PixelSpacing = new PixelSpacing(spacing.Value, between);

            return result;
        }

        /// <summary>
        /// Mean distance between neighbouring slices along the stack.
        /// </summary>
        private double SliceSpacing()
        {
            var positions = Images.Select(Position).ToArray();
            if (positions.Any(p => !p.HasValue))
                return Images[0].SpacingBetweenSlices ?? Images[0].SliceThickness ?? 0;

            // Here Sort has ordered by these positions, so this averages the gaps; e.g. positions
            // 10, 12.5 and 15 give 5 / 2 = 2.5.
            return Math.Abs(positions[positions.Length - 1].Value - positions[0].Value) / (positions.Length - 1);
        }

        private byte[][] LoadSlices()
        {
            lock (_lock)
            {
                if (_slices == null)
                {
                    _slices = Images.Select(image =>
                    {
                        var file = string.IsNullOrEmpty(image.TempFolder) ? null : Path.Combine(image.TempFolder, "0");
                        // A cached frame file named 0 is read when present; otherwise the first
                        // frame is decoded from the source.
                        var pixels = file != null && File.Exists(file) ? File.ReadAllBytes(file) : new PixelDataDecoder(image).DecodeFirstFrame();
                        // A short frame would let the copy offsets run past its end; on this throw
                        // _slices stays null, so the next call loads again.
                        if (pixels == null || pixels.Length < image.DecodedFrameLength)
                            throw new InvalidDataException("No pixel data for " + image.SOPInstanceUID);

                        return pixels;
                    }).ToArray();
                }

                return _slices;
            }
        }

        private static void SetMinMax(Image image, byte[] pixels)
        {
            var max = int.MinValue;
            var min = int.MaxValue;
            // The sample count is plane width times slice count; GetSample takes a sample index
            // and doubles it itself for 16-bit data.
            var count = image.Width * image.Height;
            for (int i = 0; i < count; i++)
            {
                var v = image.GetSample(pixels, i);
                if (v > max)
                    max = v;
                if (v < min)
                    min = v;
            }

            image.MaxValues = new[] { max };
            image.MinValues = new[] { min };
        }

        private static Image[] Sort(Image[] images)
        {
            // Position order is used only when every slice has one, then Slice Location when every
            // slice has it, else Instance Number with a missing number sorted as 0.
            if (images.Length > 0 && images.All(i => Position(i).HasValue))
                return images.OrderBy(i => Position(i).Value).ToArray();
            if (images.All(i => i.SliceLocation.HasValue))
                return images.OrderBy(i => i.SliceLocation.Value).ToArray();

            return images.OrderBy(i => i.InstanceNumber ?? 0).ToArray();
        }

        /// <summary>
        /// Where a slice lies along its normal.
        /// </summary>
        private static double? Position(Image image)
        {
            // Position and both direction cosines with three parts are needed; otherwise null,
            // which sends Sort to a fallback order.
            if (image.ImagePositionPatient == null || image.ImageOrientationPatient?.Row == null || image.ImageOrientationPatient.Column == null ||
                image.ImageOrientationPatient.Row.Length < 3 || image.ImageOrientationPatient.Column.Length < 3)
                return null;

            var normal = image.ImageOrientationPatient.Normal;
            var p = image.ImagePositionPatient;
            // Projects the position onto the slice's own normal; e.g. row (1,0,0) and column
            // (0,1,0) give normal (0,0,1), so the result is Z.
            return normal[0] * p.X + normal[1] * p.Y + normal[2] * p.Z;
        }
    }
}
