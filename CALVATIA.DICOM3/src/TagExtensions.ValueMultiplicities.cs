/*
 * Two shared ValueMultiplicity values: Min and Max both 1, and Min 1 with Max -1.
 */
namespace CALVATIA.DICOM3
{
    public static partial class TagExtensions
    {
        private static readonly ValueMultiplicity VM_SINGLE = new ValueMultiplicity(1);
        private static readonly ValueMultiplicity VM_MULTIPLE = new ValueMultiplicity(1, -1);
    }
}
