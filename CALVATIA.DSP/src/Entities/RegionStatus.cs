namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The region status
    /// </summary>
    public enum RegionStatus
    {
        /// <summary>
        /// Creating sits between Enabled and Deleted numerically.
        /// </summary>
        Disabled = 0,
        Enabled = 1,
        Creating = 2,
        Deleted = 3
    }
}
