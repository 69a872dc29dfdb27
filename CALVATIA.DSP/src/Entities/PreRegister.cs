/*
 * A pre-registration entry keyed by MailAddress, a string key that ToKey passes through unchanged.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace CALVATIA.DSP.Entities
{
	public class PreRegister : CALVATIA.ServiceModel.IUniqueEntity<string> 
	{
		public PreRegister() { }
		public PreRegister(string mailAddress) { MailAddress = mailAddress; }

		[IgnoreDataMember]
		[NotMapped]
		public string KeyFeildName { get { return "MailAddress"; } }

		public string GetKey() { return this.MailAddress; }
		public string ToKey(string value) { return value; }

		/// <summary>
		/// Get-only, so only the string constructor sets it; otherwise it stays null.
		/// </summary>
		[CALVATIA.ServiceModel.AddableAttribute]
		public string MailAddress { get; }
	}
}
