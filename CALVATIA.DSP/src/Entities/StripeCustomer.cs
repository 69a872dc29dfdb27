/*
 * A StripeCustomer record keyed by the string Id, which ToKey returns unchanged. Email and
 * OldEmails are tagged Addable and Editable, while Id and CreatedAt are tagged Addable only.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class StripeCustomer : CALVATIA.ServiceModel.IUniqueEntity<string>
	{
		public StripeCustomer() { }
		public StripeCustomer(string id) { Id = id; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "Id"; } }

		public string GetKey() { return this.Id; }
		public string ToKey(string value) { return value; }

		[CALVATIA.ServiceModel.AddableAttribute]
		public string Id { get; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Email { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string OldEmails { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime UpdatedAt { get; set; } 
	}
}
