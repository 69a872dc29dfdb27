/*
 * Describes one PACS keyed by its string Id, with its region, account, country and settings. On
 * each read, the Status property derives its value from the stored request state and the two IIS
 * statuses. Those two IIS statuses are excluded from data-contract serialization but are still
 * marked Addable and Editable.
 */
using System;
using CALVATIA.ServiceModel;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace CALVATIA.DSP.Entities
{
    public class PACS : IUniqueEntity<string>
    {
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

        [Addable, Editable]
        public string Description { get; set; }

        [Addable, Editable]
        public string Country { get; set; }

        [Addable]
        public string Id { get; set; }

        [Addable]
        public string Account { get; set; }

        public string GetKey()
        {
            return this.Id;
        }

        public string ToKey(string value)
        {
            return value;
        }

        [Addable, Editable]
        public string Region { get; set; }

        /// <summary>
        /// Holds the raw status as last set; the Status getter may report a different, derived
        /// value.
        /// </summary>
        PACSStatus _status;

        /// <summary>
        /// A request state is reported as its completed state once both IIS statuses agree.
        /// CreateRequested with both Added reads as Enabled, while DeleteRequested and
        /// DisableRequested with both Removed read as Deleted and Disabled. Otherwise the raw value
        /// is returned, so DeleteRequested with A Removed and B Added still reads as
        /// DeleteRequested. The getter never writes back to _status.
        /// </summary>
        [Addable,Editable]
        public PACSStatus Status {
            get
            {
                if (_status == PACSStatus.CreateRequested && IISAStatus == IISStatus.Added && IISBStatus == IISStatus.Added)
                    return PACSStatus.Enabled;
                else if (_status == PACSStatus.DeleteRequested && IISAStatus == IISStatus.Removed && IISBStatus == IISStatus.Removed)
                    return PACSStatus.Deleted;
                else if (_status == PACSStatus.DisableRequested && IISAStatus == IISStatus.Removed && IISBStatus == IISStatus.Removed)
                    return PACSStatus.Disabled;
                return _status;
            }
            set
            {
                _status = value;
            } }

        [Addable]
        public DateTime CreatedAt { get; set; }

        [Addable,Editable]
        public DateTime UpdatedAt { get; set; }

        [Addable, Editable]
        public string Settings { get; set; }

        [IgnoreDataMember]
        [Addable, Editable]
        public IISStatus IISAStatus { get; set; }

        [IgnoreDataMember]
        [Addable, Editable]
        public IISStatus IISBStatus { get; set; }
    }
}
