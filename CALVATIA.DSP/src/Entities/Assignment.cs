/*
 * An assignment record keyed by the integer No. GetKey returns No, and ToKey turns a text key back
 * into that type with int.Parse, so "42" becomes 42. Comments, ExpiresAt, ReadAt, UnassignedAt and
 * UnassignedBy carry the Editable tag, while the other data fields are tagged Addable only.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Assignment : CALVATIA.ServiceModel.IUniqueEntity<int>
	{
		public Assignment() { }
		public Assignment(int no) { No = no; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }

		public int GetKey() { return this.No; }
		/// <summary>
		/// int.Parse throws on null, non-numeric text such as "abc", or values beyond Int32 such as
		/// "3000000000".
		/// </summary>
		public int ToKey(string value) { return int.Parse(value); }

		/// <summary>
		/// Get-only, so only the int constructor can set it; the parameterless constructor leaves
		/// it 0.
		/// </summary>
		[CALVATIA.ServiceModel.SearchableAttribute]
		[CALVATIA.ServiceModel.IdentityAttribute]
		public int No { get; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public int Order { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Account { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string AssignedTo { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Comments { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime? ExpiresAt { get; set; }
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime? ReadAt { get; set; }
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime? UnassignedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.EditableAttribute]
		public string UnassignedBy { get; set; }
	}
}
