/*
 * Carries a saved file's path to FileSaved handlers. Status starts as CannotUnderstand, so a
 * handler must set it for the store to succeed.
 */
using System;

namespace ConnectorNetwork
{
    // 파일 저장 완료 후 발생하는 이벤트 인자 클래스
    public class FileSavedEventArgs : EventArgs
    {
        protected FileSavedEventArgs() : this("") { }
        public FileSavedEventArgs(string filePath)
        {
            this.FilePath = filePath;
            this.Status = CALVATIA.DICOM3.Net.C_STORE_STATUS.CannotUnderstand;
        }

        public string FilePath { get; }

        public CALVATIA.DICOM3.Net.C_STORE_STATUS Status { get; set; }
    }
}
