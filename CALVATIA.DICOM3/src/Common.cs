namespace CALVATIA.DICOM3
{
    using System.IO;

    using CALVATIA.DICOM3.IO;

    public interface IBinaryData
    {
        uint Length { get; }



        void CopyTo(Stream output, byte[] buffer);
        Stream GetStream();
        Stream GetStream(bool leaveOpen);
    }

    public enum StringVR
    {
        /// <summary>
        /// A character string that may contain one or more, with 16 characters and no leading and trailing spaces.
        /// </summary>
        SH = (ushort)'S' | (ushort)'H' << 8,
        /// <summary>
        /// A character string that may contain one or more, with 64 characters and no leading and trailing spaces.
        /// </summary>
        LO = (ushort)'L' | (ushort)'O' << 8,
        PN = (ushort)'P' | (ushort)'N' << 8,
    }

    public enum BytesVR
    {
        OB = (ushort)'O' | (ushort)'B' << 8,
        UN = (ushort)'U' | (ushort)'N' << 8
    }

    /// <summary>
    /// Specifies the type of conversion from the string to the value.
    /// </summary>
    public enum StringRangeType
    {
        /// <summary>
        /// A character that does not specify the encoding of extended characters. Thses characters has a code value from 0/0 to 7/15 of ISO 8859: 1987.
        /// </summary>
        Short = 0,
        /// <summary>
        /// A character that specifies the encoding of extended characters. Code extensions may  be specified using ISO 2022.
        /// </summary>
        Long = 1,
        PatientName = 2,
    }

    public enum AgeUnit
    {
        Year,
        Month,
        Week,
        Day
    }
}
