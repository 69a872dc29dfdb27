/*
 * Carries license state in nested form, with Distributor and Links held as objects rather than as
 * License's flat columns. A new instance has IsEmpty true and LicenseType set to the literal
 * Trial; License.ConvertTo sets IsEmpty to false.
 */
using System.Collections.Generic;

namespace CALVATIA.DSP.Entities
{
    public class LicenseStatus
    {
        public LicenseStatus()
        {
        }

        public string ProductName { get; set; } = "SonicDICOM PACS";

        public string LicensedTo { get; set; }

        public string LicenseType { get; set; } = "Trial";

        public string LicensePeriod { get; set; }

        public string SerialNumber { get; set; }

        public string SupportPeriod { get; set; }

        public long MaxNumberOfStudy { get; set; } = 10;

        public long MaxNumberOfSharedStudy { get; set; }

        public ushort MaxNumberOfWebConnection { get; set; } = 5;

        public ushort MaxNumberOfDicomConnection { get; set; } = 5;

        public long MaxCapacity { get; set; }

        public int MaxNumberOfCXR { get; set; } = -1;

        /// <summary>
        /// Distributor and Links start as empty objects rather than null. This suits
        /// License.LoadStatus, which enumerates Links and needs it non-null.
        /// </summary>
        public Distributor Distributor { get; set; } = new Distributor();

        public IList<LinkItem> Links { get; set; } = new List<LinkItem>();

        /// <summary>
        /// License.LoadStatus does not copy IsEmpty back into the entity.
        /// </summary>
        public bool IsEmpty { get; set; } = true;
    }

    public class LinkItem
    {
        public string Label { get; set; }
        public string Link { get; set; }
    }

    public class Distributor
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Website { get; set; }
    }
}
