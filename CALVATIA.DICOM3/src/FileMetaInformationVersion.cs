namespace CALVATIA.DICOM3
{
    /// <summary>
    /// 파일 메타 그룹에서 사용하는 FileMetaInformationVersion의 값을 나타냅니다.
    /// </summary>
    public struct FileMetaInformationVersion
    {
        /// <summary>
        /// Together these form the two-byte version 00 01 written by ToBinary.
        /// </summary>
        public const byte FirstValue = 0x00;

        public const byte SecondValue = 0x01;

        /// <summary>
        /// FileMetaInformationVersion을 2바이트 byte[]형으로 변환하여 반환합니다.
        /// </summary>
        /// <returns></returns>
        public byte[] ToBinary()
        {
            return new byte[] { FirstValue, SecondValue };
        }
    }
}
