namespace CALVATIA.DSP
{
    /// <summary>
    /// The sign
    /// </summary>
    public enum Sign
    {
        /// <summary>
        /// Plus is the default value of this enum.
        /// </summary>
        Plus = 0,
        Minus = 1
    }
}
