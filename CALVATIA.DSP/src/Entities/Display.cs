/*
 * Describes one display's number, name, optional bounds and flags, and a timestamped set of
 * displays tagged with an IP address.
 */
using System.Drawing;

namespace CALVATIA.DSP.Entities
{
    public class Display
    {
        public int No { get; set; }

        public string Name { get; set; }

        public Rectangle? Bounds { get; set; }

        public bool Enabled { get; set; }

        public bool Visible { get; set; }
    }
    public class Displays
    {
        public Display[] Items { get; set; }

        public System.DateTime Updated { get; set; }

        public string IPAddress { get; set; }
    }
}
