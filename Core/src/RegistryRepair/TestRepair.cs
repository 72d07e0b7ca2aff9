/*
 * No-op repair for running the repair pipeline: every stage reports success, RunRepair only logs
 * the primary and secondary sequence numbers from the hive header, and WriteToDisk writes nothing.
 */
using System;
using NLog;

namespace Core.RegistryRepair
{
    public class TestRepair : BaseRepair
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override RepairType Type { get; } = RepairType.TEST;
        public override string Description { get; } = "Test Repair";

        public TestRepair(ComponentsHive hive) : base(hive)
        {
        }

        public override RepairResult RunPreRepair()
        {
            return new RepairResult(RepairResult.Stage.PRE_REPAIR) {Success = true, LogMessage = "Nothing to do" };
        }

        public override RepairResult RunRepair()
        {
            // The values come straight from the loaded header, so the log shows the sequence
            // numbers as they were read, with nothing changed.
            Logger.Info("Primary value: {p}", _hive.LoadedHive.Header.PrimarySequenceNumber);
            Logger.Info("Secondary value: {p}", _hive.LoadedHive.Header.SecondarySequenceNumber);
            return new RepairResult(RepairResult.Stage.REPAIR){ Success = true, LogMessage = "Success"};
        }

        public override RepairResult RunPostRepair()
        {
            return new RepairResult(RepairResult.Stage.POST_REPAIR){Success = true, LogMessage = "Nothing to do"};
        }

        /// <summary>
        /// Returns true without touching the file, so callers see a successful write.
        /// </summary>
        public override bool WriteToDisk()
        {
            return true;
        }
    }
}
