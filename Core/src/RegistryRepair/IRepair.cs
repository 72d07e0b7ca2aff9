using System.ComponentModel;

namespace Core.RegistryRepair
{
    /// <summary>
    /// Callers run RunPreRepair, RunRepair, WriteToDisk and then RunPostRepair, which checks the
    /// file on disk.
    /// </summary>
    public interface IRepair
    {
        string Description { get; }
        RepairType Type { get; }

        /// <summary>
        /// Checks the hive to see if a repair is needed
        /// </summary>
        RepairResult RunPreRepair();

        /// <summary>
        /// Perform a repair on the target hive
        /// </summary>
        RepairResult RunRepair();

        /// <summary>
        /// Runs post-repair steps to validate the repair has been successful
        /// </summary>
        RepairResult RunPostRepair();

        /// <summary>
        /// Writes the repaired hive to disk
        /// </summary>
        bool WriteToDisk();
    }

    /// <summary>
    /// The Description text is the name shown for each repair.
    /// </summary>
    public enum RepairType
    {
        [Description("ERROR_BADDB")]
        ERROR_BADDB,
        [Description("TEST")]
        TEST
    }
}
