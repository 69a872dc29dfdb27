/*
 * Describes one region keyed by its string Id, with a name, status, domain, settings and
 * reverse-proxy count. Id and CreatedAt are marked Addable only, while the other data fields are
 * also Editable.
 */
using CALVATIA.ServiceModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class Region:IUniqueEntity<string>
    {
        /// <summary>
        /// The literal "Id" names the property that GetKey returns; ToKey returns its input
        /// unchanged.
        /// </summary>
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName
        {
            get
            {
                return "Id";
            }
        }

        [Addable, Editable]
        public string Name { get; set; }

        [Addable]
        public string Id { get; set; }

        public string GetKey()
        {
            return this.Id;
        }

        public string ToKey(string value)
        {
            return value;
        }

        [Addable,Editable]
        public RegionStatus Status { get; set; }

        [Addable]
        public DateTime CreatedAt { get; set; }

        [Addable,Editable]
        public DateTime UpdatedAt { get; set; }

        [Addable,Editable]
        public string Settings { get; set; }

        [Addable,Editable]
        public string Domain { get; set; }

        [Addable, Editable]
        public int ReverseProxyCount { get; set; }
    }
}
