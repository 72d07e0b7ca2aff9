/*
 * Cross-checks the WinSxS folder under %windir% against a loaded COMPONENTS hive and collects
 * every mismatch as an IWarning. The list of component directories is read once, at construction.
 * RunFilesystemScan then opens a Sentry transaction and runs the catalog, component-key, f! mark
 * and manifest checks in that order, each as a child span. All four checks append to one shared
 * warning list, which RunFilesystemScan returns. The private checks call StartChild on
 * _transaction, so they work only after RunFilesystemScan has set it. The list lives as long as
 * the scanner and is returned itself, so a second run adds to the warnings of the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NLog;
using Registry.Abstractions;
using Sentry;

namespace Core.Filesystem;

public class FilesystemScanner
{
    private readonly ComponentsHive _registryHive;
    private readonly string _winsxsPath;
    private readonly List<IWarning> _warningList;
    /// <summary>
    /// Names only, not paths, of the WinSxS subdirectories that match the component naming pattern;
    /// both the parallel f! check and the registry key check read it.
    /// </summary>
    private readonly List<string> _winsxsComponentDirNames;
    /// <summary>
    /// Null until RunFilesystemScan starts a transaction.
    /// </summary>
    private ITransactionTracer _transaction;
    private readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public FilesystemScanner(ComponentsHive registryHive)
    {
        _warningList = new List<IWarning>();
        _registryHive = registryHive;
        // Expanded once here, for example to C:\Windows\winsxs, so every later Path.Combine builds
        // an absolute path.
        _winsxsPath = Environment.ExpandEnvironmentVariables(@"%windir%\winsxs");
        // Directory.GetDirectories throws if the WinSxS folder does not exist, so the scanner
        // cannot be built without it.
        _winsxsComponentDirNames = GetComponentDirectories();
    }

    public List<IWarning> RunFilesystemScan()
    {
        _transaction = SentrySdk.StartTransaction("filesystem-scan", "scan-filesystem");
            
        // Each check only appends to _warningList, so reordering them changes only the order of
        // the returned warnings.
        ScanCanonicalDataCatalogs();
        ScanMissingComponentKeys();
        CheckFMarkCount();
        CheckManifests();

        if (_warningList.Any())
        {
            Logger.Warn("Found {x} inconsistencies between WinSxS and COMPONENTS hive", _warningList.Count);
        }
            
        _transaction.Finish();
        return _warningList;
    }

    /// <summary>
    /// For each component directory, compares the number of values whose names start with f! under
    /// its DerivedData\Components key with the number of files found beneath the directory. Any
    /// path containing an \r\, \f\ or \n\ folder is left out of the file count. For example, three
    /// f! values and four counted files give an FMarkCountWarning carrying 3 and 4.
    /// </summary>
    private void CheckFMarkCount()
    {
        var spanLog = _transaction.StartChild("f-mark-scan");
        Logger.Info("Checking f! marks");
        var locker = new object();
        Parallel.ForEach(_winsxsComponentDirNames, dir =>
        {
            RegistryKey key;
            // Hive lookups go through locker one at a time, while the directory walks run in
            // parallel.
            lock (locker)
            {
                key = _registryHive.LoadedHive.GetKey("DerivedData\\Components\\" + dir);
            }
            
            // Directories with no key are skipped here; ScanMissingComponentKeys reports them.
            if (key != null)
            {
                var numFMarks = key.Values.Count(x => x.ValueName.StartsWith("f!"));
                var numFiles = Directory.GetFiles(Path.Combine(_winsxsPath, dir), "*", SearchOption.AllDirectories)
                    .Where(x => !x.Contains(@"\r\") && !x.Contains(@"\f\") && !x.Contains(@"\n\")).ToList();
                
                if (numFMarks != numFiles.Count)
                {
                    // List<T> is not thread-safe, so adds take the same lock as the hive reads.
                    lock (locker)
                    {
                        var w = new FMarkCountWarning(key.KeyName, numFMarks, numFiles.Count, "");
                        _warningList.Add(w);
                    }
                }
            }
        });
        spanLog.Finish();
    }

    /// <summary>
    /// Reports component directories that have no file of the same name plus .manifest in the
    /// Manifests folder. Names are matched case-sensitively, and manifests without a directory are
    /// not reported.
    /// </summary>
    private void CheckManifests()
    {
        var spanLog = _transaction.StartChild("missing-manifests");
        Logger.Info("Checking manifests");
        
        var dirs = GetComponentDirectories();
        var manifests = GetManifests();

        foreach (var dir in dirs)
        {
            if (!manifests.Contains(dir))
            {
                Logger.Debug("Found directory {dir} without corresponding manifest", dir);
                var missingFileWarning = new MissingFileWarning($@"%windir%\WinSxS\Manifests\{dir}.manifest", $@"Component directory {dir} exists without corresponding manifest");
                _warningList.Add(missingFileWarning);
            }
        }

        spanLog.Finish();
    }

    /// <summary>
    /// Reports each component directory whose exact name is missing from the subkey names of
    /// DerivedData\Components; keys without a directory are not checked.
    /// </summary>
    private void ScanMissingComponentKeys()
    {
        var spanLog = _transaction.StartChild("missing-deployment-keys");
        Logger.Info(@"Checking WinSxS components against DerivedData\Components");
        var registryKeyNames = _registryHive
            .LoadedHive.GetKey("DerivedData\\Components").SubKeys.Select(x => x.KeyName).ToList();
        
        foreach (var dir in _winsxsComponentDirNames)
        {
            if (!registryKeyNames.Contains(dir))
            {
                Logger.Debug(@"Found directory {dir} without corresponding registry key @ DerivedData\Components", dir);
                var missingRegistryKeyWarning = new MissingRegistryKeyWarning($@"DerivedData\Components\{dir}", $@"Directory {dir} exists but no corresponding key found in DerivedData\Components");
                _warningList.Add(missingRegistryKeyWarning);
            }
        }
        spanLog.Finish();
    }

    /// <summary>
    /// Makes four passes over WinSxS\Catalogs. It reports catalog keys with no .cat file, .cat
    /// files with no key, Deployments keys whose CatalogThumbprint names no existing catalog, and
    /// catalogs whose content hash differs from their file name.
    /// </summary>
    private void ScanCanonicalDataCatalogs()
    {
        var spanLog = _transaction.StartChild("canonical-data-catalogs");
        Logger.Info(@"Checking WinSxS catalogs against CanonicalData\Catalogs");
        var catalogs = GetCatalogs();
        var registryCatalogSubkeys =
            _registryHive.LoadedHive.GetKey("CanonicalData\\Catalogs").SubKeys.Select(x => x.KeyName).ToList();
        var deploymentKeys = _registryHive.LoadedHive.GetKey("CanonicalData\\Deployments").SubKeys
            .ToList();


        foreach (var subkey in registryCatalogSubkeys)
        {
            if (!catalogs.Contains(subkey))
            {
                Logger.Debug(@"Found registry key CanonicalData\Catalogs\{KeyName} without corresponding file in WinSxs", subkey);
                var missingFileWarning = new MissingFileWarning(Path.Combine(_winsxsPath, "Catalogs", $"{subkey}.cat"), 
                    $@"CanonicalData\Catalogs\{subkey} exists but no corresponding file found in WinSxS");
                _warningList.Add(missingFileWarning);
            }
        }
        
        foreach (var catalog in catalogs)
        {
            if (!registryCatalogSubkeys.Contains(catalog))
            {
                Logger.Debug("Found {File} without corresponding key in CanonicalData\\Catalogs", catalog);
                var missingRegistryKeyWarning = new MissingRegistryKeyWarning($@"CanonicalData\Catalogs\{catalog}", 
                    $@"{Path.Combine(_winsxsPath, "Catalogs", $"{catalog}.cat")} exists but no corresponding CanonicalData\Catalogs key found");
                _warningList.Add(missingRegistryKeyWarning);
            }
        }

        
        //Check for files missing from Deployment key CatalogueThumbprint values
        foreach (var deploymentKey in deploymentKeys)
        {
            var catalogThumbprintValue = deploymentKey.Values.FirstOrDefault(
                x => x.ValueName == "CatalogThumbprint");

            // Deployments without a CatalogThumbprint value are skipped.
            if (catalogThumbprintValue != null)
            {
                var catalogThumbprint = catalogThumbprintValue.ValueData;
                if (!catalogs.Contains(catalogThumbprint))
                {
                    var warning = new MissingFileWarning($"{Path.Combine(_winsxsPath, "Catalogs", $"{catalogThumbprint}.cat")}",
                        $@"CanonicalData\Deployments\{deploymentKey.KeyName} contains CatalogThumbprint value {catalogThumbprint} but no corresponding file found in WinSxS");
                    _warningList.Add(warning);
                }
            }
        }
        
        // Check each catalog against its known SHA256 checksum value. If this is different then we know the catalog has been replaced or updated
        var hashEngine = SHA256.Create();
        // One SHA256 instance serves every file; each ComputeHash call starts a fresh digest.
        foreach (var catalog in catalogs)
        {
            var actualHash = GetHash($"{Path.Combine(_winsxsPath, "Catalogs", $"{catalog}.cat")}", hashEngine);
            // The file name is the expected hex digest and is compared case-insensitively with
            // GetHash's lowercase output. An empty result means the file could not be read, and it
            // is not reported. For example, a file ab12.cat that hashes to cd34 gives a
            // CorruptFileWarning with expected ab12 and actual cd34.
            if (!string.IsNullOrWhiteSpace(actualHash) && !string.Equals(catalog, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                var warning = new CorruptFileWarning($"{Path.Combine(_winsxsPath, "Catalogs", $"{catalog}.cat")}", catalog, actualHash, "");
                _warningList.Add(warning);
            }
        }
        spanLog.Finish();
    }


    private List<string> GetComponentDirectories()
    {
        var dirNames = Directory.GetDirectories(_winsxsPath).Select(Path.GetFileName).ToList();
        // Keeps only names that start with amd64, x86, wow64, msil, arm or ia64 and end with an
        // underscore and 16 lowercase hex characters. Between those come lowercase name parts,
        // another 16-hex token, an optional four-part version and a language part. Folders such as
        // Manifests and Catalogs are dropped. A match that runs past the 10-second timeout throws
        // RegexMatchTimeoutException.
        var componentDirRegex = new Regex("^(amd64|x86|wow64|msil|arm|ia64)_([a-z0-9\\.-]+_(_)?)+[a-f0-9]{16}(_([0-9]+\\.){3}[0-9]+)?_((none|[a-z]{2,3}(-\\.\\.)?-[a-z]{2,4})|[a-z\\-]{3}..[a-z\\-]{3})_[a-f0-9]{16}$", RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(10));
        return dirNames.Where(x => componentDirRegex.IsMatch(x)).ToList();
    }

    private List<string> GetManifests()
    {
        // The .manifest extension is stripped so the names compare directly with component
        // directory names.
        return Directory.GetFiles(Path.Combine(_winsxsPath, "Manifests"), "*.manifest")
            .Select(Path.GetFileNameWithoutExtension).ToList();
    }

    private List<string> GetCatalogs()
    {
        // Returns the catalog file names without .cat, which ScanCanonicalDataCatalogs treats as
        // the expected hashes.
        return Directory.GetFiles(Path.Combine(_winsxsPath, "Catalogs"), "*.cat")
            .Select(Path.GetFileNameWithoutExtension)
            .ToList();
    }

    /// <summary>
    /// Returns the SHA256 of the file at the given path
    /// </summary>
    /// <param name="filePath">Path property of the file object</param>
    /// <param name="hashEngine">The SHA256 class used to compute the hash</param>
    /// <returns>Returns SHA256 as a hexadecimal string or an empty string</returns>
    private string GetHash(string filePath, SHA256 hashEngine)
    {
        try
        {
            // Reads the whole file into memory before hashing.
            var hash = hashEngine.ComputeHash(File.ReadAllBytes(filePath));
            var sb = new StringBuilder();
            foreach (var t in hash)
            {
                // x2 writes two lowercase hex digits per byte, so a 32-byte digest becomes a
                // 64-character string.
                sb.Append(t.ToString("x2"));
            }

            return sb.ToString();
        }
        catch (Exception e)
        {
            Logger.Debug(e, "Cannot get hash of file {f}", filePath);
            // Any read or hash failure becomes an empty string, which the caller treats as no
            // result.
            return "";
        }
    }
}
