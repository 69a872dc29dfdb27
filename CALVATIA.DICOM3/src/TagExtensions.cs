/*
 * Extension method that returns true only for the item, item delimitation and sequence
 * delimitation tags.
 */
namespace CALVATIA.DICOM3
{
    public static partial class TagExtensions
    {
        public static bool HasImplicitVR(this Tag tag)
        {
            if (tag == Tag.ITEM || tag == Tag.ITEM_DELIMITATION_ITEM || tag == Tag.SEQUENCE_DELIMITATION_ITEM)
            {
                return true;
            }

            // Every other tag falls through to false.
            return false;
        }
    }
}
