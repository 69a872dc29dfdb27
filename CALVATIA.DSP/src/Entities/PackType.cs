namespace CALVATIA.DSP.Entities
{
    /// <summary>
    /// The pack type
    /// </summary>
    public enum PackType
    {
        /// <summary>
        /// Starts at 1, so a zero value matches no named member.
        /// </summary>
        Zip = 1,
        ISO = 2,
    }
}
