/*
 * Outcome codes for creating an item, where Success is zero.
 */
namespace CALVATIA.DSP
{
    public enum CreateResultCode
    {
        Success,
        SourceNotFound,
        CouldNotRead,
        CouldNotSaveFileMain,
        CouldNotSaveFileBackup,
        CouldNotSaveDB,
        LimitOver,
        CouldNotEdit,

        /// <summary>
        /// Explicit values start at 0x40, which leaves a gap after CouldNotEdit at 7.
        /// </summary>
        CouldNotOpen = 0x40,
        CouldNotConvertImage = 0x41,
        CouldNotCreate = 0x50,
        FileNotSupported = 0x51,
        CouldNotImport = 0x52,
    }
}
