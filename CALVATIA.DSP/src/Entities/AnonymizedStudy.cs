/*
 * Records one study's identifiers under a string Id. Id is both the key property name that
 * KeyFeildName reports and the value GetKey returns, and ToKey passes string keys through
 * unchanged.
 */
using CALVATIA.ServiceModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
    public class AnonymizedStudy : IUniqueEntity<string>
    {
        [IgnoreDataMember]
        [NotMapped]
        public string KeyFeildName { get { return nameof(Id); } }

        [Addable]
        public string Id { get; set; }
        public string GetKey() { return Id; }
        /// <summary>
        /// This is an identity conversion, so "abc" comes back as "abc" and null as null.
        /// </summary>
        public string ToKey(string value) { return value; }

        [Addable] public string StudyInstanceUID { get; set; }
        [Addable] public string PatientID { get; set; }
        [Addable] public string PatientBirthDate { get; set; }
        [Addable] public string StudyDate { get; set; }
        [Addable] public DateTime CreatedAt { get; set; }
    }
}
