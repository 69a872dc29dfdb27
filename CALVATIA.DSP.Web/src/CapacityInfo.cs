/*
 * Data holder for a total and a removed amount. The two-argument constructor copies total into
 * both Tatal and Total.
 */
using CALVATIA.DSP.Entities;
using LightNode.Server;

namespace CALVATIA.DSP.Web
{
    public class CapacityInfo
    {
        public CapacityInfo() { }

        public CapacityInfo(long total, long removed)
        {
            Tatal = total;
            Total = total;
            Removed = removed;
        }

        public long Tatal { get; set; }
        public long Total { get; set; }
        public long Removed { get; set; }
    }
}
