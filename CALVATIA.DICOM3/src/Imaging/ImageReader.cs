using System;
using System.Globalization;
using System.IO;
using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Util;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// Reads the image attributes of a DICOM file, up to its Pixel Data.
    /// </summary>
    public static class ImageReader
    {
        /// <summary>
        /// Returns null when the stream does not hold a DICOM file: no "DICM" marker after the
        /// 128-byte preamble.
        /// </summary>
        public static Image Read(Stream input)
        {
            // The preamble is expected at the current position, not necessarily at offset 0. On
            // success, the stream is left just past the marker, where the first meta element
            // starts.
            var start = input.Position;
            var hasMarker = false;
            if (input.Length - start >= 132)
            {
                var marker = new byte[4];
                input.Position = start + 128;
                hasMarker = input.Read(marker, 0, 4) == 4 && marker[0] == 'D' && marker[1] == 'I' && marker[2] == 'C' && marker[3] == 'M';
            }

            if (!hasMarker)
                return null;

            // These defaults describe 8-bit data and apply when the bit attributes are absent.
            var image = new Image();
            image.BitsAllocated = 8;
            image.BitsStored = 8;
            image.HighBit = 7;
            string windowWidth = null;
            string windowCenter = null;

            try
            {
                // leaveOpen is true so the caller's stream stays open.
                using (var reader = new ElementReader(input, true))
                {
                    while (input.Position < input.Length)
                    {
                        var element = reader.Read();

                        switch (element.TagNumberUInt32)
                        {
                            case (uint)Tag.TRANSFER_SYNTAX_UID:
                                image.TransferSyntaxUID = Text(element);
                                break;
                            case (uint)Tag.IMAGE_TYPE:
                                image.ImageType = Text(element);
                                break;
                            case (uint)Tag.SOP_INSTANCE_UID:
                                image.SOPInstanceUID = Text(element);
                                break;
                            case (uint)Tag.SLICE_THICKNESS:
                                image.SliceThickness = Number(element);
                                break;
                            case (uint)Tag.SPACING_BETWEEN_SLICES:
                                image.SpacingBetweenSlices = Number(element);
                                break;
                            case (uint)Tag.INSTANCE_NUMBER:
                                // The value is parsed as a double and then truncated toward zero
                                // by the cast.
                                image.InstanceNumber = (int?)Number(element);
                                break;
                            case (uint)Tag.PATIENT_ORIENTATION:
                                image.PatientOrientation = Text(element);
                                break;
                            case (uint)Tag.IMAGE_POSITION_PATIENT:
                                image.ImagePositionPatient = Text(element).ToImagePositionPatient();
                                break;
                            case (uint)Tag.IMAGE_ORIENTATION_PATIENT:
                                image.ImageOrientationPatient = Text(element).ToImageOrientationPatient();
                                break;
                            case (uint)Tag.SLICE_LOCATION:
                                image.SliceLocation = Number(element);
                                break;
                            case (uint)Tag.SAMPLES_PER_PIXEL:
                                image.SamplesPerPixel = DataReader.ReadInt32(element) ?? 1;
                                break;
                            case (uint)Tag.PHOTOMETRIC_INTERPRETATION:
                                image.PhotometricInterpretation = Text(element);
                                break;
                            case (uint)Tag.PLANAR_CONFIGURATION:
                                image.PlanarConfiguration = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case (uint)Tag.NUMBER_OF_FRAMES:
                                // A missing, unparsable, zero or negative frame count becomes 1.
                                image.NumberOfFrames = Math.Max(1, (int?)Number(element) ?? 1);
                                break;
                            case (uint)Tag.ROWS:
                                image.Height = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case (uint)Tag.COLUMNS:
                                image.Width = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case (uint)Tag.PIXEL_SPACING:
                                image.PixelSpacing = Text(element).ToPixelSpacing();
                                break;
                            case (uint)Tag.PIXEL_ASPECT_RATIO:
                                image.PixelAspectRatio = Text(element).ToPixelAspectRatio();
                                break;
                            case (uint)Tag.BITS_ALLOCATED:
                                image.BitsAllocated = DataReader.ReadInt32(element) ?? 8;
                                break;
                            case (uint)Tag.BITS_STORED:
                                image.BitsStored = DataReader.ReadInt32(element) ?? 8;
                                break;
                            case (uint)Tag.HIGH_BIT:
                                image.HighBit = DataReader.ReadInt32(element) ?? 7;
                                break;
                            case (uint)Tag.PIXEL_REPRESENTATION:
                                image.PixelRepresentation = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case (uint)Tag.WINDOW_CENTER:
                                windowCenter = Text(element);
                                break;
                            case (uint)Tag.WINDOW_WIDTH:
                                windowWidth = Text(element);
                                break;
                            case (uint)Tag.RESCALE_INTERCEPT:
                                // The intercept is rounded to an integer. For example, -1024.4
                                // becomes -1024.
                                image.RescaleIntercept = (int)Math.Round(Number(element) ?? 0);
                                break;
                            case (uint)Tag.RESCALE_SLOPE:
                                image.RescaleSlope = Number(element) ?? 1.0;
                                break;
                            case (uint)Tag.RESCALE_TYPE:
                                image.RescaleType = Text(element);
                                break;
                            case (uint)Tag.LOSSY_IMAGE_COMPRESSION:
                                // "01" marks lossy compression. Any other present value sets
                                // false.
                                image.LossyImageCompression = Text(element) == "01";
                                break;
                            case (uint)Tag.PIXEL_DATA:
                                // This records the byte offset where the Pixel Data value starts
                                // in the stream.
                                image.PixelData = (int)((StreamData)element.Data).Posision;
                                break;
                        }

                        // Reading stops at Pixel Data; elements after it are not examined.
                        if (image.PixelData >= 0)
                            break;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // A stream that ends inside an element is treated like a non-DICOM stream.
                return null;
            }

            // Window Center and Width are combined only after the loop; either may be null.
            image.WindowLevels = windowWidth.ToWindowLevels(windowCenter);

            return image;
        }

        /// <summary>
        /// Values are joined with a backslash, the DICOM value separator, and NUL and space padding
        /// is trimmed. Returns null when there are no values.
        /// </summary>
        private static string Text(Element element)
        {
            var values = DataReader.ReadStringArray(element);
            if (values == null || values.Length == 0)
                return null;

            return string.Join("\\", values).Trim('\0', ' ');
        }

        /// <summary>
        /// Only the first value is used. Invariant culture makes '.' the decimal point on any
        /// locale. For example, "1.5\2.0" gives 1.5.
        /// </summary>
        private static double? Number(Element element)
        {
            var text = Text(element);
            if (string.IsNullOrEmpty(text))
                return null;

            var first = text.Split('\\')[0].Trim();
            double value;
            if (double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;

            return null;
        }
    }
}
