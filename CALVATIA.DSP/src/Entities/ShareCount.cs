/*
 * Pairs a date with counts of shared studies and shared patients.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    public class ShareCount
    {
        public DateTime Date { get; set; }

        public int ShareStudies { get; set; }

        public int SharePatients { get; set; }
    }
}
