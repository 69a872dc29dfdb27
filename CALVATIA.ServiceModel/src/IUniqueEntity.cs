/*
 * Entities that expose a typed key, parse keys from strings, and name their key field.
 */
namespace CALVATIA.ServiceModel
{
    public interface IUniqueEntity<T>
    {
        T GetKey();
        T ToKey(string value);
        string KeyFeildName { get; }
    }
}
