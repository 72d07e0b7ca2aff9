using System;
using System.Linq;
using NLog;
using Registry;
using System.IO;
using Vanara.PInvoke;
using Core.RawDisk;
using Sentry;
using Registry.Cells;

namespace Core
{
    /// <summary>
    /// Holds one registry hive file; a hive that is locked by the system is parsed from a raw-disk
    /// copy in a temp file, which Dispose deletes.
    /// </summary>
    public abstract class Hive : IDisposable
    {
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        public RegistryHive? LoadedHive { get; private set; }
        private bool loaded;
        public string FilePath { get; }
        public string ExpandedFilePath => Environment.ExpandEnvironmentVariables(FilePath);
        public bool InUse { get; private set; }
        public string? LoadedPath { get; set; }

        private string? tempFilePath;

        protected Hive(string path)
        {
            FilePath = path;
            loaded = false;
        }

        /// <summary>
        ///     Loads the hive file to an internal structure for manipulation inside of the app
        /// </summary>
        /// <returns><b>True</b> if hive was loaded successfully, otherwise <b>False</b></returns>
        public bool Load()
        {
            // Load is idempotent once parsing has succeeded; use Reload to force a fresh parse.
            if (loaded)
                return true;

            var transaction = SentrySdk.StartTransaction("load-hive", "start-load-hive");

            Logger.Info($"Loading registry hive from {ExpandedFilePath}");
            try
            {
                LoadedHive = new RegistryHive(ExpandedFilePath)
                {
                    RecoverDeleted = false,
                    FlushRecordListsAfterParse = false
                };
                LoadedPath = ExpandedFilePath;
            }
            catch (FileNotFoundException e)
            {
                Logger.Error(e, "Could not load hive as path is invalid");
                LoadedHive = null;
            }
            catch (IOException)
            {
                InUse = true;

                // if on network share we are unable to do the cheeky copy, so have to abort here unfortunately
                if (ShlwApi.PathIsNetworkPath(ExpandedFilePath))
                {
                    Logger.Error(
                        "Hive is currently in use and is loaded from a network share. Cannot make backup copy. The hive cannot be read.\nPlease close the file and try again");
                    return false;
                }

                Logger.Info("Hive is currently in use, making backup copy");
                var copyChild = transaction.StartChild("create-rawdisk-backup",
                    "Create a copy of the hive using RawDiskLib");
                // Creates a zero-byte file, once, that each copy overwrites; its path is kept so
                // Dispose can remove it, even when the copy fails.
                tempFilePath ??= Path.GetTempFileName();

                Logger.Debug($"Temp file path: {tempFilePath}");
                try
                {
                    RawDiskUtils.CopyFile(ExpandedFilePath, tempFilePath);
                    LoadedHive = new RegistryHive(tempFilePath)
                    {
                        RecoverDeleted = false,
                        FlushRecordListsAfterParse = false
                    };
                }
                catch (Exception e)
                {
                    Logger.Error(e,
                        "Could not create backup copy of hive. Hive cannot be read.\nPlease close the file and try again");
                    return false;
                }
                finally
                {
                    copyChild.Finish();
                }

                LoadedPath = tempFilePath;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to load registry hive");
                return false;
            }


            // Covers the not-found case above, where no exception escapes but nothing was loaded,
            // also on a reload after the file has gone.
            if (LoadedHive == null)
            {
                Logger.Error("Hive was not loaded successfully");
                return false;
            }

            Logger.Info("Parsing loaded hive, please wait...");
            // The transaction is left unfinished on every false return in this method.
            try
            {
                var parseChild = transaction.StartChild("parse-hive");
                LoadedHive.ParseHive();
                parseChild.Finish();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to parse hive. This could indicate major hive corruption");
                return false;
            }

            // Set only after a successful parse, which is what lets KeyCount and ValueCount read
            // LoadedHive without a null check.
            loaded = true;
            Logger.Info($"Hive parsed successfully - found {KeyCount:N0} keys and {ValueCount:N0} values");
            
            transaction.Finish();
            return loaded;
        }

        /// <summary>
        /// Helper to reload a hive after manipulations are performed
        /// </summary>
        /// <returns>Whether the hive was successfully reloaded</returns>
        public bool Reload()
        {
            loaded = false;
            return Load();
        }

        /// <summary>
        /// Simple count of the number of keys contained in the currently loaded hive
        /// </summary>
        public int KeyCount
        {
            // Counts nk cells, one per key, by walking every cell record; this costs a full pass
            // on each call.
            get
            {
                if (loaded)
                    return LoadedHive.CellRecords.Count(x => x.Value is NkCellRecord);
                else
                {
                    Logger.Debug("Attempted to get key count of unloaded hive - this shouldn't happen");
                    return 0;
                }



            }
        }

        /// <summary>
        /// Simple count of the number of values contained in the currently loaded hive
        /// </summary>
        public int ValueCount
        {
            // Counts vk cells, one per value, with the same full pass over the cell records.
            get
            {
                if (loaded) 
                    return LoadedHive.CellRecords.Count(x => x.Value is VkCellRecord);
                else
                {
                    Logger.Debug("Attempted to get value count of unloaded hive - this shouldn't happen");
                    return 0;
                }

            }
        }

        /// <summary>
        /// Leaves the parsed hive in memory; only the temp copy is removed.
        /// </summary>
        public void Dispose()
        {
            if (!string.IsNullOrWhiteSpace(tempFilePath)) File.Delete(tempFilePath);
            GC.SuppressFinalize(this);
        }
    }
}
