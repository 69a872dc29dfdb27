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

            var image = new Image();
            image.BitsAllocated = 8;
            image.BitsStored = 8;
            image.HighBit = 7;
            string windowWidth = null;
            string windowCenter = null;

            try
            {
                using (var reader = new ElementReader(input, true))
                {
                    while (input.Position < input.Length)
                    {
                        var element = reader.Read();

                        switch (element.TagNumberUInt32)
                        {
                            case 0x00020010:
                                image.TransferSyntaxUID = Text(element);
                                break;
                            case 0x00080008:
                                image.ImageType = Text(element);
                                break;
                            case 0x00080018:
                                image.SOPInstanceUID = Text(element);
                                break;
                            case 0x00180050:
                                image.SliceThickness = Number(element);
                                break;
                            case 0x00180088:
                                image.SpacingBetweenSlices = Number(element);
                                break;
                            case 0x00200013:
                                image.InstanceNumber = (int?)Number(element);
                                break;
                            case 0x00200020:
                                image.PatientOrientation = Text(element);
                                break;
                            case 0x00200032:
                                image.ImagePositionPatient = Text(element).ToImagePositionPatient();
                                break;
                            case 0x00200037:
                                image.ImageOrientationPatient = Text(element).ToImageOrientationPatient();
                                break;
                            case 0x00201041:
                                image.SliceLocation = Number(element);
                                break;
                            case 0x00280002:
                                image.SamplesPerPixel = DataReader.ReadInt32(element) ?? 1;
                                break;
                            case 0x00280004:
                                image.PhotometricInterpretation = Text(element);
                                break;
                            case 0x00280006:
                                image.PlanarConfiguration = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case 0x00280008:
                                image.NumberOfFrames = Math.Max(1, (int?)Number(element) ?? 1);
                                break;
                            case 0x00280010:
                                image.Height = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case 0x00280011:
                                image.Width = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case 0x00280030:
                                image.PixelSpacing = Text(element).ToPixelSpacing();
                                break;
                            case 0x00280034:
                                image.PixelAspectRatio = Text(element).ToPixelAspectRatio();
                                break;
                            case 0x00280100:
                                image.BitsAllocated = DataReader.ReadInt32(element) ?? 8;
                                break;
                            case 0x00280101:
                                image.BitsStored = DataReader.ReadInt32(element) ?? 8;
                                break;
                            case 0x00280102:
                                image.HighBit = DataReader.ReadInt32(element) ?? 7;
                                break;
                            case 0x00280103:
                                image.PixelRepresentation = DataReader.ReadInt32(element) ?? 0;
                                break;
                            case 0x00281050:
                                windowCenter = Text(element);
                                break;
                            case 0x00281051:
                                windowWidth = Text(element);
                                break;
                            case 0x00281052:
                                image.RescaleIntercept = (int)Math.Round(Number(element) ?? 0);
                                break;
                            case 0x00281053:
                                image.RescaleSlope = Number(element) ?? 1.0;
                                break;
                            case 0x00281054:
                                image.RescaleType = Text(element);
                                break;
                            case 0x00282110:
                                image.LossyImageCompression = Text(element) == "01";
                                break;
                            case 0x7FE00010:
                                image.PixelData = (int)((StreamData)element.Data).Posision;
                                break;
                        }

                        if (image.PixelData >= 0)
                            break;
                    }
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }

            image.WindowLevels = windowWidth.ToWindowLevels(windowCenter);

            return image;
        }

        private static string Text(Element element)
        {
            var values = DataReader.ReadStringArray(element);
            if (values == null || values.Length == 0)
                return null;

            return string.Join("\\", values).Trim('\0', ' ');
        }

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
