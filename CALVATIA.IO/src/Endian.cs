/*
 * Names the two byte orders, Little being 0 and Big 1.
 */
namespace CALVATIA.IO
{
    public enum Endian : ushort
    {
        Little = 0,
        Big = 1,
    }
}
