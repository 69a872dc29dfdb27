namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The modality work status
    /// </summary>
    public enum ModalityWorkStatus
    {
        /// <summary>
        /// Deleted is a status value rather than a removed row.
        /// </summary>
        None = 0,
        Ready = 1,
        InProgress = 2,
        Completed = 3,
        Deleted = 4
    }
}
