/*
 * Values do not follow declaration order: Done is 1, while Requested is 2.
 */
namespace CALVATIA.DSP.Entities
{
    public enum InvitedStatus
    {
        None = 0,
        Requested = 2,
        AccountCreated = 3,
        Done = 1,
        Deleted = 4
    }
}
