using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;

namespace CALVATIA.DSP
{
    /// <summary>
    /// 인쇄요청을 위한 정보를 정의합니다.
    /// </summary>
    public class PrintRequest
    {
        /// <summary>
        /// 인쇄 설정을 가져오거나 설정합니다.
        /// </summary>
        public PrintConfig Config { get; set; }

        /// <summary>
        /// 인쇄 대상에 대한 설정을 가져오거나 설정합니다.
        /// </summary>
        public PrintSetting Setting { get; set; }

        /// <summary>
        /// 인쇄할 이미지들을 가져오거나 설정합니다.
        /// </summary>
        public string[] Instances { get; set; }

        /// <summary>
        /// 각 인스턴스별 프레임 인덱스를 설정합니다.
        /// </summary>
        public int[] FrameIndexies { get; set; }

        /// <summary>
        /// Each of these arrays is indexed per entry of Instances, in the same way as
        /// FrameIndexies.
        /// </summary>
        public bool[] InvertColors { get; set; }

        public bool[] FlipHorizontals { get; set; }

        public bool[] FlipVerticals { get; set; }

        public bool[] RealSizes { get; set; }

        /// <summary>
        /// Window centre and width are whole numbers here, one pair per instance.
        /// </summary>
        public int[] WindowCenters { get; set; }

        public int[] WindowWidths { get; set; }
    }
}
