/*
 * Exposes a signed id and three teleradiology flags: institution, company and radiologist.
 */
namespace CALVATIA.DSP
{
    public interface ISignedApiContract
    {
        string SignedId { get; }
        bool IsTeleradiologyInstitution { get; }
        bool IsTeleradiologyCompany { get; }
        bool IsTeleradiologyRadiologist { get; }
    }
}
