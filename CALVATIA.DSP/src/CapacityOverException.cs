/*
 * Exception for exceeded capacity. The long value is kept in Capacity and is also the whole
 * message, so 500 gives "500".
 */
using System;

namespace CALVATIA.DSP
{
    public class CapacityOverException : Exception
    {
        public CapacityOverException() : base()
        {
            
        }
        public CapacityOverException(long capacity) : base(capacity.ToString())
        {
            this.Capacity = capacity;
        }
        public long Capacity { get; }
    }
}
