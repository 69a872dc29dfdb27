/*
 * Holds two date-times fixed at construction and renders them as a day-only range string.
 */
using CALVATIA.ServiceModel;
using System;
using System.Dynamic;

namespace CALVATIA.DICOMApp
{
    public class SystemDateTimeRange
    {
        protected SystemDateTimeRange() { }

        public SystemDateTimeRange(DateTime date1, DateTime date2)
        {
            DateTime1 = date1;
            DateTime2 = date2;
        }

        public DateTime DateTime1 { get; }
        public DateTime DateTime2 { get; }

        public override string ToString()
        {
            // Time of day is dropped, and nothing checks that DateTime1 precedes DateTime2.
            return DateTime1.ToString("yyyy-MM-dd") + "~" + DateTime2.ToString("yyyy-MM-dd");
        }
    }
}
