namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The connector status
    /// </summary>
    public enum ConnectorStatus
    {
        /// <summary>
        /// Unregistered is zero, so an unset value reads as unregistered.
        /// </summary>
        Unregistered = 0,
        Enabled = 1,
        Disabled = 2
    }
}
