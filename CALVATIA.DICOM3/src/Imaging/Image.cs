using System.Runtime.Serialization;

namespace CALVATIA.DICOM3.Imaging
{
    /// <summary>
    /// The image attributes of one DICOM instance, with where its pixel data is: SourceFile and the
    /// file offset PixelData (-1 when there is none). Decoded frames are cached as files named by
    /// frame index under TempFolder. MaxValues and MinValues are the smallest and largest stored
    /// values per frame, filled in as PixelDataDecoder decodes the frames.
    /// </summary>
    public class Image
    {
        public Image()
        {
            PixelData = -1;
            RescaleSlope = 1.0;
            NumberOfFrames = 1;
            SamplesPerPixel = 1;
        }

        public string SOPInstanceUID { get; set; }

        public string TransferSyntaxUID { get; set; }

        public string ImageType { get; set; }

        public int? InstanceNumber { get; set; }

        public bool LossyImageCompression { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int NumberOfFrames { get; set; }

        public int SamplesPerPixel { get; set; }

        public string PhotometricInterpretation { get; set; }

        public int PlanarConfiguration { get; set; }

        public int BitsAllocated { get; set; }

        public int BitsStored { get; set; }

        public int HighBit { get; set; }

        public int PixelRepresentation { get; set; }

        public double RescaleSlope { get; set; }

        public int RescaleIntercept { get; set; }

        public string RescaleType { get; set; }

        public WindowLevel[] WindowLevels { get; set; }

        public int[] MaxValues { get; set; }

        public int[] MinValues { get; set; }

        public PixelSpacing PixelSpacing { get; set; }

        public PixelAspectRatio PixelAspectRatio { get; set; }

        public string PatientOrientation { get; set; }

        public ImageOrientationPatient ImageOrientationPatient { get; set; }

        public ImagePositionPatient ImagePositionPatient { get; set; }

        public double? SliceLocation { get; set; }

        public double? SliceThickness { get; set; }

        public double? SpacingBetweenSlices { get; set; }

        public int PixelData { get; set; }

        public string SourceFile { get; set; }

        public string TempFolder { get; set; }

        /// <summary>
        /// Access to the decoded pixel values for measuring.
        /// </summary>
        [IgnoreDataMember]
        public FileMetadata FileMetadata => new FileMetadata(this);

        internal bool IsSigned => PixelRepresentation == 1;

        internal bool IsMonochrome1 => PhotometricInterpretation == "MONOCHROME1";

        internal int BytesPerSample => BitsAllocated <= 8 ? 1 : 2;

        /// <summary>
        /// Size of one decoded frame: samples are interleaved and 8 or 16 bits little endian.
        /// </summary>
        internal int DecodedFrameLength => Width * Height * SamplesPerPixel * BytesPerSample;

        /// <summary>
        /// Reads one sample of a decoded frame as its stored value.
        /// </summary>
        internal int GetSample(byte[] pixels, int index)
        {
            if (BytesPerSample == 1)
                return IsSigned ? (sbyte)pixels[index] : pixels[index];

            var offset = index * 2;
            var value = pixels[offset] | (pixels[offset + 1] << 8);
            return IsSigned ? (short)value : value;
        }

        internal double Rescale(double storedValue) => storedValue * RescaleSlope + RescaleIntercept;
    }
}
