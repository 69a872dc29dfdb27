/*
 * An order for a Study, keyed by the int No. Body parts are stored as one space-separated
 * BodyParts string, kept out of data-contract serialization, and exposed as an array through the
 * unmapped BodyPartsInOrder. DeletedAt is nullable and tagged Editable only.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Order : CALVATIA.ServiceModel.IUniqueEntity<int>
	{
		public Order() { }
		public Order(int no) { No = no; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }

		public int GetKey() { return this.No; }
		public int ToKey(string value) { return int.Parse(value); }

		[CALVATIA.ServiceModel.SearchableAttribute]
		[CALVATIA.ServiceModel.IdentityAttribute]
		public int No { get; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Study { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public TeleradiologyStatus Status { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public TeleradiologyPriority Priority { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string PatientInformation { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string StudyInformation  { get; set; }

		[NotMapped]
		public string[] BodyPartsInOrder
		{
			get
			{
				// Null or empty BodyParts gives an empty array rather than null, so callers can
				// enumerate the result without a check.
				if (string.IsNullOrEmpty(this.BodyParts))
					return new string[] { };
				else
					return BodyParts.Split(' ');
			}
		}

		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[IgnoreDataMember]
		public string BodyParts { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Account { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime? DeletedAt { get; set; }
	}
}
