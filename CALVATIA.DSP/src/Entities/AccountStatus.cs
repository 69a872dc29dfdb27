/*
 * Plain holder of four account-state values, with no key and no behavior.
 */
namespace CALVATIA.DSP.Entities
{
	public class AccountStatus
	{
		public bool HasProfile { get; set; }
		public int InvitationDoneCount { get; set; }
		public bool AcceptedInvitation { get; set; }
		public bool PreRegister { get; set; }

		public AccountStatus() { }
	}
}
