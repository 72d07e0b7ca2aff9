/*
 * Records the outcome of one stage of one repair: the stage, fixed at construction, a success
 * flag, a name and a log message. The Description attributes give readable stage labels.
 */
using System.ComponentModel;

namespace Core.RegistryRepair
{
    public class RepairResult
    {
        public RepairResult(Stage stage)
        {
            RepairStage = stage;
        }

        public string Name { get; set; }

        public bool Success { get; set; }

        public string LogMessage { get; set; }

        public Stage RepairStage { get; private set; }


        public enum Stage
        {
            [Description("Pre Repair Stage")]
            PRE_REPAIR,
            [Description("Repair Stage")]
            REPAIR,
            [Description("Post Repair Stage")]
            POST_REPAIR
        }
    }
}
