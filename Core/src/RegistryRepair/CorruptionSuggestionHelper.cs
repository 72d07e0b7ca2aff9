/*
 * Proposes replacement names or data for corruptions found in a loaded components hive by fuzzy
 * matching each corrupted string against candidates from the same hive or from a components
 * database. GenerateRepairSuggestions first builds three candidate pools: c! value names from the
 * catalog subkeys, c! value names from the component subkeys, and CatalogThumbprint values from
 * the deployment subkeys. It then handles value-name, key-name and value-data corruptions in three
 * local passes. Corruptions still without a suggestion are looked up in the database, up to five
 * at a time. A match is kept only when normalized Levenshtein similarity exceeds 0.6, and results
 * are written onto the passed Corruption objects, which are also returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Models.Database;
using F23.StringSimilarity;
using NLog;
using Registry.Abstractions;
using Sentry;

namespace Core.RegistryRepair
{
    internal class CorruptionSuggestionHelper
    {
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ComponentsHive _hive;
        private readonly ComponentsDbService _dbService;
        /// <summary>
        /// Minimum similarity, exclusive, for any suggestion. NormalizedLevenshtein similarity is
        /// one minus the edit distance over the longer string's length. So "i!abc" against "i!abd"
        /// gives 1 - 1/5 = 0.8 and is accepted, while two edits in those five characters give 0.6
        /// and are rejected.
        /// </summary>
        private const double SimilarityThreshold = 0.6;

        public CorruptionSuggestionHelper(ComponentsHive hive)
        {
            _hive = hive;
            // Used only for the fallback lookups at the end of GenerateRepairSuggestions.
            _dbService = new ComponentsDbService();
        }

        /// <summary>
        /// Fills Corruption.Suggestion in place, plus SuggestionRaw for value data found in the
        /// database, and returns the same list. Corruptions with no match above the threshold are
        /// left as they were.
        /// </summary>
        public async Task<List<Corruption>> GenerateRepairSuggestions(List<Corruption> corruptions)
        {
            Logger.Info("Analysing coruptions");
            var suggestionTransaction = SentrySdk.StartTransaction("generate-suggestions", "generate-suggestions");
            var similarityCalc = new NormalizedLevenshtein();
            var catalogKey = _hive.LoadedHive.GetKey(@"CanonicalData\Catalogs");
            var componentsKey = _hive.LoadedHive.GetKey(@"DerivedData\Components");
            var deploymentsKey = _hive.LoadedHive.GetKey(@"CanonicalData\Deployments");
            // All three hive areas must exist and have subkeys. If any is missing, the list is
            // returned untouched, with neither local nor database suggestions made.
            if (catalogKey == null || !catalogKey.SubKeys.Any())
            {
                Logger.Debug("Catalogs key is missing or has no subkeys, cannot generate suggestions");
                return corruptions;
            }
            if (componentsKey == null || !componentsKey.SubKeys.Any())
            {
                Logger.Debug("Components key is missing or has no subkeys, cannot generate suggestions");
                return corruptions;
            }
            if (deploymentsKey == null || !deploymentsKey.SubKeys.Any())
            {
                Logger.Debug("Deployments key is missing or has no subkeys, cannot generate suggestions");
                return corruptions;
            }
            // These pools are built once and shared by every pass below.
            var catalogKeyValues = catalogKey.SubKeys.SelectMany(x => x.Values.Where(v => v.ValueName.StartsWith("c!"))).ToList();
            var componentsKVs = componentsKey.SubKeys.SelectMany(x => x.Values.Where(v => v.ValueName.StartsWith("c!"))).ToList();
            var deploymentsKVs = deploymentsKey.SubKeys.SelectMany(x => x.Values.Where(v => v.ValueName == "CatalogThumbprint")).ToList();


            // First pass: a corrupted value name is classified by its prefix and compared with
            // sibling values in the same key, or with c! names elsewhere in the hive.
            foreach (var corruption in corruptions.Where(x => x.CorruptionType == Corruption.Type.ValueName))
            {
                var valueType = ValueTypeGuesser(corruption.Value.ValueName);
                switch (valueType)
                {
                    case ValueType.IMark:
                    {
                        var iMark = corruption.Value.ValueName;
                        var pMarks = corruption.Key.Values.Where(x => x.ValueName.StartsWith("p!")).ToList();

                        // With no p! siblings there is nothing to compare, so no suggestion is
                        // set.
                        if (!pMarks.Any())
                        {
                            Logger.Debug("Could not find any p! marks in {key}", corruption.Key.KeyName);
                            break;
                        }
                        // Each p! sibling is rewritten with an i! prefix before comparing, so only
                        // the part after the prefix decides the distance. The winner is returned
                        // in its i! form.
                        var suggestion = pMarks.MinBy(x => similarityCalc.Distance(iMark, x.ValueName.Replace("p!", "i!")))?.ValueName.Replace("p!", "i!");
                        if (similarityCalc.Similarity(iMark, suggestion) > SimilarityThreshold)
                        {
                            corruption.Suggestion = suggestion;
                        }

                        break;
                    }

                    case ValueType.PMark:
                    {
                        var pMark = corruption.Value.ValueName;
                        var iMarks = corruption.Key.Values.Where(x => x.ValueName.StartsWith("i!")).ToList();

                        if (!iMarks.Any())
                        {
                            Logger.Debug("Could not find any i! marks in {key}", corruption.Key.KeyName);
                            break;
                        }
                        // Mirror of the i! case: i! siblings are rewritten with a p! prefix before
                        // comparing, and the suggestion is returned as a p! name.
                        var suggestion = iMarks.MinBy(x => similarityCalc.Distance(pMark, x.ValueName.Replace("i!", "p!")))?.ValueName.Replace("i!", "p!");
                        if (similarityCalc.Similarity(pMark, suggestion) > SimilarityThreshold)
                        {
                            corruption.Suggestion = suggestion;
                        }

                        break;
                    }

                    case ValueType.SMark:
                    {
                        var sMark = corruption.Value.ValueName;
                        var pMarks = corruption.Key.Values.Where(x => x.ValueName.StartsWith("p!")).ToList();

                        if (!pMarks.Any())
                        {
                            Logger.Debug("Could not find any p! marks in {key}", corruption.Key.KeyName);
                            break;
                        }
                        // An s! name is compared against the key's p! names, and the closest one
                        // is offered with its p! prefix changed to s!.
                        var suggestion = pMarks.MinBy(x => similarityCalc.Distance(sMark, x.ValueName.Replace("s!", "p!")))?.ValueName.Replace("p!", "s!");
                        if (similarityCalc.Similarity(sMark, suggestion) > SimilarityThreshold)
                        {
                            corruption.Suggestion = suggestion;
                        }

                        break;
                    }

                    case ValueType.CMark:
                    {
                        var cMark = corruption.Value.ValueName;
                        KeyValue data;
                        // c! names under CanonicalData keys are matched against the component c!
                        // pool, and all others against the catalog c! pool. MinBy gives null on an
                        // empty pool, hence the null check below.
                        if (corruption.Key.KeyPath.Contains("CanonicalData"))
                        {
                            data = componentsKVs.MinBy(x => similarityCalc.Distance(cMark, x.ValueName));
                        }
                        else
                        {
                            data = catalogKeyValues.MinBy(x => similarityCalc.Distance(cMark, x.ValueName));
                        }

                        if (data != null && similarityCalc.Similarity(cMark, data.ValueName) > SimilarityThreshold)
                        {
                            corruption.Suggestion = data.ValueName;
                        }

                        break;
                    }
                }




            }

            // Second pass: a corrupted key name is matched against strings elsewhere in the hive
            // that name such keys.
            foreach (var corruption in corruptions.Where(x => x.CorruptionType == Corruption.Type.KeyName))
            {
                var keyName = corruption.Key.KeyName;
                // A catalog key name is compared with the CatalogThumbprint data held by the
                // deployment subkeys.
                if (corruption.Key.KeyPath.Contains(@"CanonicalData\Catalogs"))
                {
                    var bestValueName = deploymentsKVs.MinBy(x => similarityCalc.Distance(keyName, x.ValueData));
                    if (bestValueName != null && similarityCalc.Similarity(keyName, bestValueName.ValueData) > SimilarityThreshold)
                    {
                        corruption.Suggestion = bestValueName.ValueData;
                    }
                }
                else if(corruption.Key.KeyPath.Contains(@"CanonicalData\Deployments"))
                {
                    // A deployment key name is compared with catalog c! value names after every
                    // "c!" is removed from them, and the stripped name is the suggestion.
                    var bestValueName = catalogKeyValues.MinBy(x => similarityCalc.Distance(keyName, x.ValueName.Replace("c!", "")))?.ValueName.Replace("c!", "");
                    if (bestValueName != null && similarityCalc.Similarity(keyName, bestValueName) > SimilarityThreshold)
                    {
                        corruption.Suggestion = bestValueName;
                    }
                }
            }

            // Third pass: only CatalogThumbprint data is handled locally, by matching it against
            // the names of the catalog subkeys.
            foreach (var corruption in corruptions.Where(x => x.CorruptionType == Corruption.Type.ValueData))
            {
                if (ValueTypeGuesser(corruption.Value.ValueName) == ValueType.Thumbprint)
                {
                    var thumbprint = corruption.Value.ValueData;
                    var thumbprints = catalogKey.SubKeys.Select(x => x.KeyName);
                    var suggestion = thumbprints.MinBy(x => similarityCalc.Distance(thumbprint, x));
                    if (similarityCalc.Similarity(thumbprint, suggestion) > SimilarityThreshold)
                    {
                        corruption.Suggestion = suggestion;
                    }
                }
            }

            // This lazy query is enumerated only when ForEachAsync starts, so it picks up just the
            // corruptions the three passes left without a suggestion. Generic and NoCorruption
            // entries never reach the database.
            var dbCorruption = corruptions.Where(x => x.CorruptionType != Corruption.Type.Generic && x.CorruptionType != Corruption.Type.NoCorruption && string.IsNullOrWhiteSpace(x.Suggestion));

            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = 5
            };

            // Each iteration writes only to its own corruption.
            await Parallel.ForEachAsync(dbCorruption, parallelOptions, async (corruption, token) =>
            {
                RegistryKeyResponseDto dbKey;
                try
                {
                    // The lookup is by key name only, not by path, and the loop's cancellation
                    // token is passed through.
                    dbKey = await _dbService.GetRegistryKeyByName(corruption.Key.KeyName, token);
                }
                catch (Exception e)
                {
                    // A failing lookup is logged, sent to Sentry and skipped for this corruption
                    // only; the other lookups continue.
                    Logger.Debug("Failed to fetch data from database with error {e}, failing silently", e.Message);
                    SentrySdk.CaptureException(e);
                    return;
                }
                // No stored key means no suggestion. Key-name corruptions also reach this point,
                // but neither branch below acts on them.
                if (dbKey == null)
                {
                    return;
                }

                if (corruption.CorruptionType == Corruption.Type.ValueName)
                {
                    var corruptedValueName = corruption.Value.ValueName;
                    IEnumerable<RegistryValueResponseDto> possibleValues;
                    // With one variant its values are used as they are. With several, values from
                    // all variants are pooled and deduplicated by value name, keeping the first
                    // occurrence.
                    if (dbKey.Variants.Count() == 1)
                    {
                        possibleValues = dbKey.Variants.First().Values;
                    }
                    else
                    {
                        possibleValues = dbKey.Variants.SelectMany(x => x.Values).DistinctBy(x => x.ValueName);
                    }

                    var bestValueName = possibleValues.MinBy(x => similarityCalc.Distance(corruptedValueName, x.ValueName));
                    if (bestValueName != null && similarityCalc.Similarity(corruptedValueName, bestValueName.ValueName) > SimilarityThreshold)
                    {
                        corruption.Suggestion = bestValueName.ValueName;
                    }
                }
                else if (corruption.CorruptionType == Corruption.Type.ValueData)
                {
                    var corruptedValueData = corruption.Value.ValueData;
                    IEnumerable<RegistryValueResponseDto> possibleValues;
                    if (dbKey.Variants.Count() == 1)
                    {
                        possibleValues = dbKey.Variants.First().Values;
                    }
                    else
                    {
                        possibleValues = dbKey.Variants.SelectMany(x => x.Values).Distinct();
                    }

                    var bestValueData = possibleValues.MinBy(x => similarityCalc.Distance(corruptedValueData, x.ValueData));
                    if (bestValueData != null && similarityCalc.Similarity(corruptedValueData, bestValueData.ValueData) > SimilarityThreshold)
                    {
                        // Suggestion holds the readable UTF-8 form, and SuggestionRaw holds the
                        // raw data that was matched.
                        corruption.Suggestion = bestValueData.ValueDataUtf8;
                        corruption.SuggestionRaw = bestValueData.ValueData;
                    }
                }
            });
            suggestionTransaction.Finish();

            return corruptions;
        }

        private enum ValueType
        {
            AppId,
            Thumbprint,
            IMark,
            PMark,
            SMark,
            CMark,
            Identity,
            S256H,
            FMark,
            Other
        }

        /// <summary>
        /// The exact name CatalogThumbprint is a thumbprint; otherwise the first two characters
        /// select i!, p!, s!, c! or f!. A name of two characters or fewer, such as "c!" alone, or
        /// any other prefix gives Other. AppId, Identity and S256H are never returned here.
        /// </summary>
        private static ValueType ValueTypeGuesser(string valueName)
        {
            if (valueName == "CatalogThumbprint")
            {
                return ValueType.Thumbprint;
            }
            if (valueName.Length > 2)
            {
                switch (valueName[..2])
                {
                    case "i!":
                        return ValueType.IMark;
                    case "p!":
                        return ValueType.PMark;
                    case "s!":
                        return ValueType.SMark;
                    case "c!":
                        return ValueType.CMark;
                    case "f!":
                        return ValueType.FMark;
                    default:
                        return ValueType.Other;
                }
            }
            return ValueType.Other;
        }

    }
}
