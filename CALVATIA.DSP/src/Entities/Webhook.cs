/*
 * A webhook record keyed by the int No. It holds customer, invoice, price, payment intent, line
 * item and subscription ids, plus a status. Every value apart from the dates, including Price, is
 * a string. Only UpdatedAt is tagged Editable besides Addable.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Webhook : CALVATIA.ServiceModel.IUniqueEntity<int>
	{
		public Webhook() { }
		public Webhook(int no) { No = no; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }

		public int GetKey() { return this.No; }
		public int ToKey(string value) { return int.Parse(value); }

		[CALVATIA.ServiceModel.IdentityAttribute]
		public int No { get; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string CustomerId { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string CustomerEmail { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Description { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Price { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Currency { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string InvoiceId { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string PriceId { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string PaymentIntentId { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string LineItemId { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string SubscriptionId { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Status { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		[CALVATIA.ServiceModel.EditableAttribute]
		public DateTime UpdatedAt { get; set; }
	}
}
