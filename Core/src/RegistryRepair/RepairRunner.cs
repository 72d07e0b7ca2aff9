/*
 * Queues repairs for a components hive and runs them in order after backing up the hive file.
 * Callers add repair types with AddRepair, then call RunRepairs. RunRepairs stops before any
 * repair when nothing is queued, when the hive is in use or when the backup copy cannot be
 * verified. Each repair goes through pre-repair, repair, write-to-disk and post-repair stages. A
 * failed stage skips the rest of that repair but not later ones, and the hive is reloaded between
 * repairs so each one starts from the file the previous one wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.Utils;
using NLog;

namespace Core.RegistryRepair
{
    public class RepairRunner
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ComponentsHive _hive;
        private readonly List<IRepair> _repairsToRun;

        /// <summary>
        /// Empty until BackupHive runs; after that it holds the generated backup path, even when
        /// the copy or hash check failed.
        /// </summary>
        public string BackupPath { get; private set; } = "";

        public RepairRunner(ComponentsHive hive)
        {
            _hive = hive;

            _repairsToRun = new List<IRepair>();
        }

        /// <summary>
        /// Unknown types are logged and ignored. Add each type at most once, because RunRepairs
        /// keys its results by type with Dictionary.Add, which throws on a duplicate.
        /// </summary>
        public void AddRepair(RepairType repair)
        {
            switch (repair)
            {
                case RepairType.ERROR_BADDB:
                    _repairsToRun.Add(new BadDbRepair(_hive));
                    break;

                case RepairType.TEST:
                    _repairsToRun.Add(new TestRepair(_hive));
                    break;

                default:
                    Logger.Warn("Could not determine repair engine for type {t}", repair);
                    break;
            }
        }

        public int RepairCount => _repairsToRun.Count;

        public IEnumerable<string> RepairDescriptions
        {
            get => _repairsToRun.Select(x => x.Description);
        }

        public RepairResults RunRepairs()
        {
            // An empty queue counts as success and skips the backup entirely.
            if (!_repairsToRun.Any())
            {
                Logger.Info("No repairs to run");
                return new RepairResults
                {
                    Success = true,
                    Results = new Dictionary<RepairType, List<RepairResult>>()
                };
            }

            // This check comes before the backup, so a hive in use is neither copied nor modified.
            if (_hive.InUse)
            {
                var errorMsg = "Cannot attempt repairs as hive is currently in use. Please restart the computer and try again.";
                Logger.Warn(errorMsg);
                return new RepairResults
                {
                    Success = false,
                    ErrorMsg = errorMsg,
                    Results = new Dictionary<RepairType, List<RepairResult>>()
                };
            }
            if (!BackupHive())
            {
                Logger.Warn("Could not create backup of COMPONENTS hive");
                return new RepairResults
                {
                    Success = false,
                    ErrorMsg = "Could not create backup of COMPONENTS hive",
                    Results = new Dictionary<RepairType, List<RepairResult>>()
                };
            }

            Logger.Info("Starting repairs. {x} repairs to run", _repairsToRun.Count);

            var results = new Dictionary<RepairType, List<RepairResult>>();

            // One-based position of the current repair, counting repairs that were skipped. It is
            // used to skip the reload after the last repair in the list.
            var count = 0;

            foreach (var repair in _repairsToRun)
            {
                count++;
                Logger.Info("Running PreRepair stage for {name}", repair.Description);
                // Each repair's list holds one entry per stage reached, so a repair that stops
                // after a failed pre-repair has a single entry.
                results.Add(repair.Type, new List<RepairResult>());
                var preResult = repair.RunPreRepair();
                results[repair.Type].Add(preResult);
                if (preResult.Success)
                {
                    Logger.Info("PreRepair for {name} succeeded", repair.Description);
                }
                else
                {
                    Logger.Warn("PreRepair for {name} failed, see log for details. Skipping repair", repair.Description);
                    // A failed pre-repair skips this repair's main, write and post stages; the
                    // loop moves on to the next repair.
                    continue;
                }

                Logger.Info("Running Repair stage for {name}", repair.Description);
                var result = repair.RunRepair();
                results[repair.Type].Add(result);
                if (result.Success)
                {
                    Logger.Info("Repair for {name} succeeded", repair.Description);
                }
                else
                {
                    Logger.Warn("Repair for {name} failed, see log for details", repair.Description);
                    continue;
                }

                if (preResult.Success && result.Success)
                {
                    var writeSuccess = false;
                    try
                    {
                        // An exception thrown while writing is handled the same as a false return.
                        writeSuccess = repair.WriteToDisk();
                        if (!writeSuccess)
                        {
                            Logger.Error("Failed to write repaired registry hive to disk");
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Failed to write repaired registry hive to disk");
                    }

                    // A failed or throwing write is recorded as a failed repair stage and, like a
                    // failed main stage, skips the post stage.
                    if (!writeSuccess)
                    {
                        results[repair.Type].Add(new RepairResult(RepairResult.Stage.REPAIR) { Success = false, LogMessage = "Failed to write repaired registry hive to disk" });
                        continue;
                    }

                    // reload (if not last repair)
                    if (count < _repairsToRun.Count)
                    {
                        // The reload brings the in-memory hive in line with the file just written,
                        // for the next repair to work on.
                        _hive.Reload();
                    }
                }

                Logger.Info("Running PostRepair stage for {name}", repair.Description);
                var postResult = repair.RunPostRepair();
                results[repair.Type].Add(postResult);
                if (postResult.Success)
                {
                    Logger.Info("PostRepair for {name} succeeded", repair.Description);
                }
                else
                {
                    Logger.Warn("PostRepair for {name} failed, see log for details", repair.Description);
                }
            }

            // Success here means the run took place; failures of individual stages appear only in
            // Results.
            return new RepairResults
            {
                Success = true,
                Results = results,
                BackupPath = BackupPath
            };
        }

        /// <summary>
        /// Copies the loaded hive file to a randomly named file in the COMPONENTS storage
        /// directory. The backup is accepted only if both files hash the same, and any exception
        /// counts as failure.
        /// </summary>
        private bool BackupHive()
        {
            try
            {
                BackupPath = Path.Combine(Utils.Utils.GetOrCreateStorageDir("COMPONENTS"), Path.GetRandomFileName());
                File.Copy(_hive.LoadedPath, BackupPath);

                if (Utils.Utils.CalculateFileHash(_hive.LoadedPath) != Utils.Utils.CalculateFileHash(BackupPath))
                {
                    Logger.Warn("Backup file hash does not match, backup failed");
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Backup failed");
                return false;
            }
            return true;
        }
    }
}
