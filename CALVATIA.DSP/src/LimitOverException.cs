/*
 * Exception for an exceeded limit. It stores the long value in Limit and uses it as the whole
 * message.
 */
using System;

namespace CALVATIA.DSP
{
    public class LimitOverException : Exception
    {
        public LimitOverException() : base()
        {
            
        }
        public LimitOverException(long limit) : base(limit.ToString())
        {
            this.Limit = limit;
        }
        public long Limit { get; }
    }
}
