using Registry.Cells;

namespace Core.RegistryRepair;

/// <summary>
/// Supertype for all repair categories.
/// </summary>
public abstract class BaseRepair: IRepair
{
    /// <summary>
    /// The hive every repair reads from and, through WriteToDisk, writes back to.
    /// </summary>
    protected ComponentsHive _hive;

    public abstract string Description { get; }
    public abstract RepairType Type { get; }

    /// <summary>
    /// Runs post-repair steps to validate the repair has been successful
    /// </summary>
    public abstract RepairResult RunPostRepair();
    
    /// <summary>
    /// Checks the hive to see if a repair is needed
    /// </summary>
    public abstract RepairResult RunPreRepair();

    /// <summary>
    /// Perform a repair on the target hive
    /// </summary>
    public abstract RepairResult RunRepair();

    /// <summary>
    /// Writes the repaired hive to disk
    /// </summary>
    public abstract bool WriteToDisk();

    /// <summary>
    /// Stores the hive only; subclasses do their own setup in their constructors.
    /// </summary>
    protected BaseRepair(ComponentsHive hive)
    {
        _hive = hive;
    }
}
