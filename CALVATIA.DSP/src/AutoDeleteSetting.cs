/*
 * Plain settings bag for automatic deletion. It holds lifetime, capacity and study-count limits
 * with a column name for each, an hour, and switches for enabling and for deleting at once.
 */
namespace CALVATIA.DSP
{
    public class AutoDeleteSetting
    {

        public int Lifetime { get; set; }
        
        public long Capacity { get; set; }

        public int NumberOfStudies { get; set; }

        public int Hour { get; set; }

        public string CapacityColumn { get; set; }

        public string LifetimeColumn { get; set; }

        public bool DeleteNow { get; set; }

        public string NumberOfStudiesColumn { get; set; }

        public bool Enabled { get; set; }
    }
}
