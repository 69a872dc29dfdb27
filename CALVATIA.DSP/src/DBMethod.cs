/*
 * Bit flags that combine by OR, since each member is a distinct power of two; for example, Import
 * | Edit equals 10.
 */
using System;

namespace CALVATIA.DSP
{
    [Flags]
    public enum DBMethod
    {
        None = 0,
        Storage = 1,
        Import = 2,
        Upload = 4,
        Edit = 8,
        Rebuild = 16,
        Create = 32,
        Returned = 64,
        OtherServer = 128,
    }
}
