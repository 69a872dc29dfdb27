/*
 * An invitation record from AccountFrom to AccountTo, keyed by the int No, with int.Parse turning
 * text keys back into that type. SendAt, SendCount, UpdatedAt and Status are tagged Editable as
 * well as Addable, while the two accounts and CreatedAt are Addable only.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Invitation : CALVATIA.ServiceModel.IUniqueEntity<int>
	{
		public Invitation() { }
		public Invitation(int no) { No = no; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }

		public int GetKey() { return this.No; }
		public int ToKey(string value) { return int.Parse(value); }

		[CALVATIA.ServiceModel.IdentityAttribute]
		public int No { get; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string AccountTo { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string AccountFrom { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime? SendAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public int SendCount { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime UpdatedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public InvitedStatus Status { get; set; }
	}
}
