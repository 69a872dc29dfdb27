/*
 * Two folder kinds: MainFolder (0) and BuckupFolder (1).
 */
namespace CALVATIA.DSP
{
    public enum FolderType
    {
        MainFolder,
        BuckupFolder,
    }
}
