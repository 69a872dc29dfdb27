/*
 * Stores the license for one PACS, keyed by the PACS string, as flat columns, and converts it to
 * and from the nested LicenseStatus shape. ConvertTo expands the six Distributor* columns into a
 * Distributor and parses ConcatenatedLinks into LinkItems. LoadStatus does the reverse and stamps
 * UpdatedAt. IsActive is computed from LicensePeriod, and like KeyFeildName it is excluded from
 * data-contract serialization and, through NotMapped, from database mapping.
 */
using CALVATIA.ServiceModel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class License:IUniqueEntity<string>
    {
        public License() : base()
        {
        }

        /// <summary>
        /// Names the key property, PACS, whose value GetKey returns; ToKey passes strings through
        /// unchanged.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "PACS";
            }
        }

        public string GetKey()
        {
            return this.PACS;
        }

        public string ToKey(string value)
        {
            return value;
        }

        [Addable]
        public string PACS { get; set; }
        [Addable,Editable]
        public string ProductName { get; set; } = "SonicDICOM PACS Cloud";

        [Addable, Editable]
        public string SerialNumber { get; set; }

        [Addable, Editable]
        public string LicensedTo { get; set; }

        [Addable, Editable]
        public string LicenseType { get; set; } = "Professional";

        [Addable, Editable]
        public string LicensePeriod { get; set; }

        [Addable, Editable]
        public string SupportPeriod { get; set; }

        [Addable, Editable]
        public long MaxNumberOfStudy { get; set; }

        [Addable, Editable]
        public long MaxNumberOfSharedStudy { get; set; } = 10;

        [Addable,Editable]
        public ushort MaxNumberOfWebConnection { get; set; } = 2;

        [Addable, Editable]
        public ushort MaxNumberOfDicomConnection { get; set; } = 5;

        [Addable, Editable]
        public int MaxNumberOfCXR { get; set; } = -1;

        [Addable, Editable]
        public long MaxCapacity { get; set; } = 3221225472L;

        [Addable,Editable]
        public string DistributorName { get; set; }

        [Addable, Editable]
        public string DistributorAddress { get; set; }

        [Addable, Editable]
        public string DistributorEmail { get; set; }

        [Addable, Editable]
        public string DistributorPhone { get; set; }

        [Addable, Editable]
        public string DistributorFax { get; set; }

        [Addable, Editable]
        public string DistributorWebsite { get; set; }

        [Addable,Editable]
        public string ConcatenatedLinks { get; set; }

        [Addable,Editable]
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Builds a fresh LicenseStatus with IsEmpty set to false. PACS and UpdatedAt are not
        /// carried over, and Links is a new list even when ConcatenatedLinks is empty.
        /// </summary>
        public LicenseStatus ConvertTo()
        {
            return new LicenseStatus()
            {
                Distributor = this.ToDistributor(this.DistributorName, this.DistributorAddress, this.DistributorEmail, this.DistributorPhone, this.DistributorFax, this.DistributorWebsite),
                IsEmpty = false,
                LicensedTo = this.LicensedTo,
                LicensePeriod = this.LicensePeriod,
                LicenseType = this.LicenseType,
                Links = this.ToLinks(this.ConcatenatedLinks),
                MaxCapacity = this.MaxCapacity,
                MaxNumberOfDicomConnection=this.MaxNumberOfDicomConnection,
                MaxNumberOfStudy=this.MaxNumberOfStudy,
                MaxNumberOfWebConnection=this.MaxNumberOfWebConnection,
                ProductName=this.ProductName,
                SupportPeriod=this.SupportPeriod,
                MaxNumberOfSharedStudy=this.MaxNumberOfSharedStudy,
                SerialNumber=this.SerialNumber,
                MaxNumberOfCXR = MaxNumberOfCXR
            };
        }

        /// <summary>
        /// Copies every status field except IsEmpty into this entity and sets UpdatedAt to the
        /// current UTC time; PACS is left unchanged. Both status and status.Links must be non-null,
        /// because LoadLinks enumerates Links directly. A null Distributor is allowed and blanks
        /// the distributor columns.
        /// </summary>
        public void LoadStatus(LicenseStatus status)
        {
            this.LoadLinks(status.Links);
            this.LoadDistributor(status.Distributor);
            this.LicensedTo = status.LicensedTo;
            this.LicensePeriod = status.LicensePeriod;
            this.LicenseType = status.LicenseType;
            this.MaxCapacity = status.MaxCapacity;
            this.MaxNumberOfDicomConnection = status.MaxNumberOfDicomConnection;
            this.MaxNumberOfStudy = status.MaxNumberOfStudy;
            this.MaxNumberOfWebConnection = status.MaxNumberOfWebConnection;
            this.ProductName = status.ProductName;
            this.SupportPeriod = status.SupportPeriod;
            this.MaxNumberOfSharedStudy = status.MaxNumberOfSharedStudy;
            this.SerialNumber = status.SerialNumber;
            MaxNumberOfCXR = status.MaxNumberOfCXR;
            this.UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Parses the form written by LoadLinks: the text is split on commas, each entry is split
        /// on the two-character separator backslash-equals, and only entries that yield exactly two
        /// non-empty parts are kept. For example, "Help\=h1,bad,Docs\=d1" gives the items Help and
        /// Docs and drops "bad". A label or link that itself contains a comma or the separator is
        /// split apart and lost.
        /// </summary>
        private List<LinkItem> ToLinks(string concatenatedLinks)
        {
            List<LinkItem> links = new List<LinkItem>();

            if (string.IsNullOrEmpty(concatenatedLinks))
            {
                return links;
            }

            foreach(string l in concatenatedLinks.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] items = l.Split(new string[] { "\\=" }, StringSplitOptions.RemoveEmptyEntries);

                if(items.Length ==2)
                {
                    links.Add(new LinkItem()
                    {
                        Label = items[0],
                        Link = items[1]
                    });
                }
            }

            return links;
        }

        private Distributor ToDistributor(string name, string address, string email, string phone, string fax, string website)
        {
            return new Distributor()
            {
                Address = address,
                Email = email,
                Fax = fax,
                Name = name,
                Phone = phone,
                Website = website
            };
        }

        /// <summary>
        /// A null distributor sets all six columns to empty strings, not to null.
        /// </summary>
        private void LoadDistributor(Distributor distributor)
        {
            if (distributor == null)
            {
                this.DistributorAddress = "";
                this.DistributorEmail = "";
                this.DistributorFax = "";
                this.DistributorName = "";
                this.DistributorPhone = "";
                this.DistributorWebsite = "";
            }
            else
            {
                this.DistributorAddress = distributor.Address;
                this.DistributorEmail = distributor.Email;
                this.DistributorFax = distributor.Fax;
                this.DistributorName = distributor.Name;
                this.DistributorPhone = distributor.Phone;
                this.DistributorWebsite = distributor.Website;
            }
        }

        /// <summary>
        /// Writes each link as Label\=Link and joins them with commas, the inverse of ToLinks. With
        /// no links it returns early, so the previous ConcatenatedLinks value is kept rather than
        /// cleared.
        /// </summary>
        private void LoadLinks(IList<LinkItem> links)
        {
            List<string> lks = new List<string>();

            foreach (LinkItem link in links)
            {
                lks.Add(link.Label + "\\=" + link.Link);
            }

            if (lks.Count == 0)
                return;

            this.ConcatenatedLinks = string.Join(",", lks);
        }

        /// <summary>
        /// True only when LicensePeriod has exactly two hyphen-separated parts, both parts parse
        /// with DateTime.TryParse under the current culture, and today's UTC date lies between them
        /// inclusively. Today is taken at midnight, so a period that ends today still counts as
        /// active. Dates written with hyphens inside them split into more than two parts and give
        /// false, as do null, empty or unparsable periods.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public bool IsActive
        {
            get
            {
                bool active = false;
                if (!string.IsNullOrEmpty(this.LicensePeriod))
                {
                    string[] periods = this.LicensePeriod.Split(new char[] { '-' });
                    DateTime start, end;
                    if (periods.Length == 2 && DateTime.TryParse(periods[0], out start) && DateTime.TryParse(periods[1], out end))
                    {
                        DateTime currentDate = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day);
                        active = start <= currentDate && end >= currentDate; 
                    }
                }
                return active;
            }
        }
    }
}
