namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The IIS status
    /// </summary>
    public enum IISStatus
    {
        /// <summary>
        /// None, zero, is the default for an unset value.
        /// </summary>
        None = 0,
        Added = 1,
        Removed = 2
    }
}
