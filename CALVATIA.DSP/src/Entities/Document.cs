/*
 * A document record keyed by a Guid Id: GetKey returns Id, and ToKey parses text with Guid.Parse.
 * Every property is tagged Addable and Searchable, and all but Id, Report and Account are also
 * tagged Editable. The text body is held as Title, Findings, Impression, Comments and seven
 * numbered Row fields, all plain strings.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Document : CALVATIA.ServiceModel.IUniqueEntity<Guid> 
	{
		public Document() { }
		public Document(Guid id) { Id = id; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "Id"; } }

		public Guid GetKey() { return this.Id; }
		/// <summary>
		/// Guid.Parse accepts the usual text forms, such as 32 hex digits with or without hyphens
		/// or braces. It throws on null or on any other text.
		/// </summary>
		public Guid ToKey(string value) { return Guid.Parse(value); }

		[CALVATIA.ServiceModel.SearchableAttribute]
		[CALVATIA.ServiceModel.AddableAttribute]
		public Guid Id { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public int Report { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public DocumentStatus Status { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Title { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Findings { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Impression { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Comments { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Row_1 { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Row_2 { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Row_3 { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Row_4 { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Row_5 { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Row_6 { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Row_7 { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public string Account { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		[CALVATIA.ServiceModel.SearchableAttribute]
		public DateTime UpdatedAt { get; set; }
	}
}
