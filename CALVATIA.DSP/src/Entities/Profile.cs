/*
 * A profile keyed by its Account string, which ToKey returns unchanged. FullName and UpdatedAt are
 * tagged Addable and Editable, while Account and CreatedAt are tagged Addable only.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Profile : CALVATIA.ServiceModel.IUniqueEntity<string>
	{
		public Profile() { }
		public Profile(string account) { this.Account = account; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "Account"; } }

		public string GetKey() { return this.Account; }
		public string ToKey(string value) { return value; }

		/// <summary>
		/// Get-only, so only the account constructor sets it; otherwise GetKey returns null.
		/// </summary>
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Account { get; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string FullName { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime UpdatedAt { get; set; }
	}
}
