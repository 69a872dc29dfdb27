// Stand-in for fo-dicom's codec extensions (Dicom.Imaging.Codec): DicomFile.Clone(syntax).
namespace Dicom.Imaging.Codec
{
    public static class DicomCodecExtensions
    {
        /// <summary>
        /// A copy of the file to be written in the given transfer syntax; the change is made when
        /// the copy is saved.
        /// </summary>
        public static DicomFile Clone(this DicomFile file, DicomTransferSyntax syntax)
        {
            return file.CloneAs(syntax);
        }
    }
}
