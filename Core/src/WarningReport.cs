/*
 * Defines one warning class per kind of problem, plus WarningsHelper, which checks a components
 * hive and gathers those warnings. Each warning class builds its single report line once in its
 * constructor and carries a WarningReportHeader naming its section. The WarningsHelper constructor
 * checks that three parent keys exist and records the result. ScanForWarnings then starts a Sentry
 * transaction and runs, in order, the filesystem scan (host hives only), the deployment-key check
 * and the catalog check, each timed as a child span of that shared transaction. WarningList is
 * never cleared, so a second ScanForWarnings call appends a second copy of every warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Core.Filesystem;
using NLog;
using Registry.Abstractions;
using Sentry;

namespace Core
{
    /// <summary>
    /// Supplies the report section title for each warning type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class WarningReportHeader : Attribute
    {
        /// <summary>
        /// The section title passed in the attribute usage, for example "Missing Files" on
        /// MissingFileWarning.
        /// </summary>
        public string Header { get; }

        public WarningReportHeader(string header)
        {
            Header = header;
        }
    }

    [WarningReportHeader("Missing Registry Keys")]
    public class MissingRegistryKeyWarning : IWarning
    {
        /// <summary>
        /// Built once in the constructor; GetReportMessage hands back this same string on every
        /// call.
        /// </summary>
        private readonly string _reportMessage;
        public MissingRegistryKeyWarning(string keyPath, string description = "")
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                // A null path gives an empty message and not a null one.
                _reportMessage = keyPath ?? "";
            }
            else
            {
                // For example, keyPath "A\B" with description "gone" gives "A\B (gone)"; a null
                // keyPath here gives " (gone)", because concatenation turns null into empty text.
                _reportMessage = keyPath + " (" + description + ")";
            }
        }

        public string GetReportMessage()
        {
            return _reportMessage;
        }
    }

    [WarningReportHeader("Missing Registry Values")]
    public class MissingRegistryValueWarning : IWarning
    {
        private readonly string _reportMessage;
        /// <summary>
        /// Same pattern as the key warning, with the value name appended after a " | " separator.
        /// </summary>
        public MissingRegistryValueWarning(string keyPath, string valueName, string description = "")
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                // Values are reported as "key | value name"; a null value name just leaves that
                // side blank.
                _reportMessage = keyPath + " | " + valueName;
            }
            else
            {
                // For example, key "CanonicalData\Deployments\d1", value "appid" and description
                // "x" give "CanonicalData\Deployments\d1 | appid (x)".
                _reportMessage = $"{keyPath} | {valueName} ({description})";
            }
        }

        public string GetReportMessage()
        {
            return _reportMessage;
        }
    }

    [WarningReportHeader("Missing Files")]
    public class MissingFileWarning : IWarning
    {
        private readonly string _reportMessage;
        public MissingFileWarning(string filePath, string description = "")
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                // A null path with no description yields an empty message and not a null one, as
                // for missing keys.
                _reportMessage = filePath ?? "";
            }
            else
            {
                _reportMessage = filePath + " (" + description + ")";
            }
        }

        public string GetReportMessage()
        {
            return _reportMessage;
        }
    }

    [WarningReportHeader("Missing Directories")]
    public class MissingDirectoryWarning : IWarning
    {
        private readonly string _reportMessage;
        public MissingDirectoryWarning(string directoryName, string description = "")
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                _reportMessage = directoryName ?? "";
            }
            else
            {
                _reportMessage = directoryName + " (" + description + ")";
            }
        }

        public string GetReportMessage()
        {
            return _reportMessage;
        }
    }

    [WarningReportHeader("Corrupt Files")]
    public class CorruptFileWarning : IWarning
    {
        private readonly string _reportMessage;
        public CorruptFileWarning(string filePath, string expectedHash, string actualHash, string description = "")
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                // Both hashes are inserted exactly as passed, with no case change, so their format
                // is set by the caller.
                _reportMessage = $"{filePath} (Expected SHA256: {expectedHash}. Actual SHA256: {actualHash})";
            }
            else
            {
                _reportMessage = $"{filePath} (Expected SHA256: {expectedHash}. Actual SHA256: {actualHash}) ({description})";
            }
        }

        public string GetReportMessage()
        {
            return _reportMessage;
        }
    }

    [WarningReportHeader("f! Mark Count Mismatch")]
    public class FMarkCountWarning : IWarning
    {
        private readonly string _reportMessage;

        public FMarkCountWarning(string keyName, int actualFMarks, int expectedFMarks, string description = "")
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                // For example, keyName "K" with actual 2 and expected 3 gives "K has 2 f! marks,
                // expected 3".
                _reportMessage = $"{keyName} has {actualFMarks} f! marks, expected {expectedFMarks}";
            }
            else
            {
                _reportMessage =
                    $"{keyName} has {actualFMarks} f! marks, expected {expectedFMarks} ({description})";
            }
        }

        public string GetReportMessage()
        {
            return _reportMessage;
        }
    }

    [WarningReportHeader("Catalog Keys with no c! Marks")]
    public class NoCMarkWarning : IWarning
    {
        private readonly string _reportMessage;
        public NoCMarkWarning(string keyName, string description = "")
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                // Same null handling and "(description)" suffix as the other single-path warnings.
                _reportMessage = keyName ?? "";
            }
            else
            {
                _reportMessage = keyName + " (" + description + ")";
            }
        }

        public string GetReportMessage()
        {
            return _reportMessage;
        }
    }

    /// <summary>
    /// Runs every check against one components hive and gathers the results in WarningList.
    /// </summary>
    public class WarningsHelper
    {
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built from the same hive in the constructor, even when the hive later turns out to fail
        /// the key checks.
        /// </summary>
        private readonly FilesystemScanner _filesystemScanner;
        private readonly ComponentsHive _registryHive;

        /// <summary>
        /// Set only in the constructor; any one of the three missing parent keys makes it false.
        /// </summary>
        private readonly bool _validHive;

        public List<IWarning> WarningList { get; }

        /// <summary>
        /// Assigned at the start of ScanForWarnings; both check methods open child spans on it, so
        /// they work only when called from there.
        /// </summary>
        private ITransactionTracer _transaction;

        public WarningsHelper(ComponentsHive hive)
        {
            _registryHive = hive;
            // The hive's LoadedHive is used in the lines below without a null check, so the hive
            // must already be loaded when this constructor runs.
            _filesystemScanner = new FilesystemScanner(hive);

            WarningList = new List<IWarning>();

            // Becomes false when DerivedData\Components, CanonicalData\Catalogs or
            // CanonicalData\Deployments is missing or has no subkeys; in that case ScanForWarnings
            // adds nothing.
            _validHive = true;

            // GetKey is called twice for each path: once to test for the key and once to read its
            // SubKeys.
            if (_registryHive.LoadedHive.GetKey(@"DerivedData\Components") == null ||
                _registryHive.LoadedHive.GetKey(@"DerivedData\Components").SubKeys == null)
            {
                Logger.Debug("Cannot check missing deployment keys as parent key missing or no subkeys at all");
                _validHive = false;
            }

            if (_registryHive.LoadedHive.GetKey(@"CanonicalData\Catalogs") == null ||
                _registryHive.LoadedHive.GetKey(@"CanonicalData\Catalogs").SubKeys == null)
            {
                Logger.Debug("Cannot check missing catalog keys as parent key missing or no subkeys at all");
                _validHive = false;
            }

            if (_registryHive.LoadedHive.GetKey(@"CanonicalData\Deployments") == null ||
                _registryHive.LoadedHive.GetKey(@"CanonicalData\Deployments").SubKeys == null)
            {
                Logger.Debug("Cannot check deployment keys as parent key missing or no subkeys at all");
                _validHive = false;
            }
        }

        public void ScanForWarnings()
        {
            // The transaction is started and finished even when the hive is invalid, so a skipped
            // scan is still recorded.
            _transaction = SentrySdk.StartTransaction("warning-scan", "scan-for-warnings");
            if (!_validHive)
            {
                _transaction.Finish();
                return;
            }

            //Only scan for missing files etc. if hive is from host system
            if (_registryHive.hostHive)
            {
                // hostHive decides whether the filesystem checks apply; registry checks run in
                // both cases.
                WarningList.AddRange(_filesystemScanner.RunFilesystemScan());
            }

            // This order fixes the order of WarningList: filesystem warnings first, then
            // deployment warnings, then catalog warnings.
            CheckDeploymentKeys();

            CheckCatalogThumbprints();

            _transaction.Finish();

        }

        private void CheckDeploymentKeys()
        {
            Logger.Info("Checking for malformed Deployment keys");
            var childSpan = _transaction.StartChild("check-deployment-keys");

            // The constructor has checked that CanonicalData\Deployments exists.
            var deploymentKeys = _registryHive.LoadedHive.GetKey(@"CanonicalData\Deployments").SubKeys;
            // Matched with string Contains, which is plain and case-sensitive, so ".." means two
            // literal dots and not a wildcard; a key named "x.inf_abc" qualifies and "X.INF" does
            // not.
            string[] relevantKeyNames = { ".inf", "microsoft-w..-deployment", "microsoft-w..-foundation" };

            foreach (var key in deploymentKeys)
            {
                // Check for missing catalog thumbprint
                if (key.Values.Exists(x => x.ValueName == @"CatalogThumbprint") == false &&
                    relevantKeyNames.Any(x => key.KeyName.Contains(x)))
                {
                    var warning = new MissingRegistryValueWarning($@"CanonicalData\Deployments\{key.KeyName}",
                        "CatalogThumbprint", "");
                    WarningList.Add(warning);
                }

                // Check for missing appid
                if (key.Values.Exists(x => x.ValueName == "appid") == false)
                {
                    var warning = new MissingRegistryValueWarning(@"CanonicalData\Deployments\" + key.KeyName, "appid",
                        "");
                    WarningList.Add(warning);
                }
            }

            childSpan.Finish();
        }

        private void CheckCatalogThumbprints()
        {
            Logger.Info("Checking CatalogThumbprints & c! marks");

            var childSpan = _transaction.StartChild("check-catalog-thumbprints");

            // Both parent keys were confirmed by the constructor, so SubKeys is not null here.
            var catalogKeys = _registryHive.LoadedHive.GetKey(@"CanonicalData\Catalogs").SubKeys;
            var deploymentKeys = _registryHive.LoadedHive.GetKey(@"CanonicalData\Deployments").SubKeys;

            // Each deployment that has a thumbprint must point to an existing catalog key, and
            // that catalog must carry a c!<deployment name> value.
            foreach (var key in deploymentKeys)
            {
                // When several values share the name, only the first is used.
                var thumbprintValue = key.Values.FirstOrDefault(x => x.ValueName == "CatalogThumbprint");

                if (thumbprintValue != null)
                {
                    var catalogThumbprintValue = thumbprintValue.ValueData;


                    // The thumbprint value data is matched against catalog key names with exact,
                    // case-sensitive string equality.
                    var foundCatalogMatch = catalogKeys.FirstOrDefault(x => x.KeyName == catalogThumbprintValue);

                    // Check catalog thumbprint has thumbprint specified but no matching catalog
                    if (foundCatalogMatch == null)
                    {
                        // For example, deployment "d1" whose thumbprint is "ABC", with no catalog
                        // key named "ABC", is reported as the missing key
                        // "CanonicalData\Catalogs\ABC", and the description names "d1".
                        var warning = new MissingRegistryKeyWarning(@"CanonicalData\Catalogs\" + catalogThumbprintValue,
                            $@"CanonicalData\Deployments\{key.KeyName} has CatalogThumbprint value {catalogThumbprintValue} but no corresponding Catalog key exists");
                        WarningList.Add(warning);
                    }
                    else
                    {
                        // Check matching catalog has deployment key as a c! mark
                        var cMark = @"c!" + key.KeyName;
                        // Exact name match, so a c! mark that differs only in letter case is
                        // reported as missing.
                        if (foundCatalogMatch.Values.Exists(x => x.ValueName == cMark) == false)
                        {
                            var warning = new MissingRegistryValueWarning(@"CanonicalData\Catalogs\" + foundCatalogMatch.KeyName
                                , cMark,
                                @"CanonicalData\Deployments\" + key.KeyName + " exists without corresponding c! mark");
                            WarningList.Add(warning);
                        }
                    }
                }
            }

            childSpan.Finish();

        }
    }
}
