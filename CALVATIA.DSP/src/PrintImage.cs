using CALVATIA.DSP.Entities;
using CALVATIA.DICOM3.Imaging;

namespace CALVATIA.DSP
{
    /// <summary>
    /// 인쇄 이미지을 정의합니다.
    /// </summary>
    public class PrintImage
    {
        /// <summary>
        /// 생성자.
        /// </summary>
        public PrintImage()
        {
        }

        /// <summary>
        /// 이미지를 가져오거나 설정합니다.
        /// </summary>
        public Image Image { get; set; }

        /// <summary>
        /// 인스턴스를 가져오거나 설정합니다.
        /// </summary>
        public Instance Instance { get; set; }

        /// <summary>
        /// 색 반전 여부를 가져오거나 설정합니다.
        /// </summary>
        public bool InvertColor { get; set; }

        /// <summary>
        /// 수평 방향 반전 여부를 가져오거나 설정합니다.
        /// </summary>
        public bool FlipHorizontal { get; set; }

        /// <summary>
        /// 수직 방향 반전 여부를 가져오거나 설정합니다.
        /// </summary>
        public bool FlipVertical { get; set; }

        /// <summary>
        /// Window Level를 가져오거나 설정합니다.
        /// </summary>
        public WindowLevel WindowLevel { get; set; }

        /// <summary>
        /// 멀티프레임 양식 인스턴스에서 출력할 프레임을 가져오거나 설정합니다. 기본은 0입니다.
        /// </summary>
        public int FrameIndex { get; set; }

        /// <summary>
        /// 실제 사이즈로 출력할지 여부를 가져오거나 설정합니다. 기본적으로 FilmSize에 맞게 조절됩니다.
        /// </summary>
        public bool RealSize { get; set; }
        
    }
}
