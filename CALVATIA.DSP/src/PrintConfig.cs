using CALVATIA.DICOM3.Imaging;

namespace CALVATIA.DSP
{
    /// <summary>
    /// 인쇄 설정을 정의합니다.
    /// </summary>
    public class PrintConfig
    {
        /// <summary>
        /// 인쇄 포맷을 가져오거나 설정합니다.
        /// </summary>
        public string PrintFormat { get; set; }

        /// <summary>
        /// 어노테이션 문자열을 가져오거나 설정합니다.
        /// </summary>
        public string AnnotationText { get; set; }

        /// <summary>
        /// 어노테이션 포맷을 가져오거나 설정합니다.
        /// </summary>
        public string AnnotationFormat { get; set; }

        /// <summary>
        /// 어노테이션 출력 위치를 가져오거나 설정합니다.
        /// </summary>
        public int AnnotationPosition { get; set; }

        /// <summary>
        /// 인쇄 방향을 가져오거나 설정합니다.
        /// </summary>
        public string Orientation { get; set; }

        /// <summary>
        /// 필름 사이즈를 가져오거나 설정합니다.
        /// </summary>
        public string FilmSize { get; set; }

        /// <summary>
        /// 이미지 설정을 가져오거나 설정합니다.
        /// </summary>
        public PrintImage[] Images { get; set; }
    }
}
