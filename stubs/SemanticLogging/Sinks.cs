// Stand-in for the rolling flat-file sink options of the Enterprise Library Semantic Logging
// Application Block (namespace ...SemanticLogging.Sinks): only the values the project passes.
namespace Microsoft.Practices.EnterpriseLibrary.SemanticLogging.Sinks
{
    /// <summary>What to do when the name a rolled file would take already exists.</summary>
    public enum RollFileExistsBehavior
    {
        /// <summary>Take the next free sequence number.</summary>
        Increment,
    }

    /// <summary>Time-based rolling.</summary>
    public enum RollInterval
    {
        /// <summary>Roll by size only.</summary>
        None,
    }
}
