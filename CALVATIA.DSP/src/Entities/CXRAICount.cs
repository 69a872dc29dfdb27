/*
 * Pairs a date with an integer count; it has no key or markers.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    public class CXRAICount
    {
        public DateTime Date { get; set; }

        public int Count { get; set; }
    }
}
