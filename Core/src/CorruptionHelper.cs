/*
 * Checks registry keys from a component store hive against expected naming and data patterns and
 * records each mismatch as a Corruption. Each public scan method builds a regex for key names and
 * an ordered list of value tests, then passes them to TestForCorruption. A value test pairs a
 * value-name regex with the data types allowed for that name and optional rules for the data.
 * TestForCorruption walks each key and its values and returns what fails; the scan method logs a
 * count, appends the results to the shared corruptionList and returns whether it found any. The
 * VersionedIndex scan also sorts the family keys' subkeys into v! and f256! groups, each with its
 * own rules, and reports any subkey matching neither by name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Core.Utils;
using NLog;
using Registry;
using Registry.Abstractions;
using Registry.Cells;

namespace Core
{
    /// <summary>
    /// One instance gathers results from however many scan methods are called on it, because each
    /// scan appends to the list rather than replacing it.
    /// </summary>
    internal class CorruptionHelper
    {
        /// <summary>
        /// Per-instance logger named after this class. Scans log an Info line when they start and a
        /// Warn line with the count only when corruptions were found.
        /// </summary>
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Collects corruptions from every scan method and from AddCorruption. Nothing in this
        /// class clears it, so scanning the same keys twice on one instance lists their corruptions
        /// twice.
        /// </summary>
        public List<Corruption> corruptionList { get; }

        public CorruptionHelper()
        {
            // Created empty here so the scans and AddCorruption can append without null checks.
            corruptionList = new List<Corruption>();
        }

        /// <summary>
        /// Appends a corruption found outside these scans to the same list, with no check for
        /// duplicates.
        /// </summary>
        public void AddCorruption(Corruption corruption)
        {
            corruptionList.Add(corruption);
        }

        /// <summary>
        /// Scans CanonicalData\\Catalog keys with one key-name pattern and one value test. Returns
        /// true only if this call found a corruption; entries already in corruptionList do not
        /// affect the result.
        /// </summary>
        public bool ComponentsCanonicalDataCatalogCorrupt(IEnumerable<RegistryKey> keysToTest)
        {
            Logger.Info("Scanning CanonicalData\\Catalog for corruptions");

            // Anchored at both ends and case-sensitive. A name of exactly 64 characters from 0-9
            // and a-f passes, while uppercase hex or a 63- or 65-character name fails.
            var cdcRegex = new Regex(@"^[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.Singleline,
                TimeSpan.FromSeconds(10));

            // Every value must match the c! name pattern and be REG_BINARY. Because testData is
            // false, TestForCorruption checks only the type and never reads the data.
            var valueTests = new List<ValueTest>
            {
                new()
                {
                    valueNameRegex = new Regex(
                        @"^c!([a-f0-9\._-]{11}..[a-f0-9\._-]{11}|[a-z0-9\._-]{1,24})_[a-f0-9]{16}_([0-9]+\.){3}[0-9]+_[a-f0-9]{16}$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                }
            };

            var corruptions = TestForCorruption(keysToTest, cdcRegex, valueTests);

            if (corruptions.Count > 0)
            {
                Logger.Warn($"{corruptions.Count} corruptions found in CanonicalData\\Catalog");
            }

            corruptionList.AddRange(corruptions);

            // Same as Count > 0. The shared list may already hold entries from other scans, so it
            // is not consulted.
            return corruptions.Any();
        }

        public bool ComponentsCanonicalDataDeploymentsCorrupt(IEnumerable<RegistryKey> keysToTest)
        {
            Logger.Info("Scanning CanonicalData\\Deployments for corruptions");
            var cddRegex = new Regex(
                @"^([a-f0-9\._-]{11}..[a-f0-9\._-]{11}|[a-z0-9\._-]{1,24})_[a-f0-9]{16}_([0-9]+\.){3}[0-9]+_[a-f0-9]{16}$",
                RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10));

            var valueTests = new List<ValueTest>
            {
                new()
                {
                    valueNameRegex = new Regex("appid", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                dataRegex = new Regex(
                                    @"^[\w\. -]+, Culture=(neutral,|qps-ploc,|qps-ploc(m|a),|[a-z]{2,3},|[a-z]{2,3}-([A-Za-z]{2,4}|\d{3}),|[a-z]{2,3}-([A-Z]{2}|[A-Za-z]{4})-([A-Za-z]{2}|valencia),)( Type=(driverUpdate|win32(-policy)?|dualModeDriver),)? Version=([0-9]+\.){3}[0-9]+, PublicKeyToken=[a-f0-9]{16}, ProcessorArchitecture=(amd64|x86|wow64|msil|arm|ia64)(, versionScope=NonSxS)?$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"CatalogThumbprint",
                        RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegSz, new DataTest
                            {
                                testData = true,
                                dataRegex = new Regex(
                                    @"^[a-f0-9]{64}$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(
                        @"^i!(CBS_((package(_[0-9]{1,4})?_for_kb[0-9]{6,7}(_client)?|[a-z0-9-]+)~[a-f0-9]{16}~(amd64|x86|ia64|arm)~([a-z]{2,3}(-[A-Za-z][a-z]{3})?-([a-zA-Z]{2,4}))?~([0-9]+\.){1,4}[0-9]*(\.[a-z0-9]+-(amd64|x86|ia64|arm))?|[a-z0-9_\.~-]{60})(_[a-f0-9]{16})?|SIAW_|CBS_)$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                dataRegex = new Regex(
                                    @"^(.{8}((Package(_[0-9]{1,4})?_for_KB[0-9]{6,7}(_client)?|[a-zA-Z0-9_\.-]+)~[a-f0-9]{16}~(amd64|wow64|x86|ia64|arm)~([a-z]{2}(-[A-Z]{4})?-[A-Z]{2})?~([0-9]+\.){3}[0-9]+(_neutral)?(_(GDR|LDR)[0-9]*|\.[\w\. -]+)|[C-Z]:\\((W|w)indows|WINDOWS)\\system32\\(msiexec|oobe\\upghost)\.exe|[C-Z]:\\\$WINDOWS\.~BT\\Sources\\mighost\.exe))?$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(
                        @"^i!S__([a-z0-9]{8})(-([a-z0-9]{4})){3}-([a-z0-9]{12})__([a-z0-9]{16})$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(
                        @"^p!CBS_((package(_[0-9]{1,4})?_for_kb[0-9]{6,7}(_client)?|[a-z0-9-]+)~[a-f0-9]{16}~(amd64|x86|ia64|arm)~([a-z]{2,3}(-[A-Za-z][a-z]{3})?-([a-zA-Z]{2,4}))?~([0-9]+\.){1,4}[0-9]*(\.[a-z0-9]+-(amd64|x86|ia64|arm))?|[a-z0-9_\.~-]{60})(_[a-f0-9]{16})?$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                dataRegex = new Regex(
                                    @"^.{8}(Package(_[0-9]{1,4})?_for_KB[0-9]{6,7}(_client)?|[a-zA-Z0-9_\.-]+)~[a-f0-9]{16}~(amd64|wow64|x86|ia64|arm)~([a-z]{2}(-[A-Z]{4})?-[A-Z]{2})?~([0-9]+\.){3}[0-9]+(_neutral)?(_(GDR|LDR)[0-9]*|\.[\w\. -]+)$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(
                        @"^s!CBS_((package(_[0-9]{1,4})?_for_kb[0-9]{6,7}(_client)?|[a-z0-9-]+)~[a-f0-9]{16}~(amd64|x86|ia64|arm)~([a-z]{2,3}(-[A-Za-z][a-z]{3})?-([a-zA-Z]{2,4}))?~([0-9]+\.){1,4}[0-9]*(\.[a-z0-9]+-(amd64|x86|ia64|arm))?|[a-z0-9_\.~-]{60})(_[a-f0-9]{16})?$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                dataRegex = new Regex(
                                    @"^.{8}(Package(_[0-9]{1,4})?_for_KB[0-9]{6,7}(_client)?|[a-zA-Z0-9_\.-]+)~[a-f0-9]{16}~(amd64|wow64|x86|ia64|arm)~([a-z]{2}(-[A-Z]{4})?-[A-Z]{2})?~([0-9]+\.){3}[0-9]+(_neutral)?(_(GDR|LDR)[0-9]*|\.[\w\. -]+)$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                }
            };

            var corruptions = TestForCorruption(keysToTest, cddRegex, valueTests);

            if (corruptions.Count > 0)
            {
                Logger.Warn($"{corruptions.Count} corruptions found in CanonicalData\\Deployments");
            }

            corruptionList.AddRange(corruptions);

            return corruptions.Any();
        }

        /// <summary>
        /// Scans DerivedData\\Components keys with ddcRegex and eight value tests. The identity
        /// test accepts the same identity string format as the Deployments appid test, with
        /// brackets also allowed in the name. It also accepts any data starting with one fixed
        /// literal prefix.
        /// </summary>
        public bool ComponentsDerivedDataComponentsCorrupt(IEnumerable<RegistryKey> keysToTest)
        {
            Logger.Info("Scanning DerivedData\\Components for corruptions");

            var ddcRegex = new Regex(
                @"^(amd64|x86|wow64|msil|arm|ia64)_([a-z0-9\.-]+_(_)?)+[a-f0-9]{16}(_([0-9]+\.){3}[0-9]+)?_((none|[a-z]{2,3}(-\.\.)?-[a-z]{2,4})|[a-z\-]{3}..[a-z\-]{3})_[a-f0-9]{16}$",
                RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10));

            // First name match wins. CTS, DV, S256H and FilesRemovedBySuperScavenging are
            // unanchored and match anywhere in a name. DV and S256H are checked only by raw byte
            // length, 8 and 32, not by content. f! values may be REG_BINARY or REG_DWORD, and
            // REG_DWORD is accepted unread. For REG_BINARY, the text with nulls removed must be
            // empty, or an optional @ followed by word characters, dots, brackets, spaces, quotes,
            // backslashes or hyphens.
            var valueTests = new List<ValueTest>
            {
                new()
                {
                    // Same shape as the Catalog c! pattern, except that the 11-character runs
                    // allow any lowercase letter rather than only hex letters.
                    valueNameRegex = new Regex(
                        @"^c!([a-z0-9\._-]{11}..[a-z0-9\._-]{11}|[a-z0-9\._-]{1,24})_[a-f0-9]{16}_([0-9]+\.){3}[0-9]+_[a-f0-9]{16}$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^C(losureFlags|F)$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegDword, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"CTS", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegDword, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"DV", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                expectedLength = 8
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^identity", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                dataRegex =
                                    new Regex(
                                        @"^(avast\.vc110\.crt.*)|^([\w\. ()-]+, Culture=(neutral,|qps-ploc,|qps-ploc(m|a),|[a-z]{2,3},|[a-z]{2,3}-([A-Za-z]{2,4}|\d{3}),|[a-z]{2,3}-([A-Z]{2}|[A-Za-z]{4})-([A-Za-z]{2}|valencia),)( Type=(driverUpdate|win32(-policy)?|dualModeDriver),)? Version=([0-9]+\.){3}[0-9]+, PublicKeyToken=[a-f0-9]{16}, ProcessorArchitecture=(amd64|x86|wow64|msil|arm|ia64)(, versionScope=NonSxS)?)$",
                                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"S256H", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                expectedLength = 32
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(
                        @"^f!([a-z0-9\\.-]+|(_)?([a-z0-9-]+_)*([a-z0-9\\.-]+(_)?([a-z0-9-]+_)*))+((_lo(c)?)?(_){0,2}[a-f0-9]{16})?$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                removeNullsInString = true,
                                dataRegex = new Regex(@"^((@)?[\w\.() '\\-]+|)$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        },
                        {
                            VkCellRecord.DataTypeEnum.RegDword, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"FilesRemovedBySuperScavenging", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
            };

            var corruptions = TestForCorruption(keysToTest, ddcRegex, valueTests);

            if (corruptions.Count > 0)
            {
                Logger.Warn($"{corruptions.Count} corruptions found in DerivedData\\Components");
            }

            corruptionList.AddRange(corruptions);

            return corruptions.Any();
        }

        /// <summary>
        /// Scans VersionedIndex ComponentFamilies keys in two stages: first the family keys
        /// themselves, with familyRegex and two value tests, then all their direct subkeys, grouped
        /// by name. Each stage appends its corruptions to corruptionList as soon as it finishes.
        /// The counts are summed in totalCount for one warning and the return value.
        /// </summary>
        public bool ComponentsVersionedIndexCorrupt(IEnumerable<RegistryKey> keysToTest)
        {
            Logger.Info("Scanning VersionedIndex\\...\\ComponentFamilies for corruptions");

            // Summed over the family, unknown-subkey, v! and f256! stages, because corruptionList
            // may also hold entries from earlier scans.
            var totalCount = 0;

            // Same key-name pattern as DerivedData\\Components.
            var familyRegex = new Regex(
                @"^(amd64|x86|wow64|msil|arm|ia64)_([a-z0-9\.-]+_(_)?)+[a-f0-9]{16}(_([0-9]+\.){3}[0-9]+)?_((none|[a-z]{2,3}(-\.\.)?-[a-z]{2,4})|[a-z\-]{3}..[a-z\-]{3})_[a-f0-9]{16}$",
                RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10));

            #region FamilyKeyValues

            var familyValueTests = new List<ValueTest>
            {
                new()
                {
                    valueNameRegex = new Regex(@"SomeUnparsedVersionsExist",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^f256!([a-z0-9\.-]+|(_)?([a-z0-9-]+_)*([a-z0-9\.-]+(_)?([a-z0-9-]+_)*))+((_lo(c)?)?(_){0,2}[a-f0-9]{16})?$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                removeNullsInString = true,
                                dataRegex = new Regex(@"^([a-zA-Z0-9+=/]{44}!(([0-9]+\.){3}[0-9]+,)*([0-9]+\.){3}[0-9]+#)+$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                }
            };

            // Only the family keys' own names and values are tested here. Their subkeys are
            // handled separately below.
            var corruptions = TestForCorruption(keysToTest, familyRegex, familyValueTests);

            corruptionList.AddRange(corruptions);

            totalCount += corruptions.Count;

            #endregion

            #region FamilySubKeys

            Logger.Debug("Now scanning VI subkeys");

            // Flattens the direct subkeys of every family key; keys with no subkeys add nothing.
            // Deeper levels are never visited.
            var familySubKeys = keysToTest.Where(x => x.SubKeys.Any()).SelectMany(x => x.SubKeys);

            var vMarkSubKeyNameTest = new Regex(@"^v!([0-9]+\.){3}[0-9]+$",
                RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10));

            #region vMarkCollection

            // Rules for values inside v! subkeys, where the first match wins. CT data, nulls
            // removed, must be 64 lowercase hex characters. UnstagedFiles text needs at least
            // three characters and may contain commas only between its first and last. MCP_ names
            // end in 8 or 16 hex digits and need exactly 12 raw bytes, and S1H values need exactly
            // 20. The (default) and SF tests accept REG_DWORD unread.
            var vMark = new List<ValueTest>
            {
                new()
                {
                    // Matches any name containing the literal text (default); the brackets are
                    // escaped so they are not read as a regex group.
                    valueNameRegex = new Regex(@"\(default\)", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegDword, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^CT", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                removeNullsInString = true,
                                dataRegex = new Regex(@"^[a-f0-9]{64}$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^UnstagedFiles", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                removeNullsInString = true,
                                dataRegex = new Regex(@"^[\w\.() '\\-][\w\.() '\\,-]+[\w\.() '\\-]$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^InstallMapMissingComponentKey",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                dataRegex = new Regex(@"",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^MCP_([a-f0-9]{8}|[a-f0-9]{16})$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                expectedLength = 12
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^S1H", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                expectedLength = 20
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"^SF", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegDword, new DataTest
                            {
                                testData = false
                            }
                        }
                    }
                }
            };

            #endregion vMarkCollection

            #region f256MarkCollection

            // f256! followed by a lowercase name whose last character is not an underscore, then
            // an optional _loc and an optional 16-hex suffix. Example:
            // f256!foo.dll_0123456789abcdef passes, while f256!foo_ fails.
            var f256SubKeyNameTest = new Regex(
                @"^f256!([a-z0-9_\.-]+[a-z0-9\.-])(_loc)?(_[a-f0-9]{16})?$",
                RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10));

            var f256Mark = new List<ValueTest>
            {
                new()
                {
                    valueNameRegex = new Regex(@"\(default\)", RegexOptions.Compiled | RegexOptions.Singleline,
                        TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                dataRegex = new Regex(@"^[a-zA-Z0-9_\. ()\\-]+$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                },
                new()
                {
                    valueNameRegex = new Regex(@"[a-zA-Z0-9/+=]{44}$",
                        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10)),
                    dataTest = new Dictionary<VkCellRecord.DataTypeEnum, DataTest>
                    {
                        {
                            VkCellRecord.DataTypeEnum.RegBinary, new DataTest
                            {
                                testData = true,
                                removeNullsInString = true,
                                dataRegex = new Regex(@"^(([0-9]+\.){3}[0-9]+(,)?)+$",
                                    RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10))
                            }
                        }
                    }
                }
            };

            #endregion f256MarkCollection

            // The v! subkeys are later checked against this same pattern, so only their values can
            // fail. The same holds for the f256! subkeys against f256SubKeyNameTest.
            var vMarkSubKeys = familySubKeys.Where(x => vMarkSubKeyNameTest.IsMatch(x.KeyName));
            var f256SubKeys = familySubKeys.Where(x => f256SubKeyNameTest.IsMatch(x.KeyName));
            // Except subtracts the v! keys first and then the f256! keys. Whatever is left matched
            // neither name pattern and is reported as a KeyName corruption without any value
            // checks. These are lazy queries, so familySubKeys is enumerated again on each use.
            var remainingSubKeys = familySubKeys.Except(vMarkSubKeys).Except(f256SubKeys);

            // Check any family subkeys that do not begin with 'f256!' or 'v!'

            #region InvalidStart

            var corruptSubkeyNames = new List<Corruption>();

            if (remainingSubKeys.Any())
            {
                foreach (var key in remainingSubKeys)
                    corruptSubkeyNames.Add(new Corruption(Corruption.Type.KeyName, key));

                // Added to the shared list at once, as in the other stages, so these entries are
                // kept even if a later stage throws.
                corruptionList.AddRange(corruptSubkeyNames);

                totalCount += corruptSubkeyNames.Count;
            }

            #endregion InvalidStart

            // v! subkeys are tested only through their own name and values; any subkeys below them
            // are not visited.
            var vMarkSubKeyCorruptions = TestForCorruption(vMarkSubKeys, vMarkSubKeyNameTest, vMark);

            corruptionList.AddRange(vMarkSubKeyCorruptions);

            totalCount += vMarkSubKeyCorruptions.Count;

            // f256! subkeys are checked against their own value rules, separate from the v! ones.
            var f256SubKeyCorruptions =
                TestForCorruption(f256SubKeys, f256SubKeyNameTest, f256Mark);

            corruptionList.AddRange(f256SubKeyCorruptions);

            totalCount += f256SubKeyCorruptions.Count;

            #endregion FamilySubKeys

            if (totalCount > 0)
            {
                Logger.Warn($"{totalCount} corruptions found in VersionedIndex\\...\\ComponentFamilies");
            }

            // True when any stage found something, matching the single warning above.
            return totalCount > 0;
        }

        /// <summary>
        /// Checks each key's name, then matches each of its values against the first value test
        /// whose name regex matches, adding one Corruption per failed check. A key with a bad name
        /// still has its values checked. If a DataTest set both dataRegex and expectedLength, a
        /// value failing both checks would yield two ValueData entries.
        /// </summary>
        private List<Corruption> TestForCorruption(IEnumerable<RegistryKey> keysToTest, Regex keyNameTest,
            IEnumerable<ValueTest> valueTests)
        {
            var corruptions = new List<Corruption>();

            foreach (var key in keysToTest)
            {
                if (!keyNameTest.IsMatch(key.KeyName))
                {
                    corruptions.Add(new Corruption(Corruption.Type.KeyName, key));
                }

                foreach (var value in key.Values)
                {
                    // Starts as default so that a timeout in the name match below leaves it
                    // default, and the value is then reported as a ValueName corruption.
                    var dataTest = new ValueTest();

                    try
                    {
                        // List order decides ties: an unanchored pattern earlier in the list takes
                        // any name that later tests would also match. FirstOrDefault returns
                        // default(ValueTest) when nothing matches.
                        dataTest = valueTests.FirstOrDefault(x => x.valueNameRegex.IsMatch(value.ValueName));
                    }
                    catch (RegexMatchTimeoutException e)
                    {
                        Logger.Debug("Value Name regex timed out for value " + value.ValueName + " - assuming corrupt");
                    }

                    //if ValueName cant be matched, save it as corruption
                    if (dataTest.Equals(default(ValueTest)))
                    {
                        // Struct equality compares fields, and every test in the lists has a
                        // non-null name regex. So only a failed match or a timeout reaches this
                        // point.
                        corruptions.Add(new Corruption(Corruption.Type.ValueName, key, value));
                        // Without a matching test there are no allowed types or data rules, so no
                        // further checks apply to this value.
                        continue;
                    }

                    // When the type is not listed, TryGetValue leaves valueDataTest as
                    // default(DataTest), whose testData is false. The data checks below are then
                    // skipped, and only the DataType entry is added.
                    if (!dataTest.dataTest.TryGetValue(value.VkRecord.DataType,
                        out var valueDataTest)) //if ValueData is unexpected data type, fail it
                        corruptions.Add(new Corruption(Corruption.Type.DataType, key,
                            value));

                    // testData false means a correct type is enough; no conversion or matching
                    // happens.
                    if (valueDataTest.testData)
                    {
                        try
                        {
                            string stringData;
                            // REG_BINARY bytes go through ConvertDataBytesToString, which is
                            // passed removeNullsInString. Other types, such as the REG_SZ
                            // CatalogThumbprint, use the ValueData string as is.
                            if (value.VkRecord.DataType == VkCellRecord.DataTypeEnum.RegBinary)
                            {
                                stringData = Utils.Utils.ConvertDataBytesToString(value.ValueName, value.ValueDataRaw,
                                    valueDataTest.removeNullsInString, value.VkRecord.DataType);
                            }
                            else
                            {
                                stringData = value.ValueData;
                            }

                            // A null dataRegex skips the pattern check, which is how length-only
                            // tests such as DV and S1H pass this step.
                            if (valueDataTest.dataRegex != null && !valueDataTest.dataRegex.IsMatch(stringData))
                            {
                                corruptions.Add(new Corruption(Corruption.Type.ValueData, key, value));
                            }

                            // The length check reads ValueDataRaw, so it does not depend on the
                            // string conversion; zero means no length rule. Example: a DV value of
                            // 8 bytes passes, and one of 7 or 9 bytes fails.
                            if (valueDataTest.expectedLength != 0 &&
                                value.ValueDataRaw.Length != valueDataTest.expectedLength)
                            {
                                corruptions.Add(new Corruption(Corruption.Type.ValueData, key,
                                    value));
                            }
                        }
                        catch (RegexMatchTimeoutException e)
                        {
                            // A data-regex timeout is treated as a failed match and recorded as
                            // ValueData corruption.
                            Logger.Debug(" Name regex timed out for value " + value.ValueName +
                                         " - assuming corrupt");
                            corruptions.Add(new Corruption(Corruption.Type.ValueData, key, value));
                        }
                    }
                }
            }

            return corruptions;
        }

        /// <summary>
        /// A rule for values: a name pattern plus a dictionary from each allowed registry data type
        /// to its data rule. Types missing from the dictionary are reported as DataType corruption.
        /// Its all-null default value marks "no test matched" in TestForCorruption.
        /// </summary>
        private struct ValueTest
        {
            public Regex valueNameRegex;
            public Dictionary<VkCellRecord.DataTypeEnum, DataTest> dataTest;
        }

        /// <summary>
        /// The data rule for one allowed type. testData turns checking on, and dataRegex (null for
        /// none) is matched against the text form. removeNullsInString is passed to the
        /// binary-to-text conversion, and expectedLength (zero for none) is compared with the raw
        /// byte count.
        /// </summary>
        private struct DataTest
        {
            public bool testData;
            public bool removeNullsInString;
            public Regex dataRegex;
            public int expectedLength;
        }
    }
}
