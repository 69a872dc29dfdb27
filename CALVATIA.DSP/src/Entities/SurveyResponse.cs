/*
 * A survey response keyed by the int No, with Name, PACS and a free-text Response, each tagged
 * Addable only. ToString renders the record as indented JSON through Newtonsoft.Json.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class SurveyResponse : CALVATIA.ServiceModel.IUniqueEntity<int>
	{
		public SurveyResponse() { }
		public SurveyResponse(int no) { No = no; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }

		[CALVATIA.ServiceModel.IdentityAttribute]
		public int No { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Name { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string PACS { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Response { get; set; }

		public int GetKey() { return this.No; }
		public int ToKey(string value) { return int.Parse(value); }

		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }

		public override string ToString()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}
	}
}
