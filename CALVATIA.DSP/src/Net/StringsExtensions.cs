using System.Linq;

namespace CALVATIA.DSP.Net
{
    /// <summary>
    /// Helpers for character-set values and folder paths; both accept null or empty input without
    /// throwing.
    /// </summary>
    public static class StringsExtensions
    {
        /// <summary>
        /// 배열을 Specific CharacterSets 형식으로 변환하여 반환합니다.
        /// </summary>
        public static string ToSpecificCharacterSetsValue(this string[] array)
        {
            // Null and empty arrays both give an empty string, so callers never get null back.
            if (array == null || array.Length == 0)
                return "";
            // Values are joined with a backslash, the DICOM multi-value separator; {"ISO 2022 IR
            // 6","ISO 2022 IR 149"} becomes "ISO 2022 IR 6\ISO 2022 IR 149".
            return string.Join(@"\", array);
        }

        /// <summary>
        /// 문자열을 경로로 매개 경로가 없으면 생성합니다.
        /// </summary>
        public static void CreateDirectoryIfNotExists(this string self)
        {
            // Null or empty paths are ignored rather than throwing.
            if (string.IsNullOrEmpty(self)) return;
            System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(self);
            // Create also builds any missing parent folders.
            if (directoryInfo.Exists == false) directoryInfo.Create();
        }
    }
}
