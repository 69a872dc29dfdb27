/*
 * Settings object holding one integer, the trash retention period.
 */
namespace CALVATIA.DSP
{
    public class TrashBoxSetting
    {
        public int TrashRetentionPeriod { get; set; }
    }
}
