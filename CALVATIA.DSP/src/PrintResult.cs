/*
 * Gives Success or the step that failed: an N-GET/SET/CREATE/DELETE/ACTION, the association, the
 * image box sequence or the image.
 */
namespace CALVATIA.DSP
{
    public enum PrintResult
    {
        Success = 0,
        FailedToNGet = 1,
        FailedToNSet = 2,
        FailedToNCreate = 3,
        FailedToNDelete = 4,
        FailedToNAction = 5,
        NoneImageBoxSequence = 6,
        AssociationReject = 7,
        FailedToCreateImage = 8,
    }
}
