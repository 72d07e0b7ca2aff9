/*
 * Checks a loaded COMPONENTS hive for corruption and exposes the repairs those checks queue.
 * ScanForCorruptions first runs header, load, size and count checks. It then loads several
 * required subtrees and passes their subkeys to CorruptionHelper, timing each subtree in its own
 * Sentry child span. Findings collect in the corruptionHelper instance, while repairs go to the
 * RepairRunner that RepairCount, GetRepairDescriptions and RunRepairs delegate to. When there are
 * findings, CorruptionSuggestionHelper adds suggestions to them before they are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.RegistryRepair;
using Core.Utils;
using Registry;
using NLog;
using Registry.Abstractions;
using Sentry;
using Vanara.PInvoke;

namespace Core
{
    public class ComponentsHive : Hive
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// LoadKeyWithSubkeys and the scan steps both add to this helper, so missing-key findings
        /// and structural findings end up in one list.
        /// </summary>
        private readonly CorruptionHelper corruptionHelper;
        /// <summary>
        /// The first constructor builds a runner bound to this hive; the second lets the caller
        /// supply one.
        /// </summary>
        private readonly RepairRunner repairRunner;
        public bool hostHive { get; }

        public ComponentsHive(string path, bool isHostHive) : base(path)
        {
            repairRunner = new RepairRunner(this);
            corruptionHelper = new CorruptionHelper();
            hostHive = isHostHive;
        }

        public ComponentsHive(string path, RepairRunner repairRunner, bool isHostHive) : base(path)
        {
            this.repairRunner = repairRunner;
            corruptionHelper = new CorruptionHelper();
            hostHive = isHostHive;
        }

        public async Task<List<Corruption>> ScanForCorruptions()
        {
            var transaction = SentrySdk.StartTransaction("corruption-scan", "corruption-scan-operation");
            Logger.Info("Starting corruption scan");
            if (!LoadedHive.Header.ValidateCheckSum())
            {
                Logger.Warn("CheckSum mismatch");
                corruptionHelper.AddCorruption(new Corruption($@"Header checksum mismatch - found {LoadedHive.Header.CheckSum}, expected {LoadedHive.Header.CalculatedChecksum}"));
            }

            // A sequence mismatch is not recorded as a corruption by itself; it only decides below
            // whether the ERROR_BADDB repair is queued.
            var sequenceMismatch = false;

            if (LoadedHive.Header.PrimarySequenceNumber != LoadedHive.Header.SecondarySequenceNumber)
            {
                Logger.Warn("Sequence mismatch! Primary = {p}. Secondary = {s}", LoadedHive.Header.PrimarySequenceNumber, LoadedHive.Header.SecondarySequenceNumber);
                sequenceMismatch = true;
            }

            // The load test runs only when the hive is not in use. It mounts the hive under HKLM
            // with a newly generated eight-character name for each test.
            if (!InUse)
            {
                Logger.Info("Performing regedit load test");
                var testName = Utils.Utils.Get8CharacterRandomString();
                if (!Utils.Utils.LoadHiveInRegedit(LoadedPath, HKEY.HKEY_LOCAL_MACHINE, testName, out var testResult))
                {
                    // Line breaks are removed so the error text stays on a single log and
                    // corruption line.
                    var error = testResult.ToString().Replace("\r\n", "");
                    Logger.Warn("Hive failed regedit load test with error {e}", error);
                    corruptionHelper.AddCorruption(new Corruption("Hive failed regedit load test with error " + error));
                    // Both conditions must hold: an ERROR_BADDB failure with matching sequence
                    // numbers only records the corruption and queues no repair.
                    if (testResult == Win32Error.ERROR_BADDB && sequenceMismatch)
                    {
                        repairRunner.AddRepair(RepairType.ERROR_BADDB);
                    }
                }
            }

            // 6291456 bytes is 6 × 1024 × 1024, the 6MB named in the messages.
            if (LoadedHive.FileBytes.Length < 6291456)
            {
                Logger.Warn("COMPONENTS hive is very small (<6MB)");
                corruptionHelper.AddCorruption(new Corruption("COMPONENTS hive is very small (<6MB). This could indicate major corruption & large missing sections of data"));
            }

            // KeyCount and ValueCount come from the base Hive; a zero in either is logged as an
            // error rather than a warning.
            if (KeyCount == 0)
            {
                Logger.Error("Hive contains no parsable keys");
                corruptionHelper.AddCorruption(new Corruption("COMPONENTS hive contains no parsable registry keys"));
            }

            if (ValueCount == 0)
            {
                Logger.Error("Hive contains no parsable values");
                corruptionHelper.AddCorruption(new Corruption("COMPONENTS hive contains no parsable registry values"));
            }

            var childTransaction = transaction.StartChild("catalog-scan", "Scan CanonicalData\\Catalogs for corruption");
            var canonicalDataCatalogSubKeys = LoadKeyWithSubkeys("CanonicalData\\Catalogs");
            corruptionHelper.ComponentsCanonicalDataCatalogCorrupt(canonicalDataCatalogSubKeys);
            childTransaction.Finish();

            childTransaction = transaction.StartChild("deployments-scan", "Scan CanonicalData\\Deployments for corruption");
            var canonicalDataDeploymentSubKeys = LoadKeyWithSubkeys("CanonicalData\\Deployments");
            corruptionHelper.ComponentsCanonicalDataDeploymentsCorrupt(canonicalDataDeploymentSubKeys);
            childTransaction.Finish();

            childTransaction = transaction.StartChild("components-scan", "Scan DerivedData\\Components for corruption");
            var derivedDataComponentsSubKeys = LoadKeyWithSubkeys("DerivedData\\Components");
            corruptionHelper.ComponentsDerivedDataComponentsCorrupt(derivedDataComponentsSubKeys);
            childTransaction.Finish();

            childTransaction = transaction.StartChild("vi-scan", "Scan DerivedData\\VersionedIndex for corruption");
            var versionedIndexSubKeys = LoadKeyWithSubkeys("DerivedData\\VersionedIndex");
            // Only the first VersionedIndex subkey is inspected, through its ComponentFamilies
            // children. If there is no subkey, LoadKeyWithSubkeys has already recorded the problem
            // and this step is skipped.
            if (versionedIndexSubKeys.Any())
            {
                var versionedIndex = versionedIndexSubKeys.First().KeyName;
                var viChildKeys = LoadKeyWithSubkeys("DerivedData\\VersionedIndex\\" + versionedIndex + "\\ComponentFamilies");
                corruptionHelper.ComponentsVersionedIndexCorrupt(viChildKeys);
            }
            childTransaction.Finish();

            // These keys are only checked for presence. Their subkeys are discarded and
            // expectSubkeys is false, so an empty key is not reported.
            LoadKeyWithSubkeys("ServicingStackVersions", false);
            LoadKeyWithSubkeys("Installers", false);
            LoadKeyWithSubkeys("ccpinterface", false);

            // The transaction finishes before suggestion analysis, so the asynchronous lookup is
            // not part of the timed scan.
            transaction.Finish();

            var corruptions = corruptionHelper.corruptionList;
            if (corruptions.Any())
            {
                CorruptionSuggestionHelper analysisHelper = new(this);
                // If analysis throws, the exception is logged and the list from the helper is
                // returned without suggestions.
                try
                {
                    corruptions = await analysisHelper.GenerateRepairSuggestions(corruptions);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error during corruption analysis");
                }
            }

            return corruptions;
        }

        public int RepairCount()
        {
            return repairRunner.RepairCount;
        }

        public IEnumerable<string> GetRepairDescriptions()
        {
            return repairRunner.RepairDescriptions;
        }

        public RepairResults RunRepairs()
        {
            return repairRunner.RunRepairs();
        }

        /// <summary>
        /// Returns the subkeys of keyPath. When the key is missing, it records a corruption and
        /// returns an empty list that callers can still enumerate. With expectSubkeys, it also
        /// records a corruption for a key that has no subkeys. Example: a present Installers key
        /// with no subkeys adds nothing, because its call passes false.
        /// </summary>
        private IEnumerable<RegistryKey> LoadKeyWithSubkeys(string keyPath, bool expectSubkeys = true)
        {
            var loadedKey = LoadedHive.GetKey(keyPath);
            if (loadedKey != null)
            {
                if (expectSubkeys && !loadedKey.SubKeys.Any())
                {
                    Logger.Warn("Key " + keyPath + " has no subkeys");
                    Corruption c = new Corruption("Critical registry key \"COMPONENTS\\" + keyPath + "\" exists but has no subkeys");
                    corruptionHelper.AddCorruption(c);
                }

                return loadedKey.SubKeys;
            }

            Logger.Warn("Key " + keyPath + " does not exist or could not be loaded");
            var corruption = new Corruption("Critical registry key \"COMPONENTS\\" + keyPath + "\" does not exist or could not be loaded");
            corruptionHelper.AddCorruption(corruption);
            return new List<RegistryKey>();
        }
    }
}
