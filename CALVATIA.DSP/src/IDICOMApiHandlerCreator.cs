/*
 * Factory for IDICOMApiHandler instances, made with or without a given id.
 */
namespace CALVATIA.DSP
{
    public interface IDICOMApiHandlerCreator
    {
        IDICOMApiHandler Create();
        IDICOMApiHandler Create(string id);        
    }
}
