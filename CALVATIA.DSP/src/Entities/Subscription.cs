/*
 * A subscription record keyed by the int No, with plan name, interval, option levels, price and
 * currency. Id, Canceled and UpdatedAt are tagged Editable as well as Addable; the other data
 * properties are Addable only. NextBillingDate is NotMapped, so it lives in memory only. ToString
 * renders the record as indented JSON.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Subscription : CALVATIA.ServiceModel.IUniqueEntity<int>
	{
		public Subscription() { }
		public Subscription(int no) { No = no; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }

		[NotMapped]
		public DateTime NextBillingDate { get; set; }

		[CALVATIA.ServiceModel.IdentityAttribute]
		public int No { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public string Id { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string PACS { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Interval { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Email { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string PlanName { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public int WebOption { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public int StorageOption { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public int ShareOption { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public int Price { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public bool Canceled { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Currency { get; set; }

		public int GetKey() { return this.No; }
		/// <summary>
		/// int.Parse throws on text that is not a whole number within Int32 range.
		/// </summary>
		public int ToKey(string value) { return int.Parse(value); }

		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime UpdatedAt { get; set; }

		public override string ToString()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}
	}
}
