/*
 * An institution record keyed by the int No. Unlike Assignment, Order or Webhook, this No has a
 * public setter. The contact fields are tagged Addable, Editable and Searchable. Targets are held
 * in two forms: Target is the mapped string kept out of data-contract serialization, and Targets
 * is NotMapped with no IgnoreDataMember, the reverse of Target.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Institution : CALVATIA.ServiceModel.IUniqueEntity<int>
	{
		public Institution() { }
		public Institution(int no) { No = no; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }

		[CALVATIA.ServiceModel.SearchableAttribute]
		[CALVATIA.ServiceModel.IdentityAttribute]
		public int No { get; set; }
		public int GetKey() { return this.No; }
		/// <summary>
		/// int.Parse throws on non-numeric text or on values beyond Int32 range.
		/// </summary>
		public int ToKey(string value) { return int.Parse(value); }

		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Name { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public Guid? Logo { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Website { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Phone { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Fax { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Email { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Address { get; set; }
		[IgnoreDataMember]
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Target { get; set; }

		/// <summary>
		/// Nothing in this class converts between Targets and Target, so setting one leaves the
		/// other unchanged.
		/// </summary>
		[NotMapped]
		public Targets Targets { get; set; }
	}
}
