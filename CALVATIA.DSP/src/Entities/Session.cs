/*
 * A key-value session entry keyed by the string Key, with a creation time. Key, Value and
 * CreatedAt are tagged Addable only, and ToString renders the entry as indented JSON.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Session : CALVATIA.ServiceModel.IUniqueEntity<string>
	{
		public Session() { }
		public Session(string key) { Key = key; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "Key"; } }

		[CALVATIA.ServiceModel.AddableAttribute]
		public string Key { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Value { get; set; }

		public string GetKey() { return this.Key; }
		public string ToKey(string value) { return value; }

		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }

		public override string ToString()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}
	}
}
