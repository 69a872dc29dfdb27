/*
 * A card record keyed by the string Id, with ToKey returning its input unchanged. ToString renders
 * every public property as indented JSON through Newtonsoft.Json.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class CreditCard : CALVATIA.ServiceModel.IUniqueEntity<string>
	{
		public CreditCard() { }
		public CreditCard(string id) { Id = id; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "Id"; } }

		public string Id { get; set; }
		public string Subject { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Returns Id, so a card built with the parameterless constructor has a null key until Id
		/// is assigned.
		/// </summary>
		public string GetKey() { return this.Id; }
		public string ToKey(string value) { return value; }

		public string Number { get; set; }
		public string CvcCheck { get; set; }
		public int Year { get; set; }
		public int Month { get; set; }
		public bool IsDefault { get; set; }
		public string Brand { get; set; }

		public override string ToString()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}
	}
}
