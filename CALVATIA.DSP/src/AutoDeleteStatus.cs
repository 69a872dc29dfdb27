/*
 * Three states for automatic deletion: None, Running or Stopped.
 */
namespace CALVATIA.DSP
{
    public enum AutoDeleteStatus
    {
        None,
        Running,
        Stopped,
    }
}
