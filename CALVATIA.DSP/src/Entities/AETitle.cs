/*
 * Holds an AE title entry keyed by its Title string. GetKey returns Title, and ToKey passes a text
 * key through unchanged.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class AETitle : CALVATIA.ServiceModel.IUniqueEntity<string>
	{
		/// <summary>
		/// Fixed name of the key property. It is left out of data-contract serialization and
		/// database mapping.
		/// </summary>
		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "Title"; } }
		public string GetKey() { return this.Title; }
		public string ToKey(string value) { return value; }

		public AETitle() { }
		public AETitle(string title) { Title = title; }

		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Name { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Title { get; set; }
	}
}
