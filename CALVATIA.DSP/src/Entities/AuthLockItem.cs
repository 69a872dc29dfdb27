/*
 * Holds a lock duration and the time the lock was set; the one-argument constructor fills only
 * LockTime.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    public class AuthLockItem
    {
        public AuthLockItem()
        { }
        public AuthLockItem(int time)
        {
            LockTime = time;
        }
        public int LockTime { get; set; }
        public DateTime LockedAt { get; set; }
    }
}
