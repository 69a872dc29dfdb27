/*
 * A customer record keyed by Email: GetKey returns Email, and ToKey passes a text key through
 * unchanged. Most properties are tagged both Addable and Editable, while Email, PACS and CreatedAt
 * are tagged Addable only. ToString renders the whole object as indented JSON through
 * Newtonsoft.Json.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Customer : CALVATIA.ServiceModel.IUniqueEntity<string>
	{
		public Customer() { }
		/// <summary>
		/// Sets only the key. Every other property keeps its default, so for example UpdatedAt
		/// reads as DateTime.MinValue.
		/// </summary>
		public Customer(string email) { Email = email; }

		/// <summary>
		/// GetKey reads Email, so this name and GetKey must change together.
		/// </summary>
		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "Email"; } }

		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Name { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Email { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Id { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string PACS { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Agent { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string FirstName { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string MiddleName { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string LastName { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Occupation { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Phone { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Organization { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Country { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Area { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Language { get; set; }

		public string GetKey() { return this.Email; }
		public string ToKey(string value) { return value; }

		/// <summary>
		/// CreatedAt and UpdatedAt are non-nullable, so an unset value reads as DateTime.MinValue
		/// rather than null.
		/// </summary>
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime UpdatedAt { get; set; }
		/// <summary>
		/// Stored as an int rather than a bool, and nothing here restricts its range.
		/// </summary>
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public int NoHubSpot { get; set; }

		public override string ToString()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}
	}
}
