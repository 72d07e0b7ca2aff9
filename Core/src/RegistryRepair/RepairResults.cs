/*
 * Holds the overall outcome of a repair run: per-repair stage results keyed by repair type, an
 * error message and the backup path.
 */
using System.Collections.Generic;

namespace Core.RegistryRepair
{
    public class RepairResults
    {
        public bool Success { get; set; }

        public Dictionary<RepairType, List<RepairResult>> Results { get; set; }

        public string ErrorMsg { get; set; }

        public bool RepairsDeclined { get; set; }

        public int PossibleRepairCount { get; set; }

        public string BackupPath { get; set; }
    }
}
