/*
 * An event record keyed by the long No, with ToKey parsing text through long.Parse. ToString
 * prints No, Name, Account, IPAddress and CreatedAt on one line, followed by Content on the next.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class Event : CALVATIA.ServiceModel.IUniqueEntity<long>
	{
		public Event() { }
		public Event(long no) { No = no; }

		[CALVATIA.ServiceModel.IdentityAttribute]
		public long No { get; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Name { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Account { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string Content { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public string IPAddress { get; set; }
		[CALVATIA.ServiceModel.AddableAttribute]
		public DateTime CreatedAt { get; set; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "No"; } }
		public long GetKey() { return this.No; }
		public long ToKey(string value) { return long.Parse(value); }

		public override string ToString()
		{
			// CreatedAt is formatted down to milliseconds on a 24-hour clock. Environment.NewLine
			// supplies the platform's line break before Content.
			return $"No: {No} Name: {Name} Account: {Account} IPAddress: {IPAddress} CreatedAt: {CreatedAt.ToString("yyyy-MM-dd HH:mm:ss.fff")}{Environment.NewLine}{Content}";
		}
	}
}
