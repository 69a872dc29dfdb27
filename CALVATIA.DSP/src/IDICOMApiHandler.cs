using CALVATIA.DSP.Net;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
    /// <summary>
    /// Interface for <see cref="DICOMApiHandler"/>.
    /// </summary>
    /// <seealso cref="IDBHandler" />
    /// <seealso cref="IImporter" />
    public interface IDICOMApiHandler : IDBHandler, IImporter
    {
        /// <summary>
        /// Gets the dicom server logger.
        /// </summary>
        /// <value>
        /// The dicom server logger.
        /// </value>
        IDICOMServerLogger DICOMServerLogger { get; }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        string Id { get; }

        /// <summary>
        /// Gets the main folder.
        /// </summary>
        /// <returns></returns>
        string GetMainFolder();

        /// <summary>
        /// Gets the SCP configuration.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <returns></returns>
        SCPConfig GetSCPConfig(int provider);

        /// <summary>
        /// Builds a query filter restricted to one institution; the level string is passed through
        /// as given, so callers supply the query level expected by the implementation.
        /// </summary>
        QueryBase CreateFilterFromInstitutionOnly(int no, string level);

        /// <summary>
        /// Returns a flag for modality worklist items that are not in progress; its meaning is set
        /// by the implementation.
        /// </summary>
        bool GetMWMNotProgress();

        string GetLogFolder();
    }
}
