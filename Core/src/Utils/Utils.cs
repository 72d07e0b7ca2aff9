/*
 * Shared helpers for per-user storage and temp folders, rendering registry value bytes as text,
 * random names, file hashing, a load-and-unload test of a hive file through the registry API, enum
 * descriptions and logging setup. The report code relies on GetOrCreateStorageDir,
 * ConvertDataBytesToString and GetEnumDescription.
 */
using ComponentsScanner;
using NLog;
using NLog.Config;
using NLog.Targets;
using Registry.Cells;
using Sentry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Vanara.PInvoke;
using static System.Convert;
using static System.String;

namespace Core.Utils;

public static class Utils
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Returns the per-user folder under LocalApplicationData, or a subfolder of it when subDirName
    /// is not blank, creating any missing folders first. "Reports" gives that folder plus \Reports,
    /// while a whitespace-only name gives the base folder.
    /// </summary>
    public static string GetOrCreateStorageDir(string subDirName = "")
    {
        var basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalririo", "ComponentsScanner");

        if (!IsNullOrWhiteSpace(subDirName))
        {
            basePath = Path.Combine(basePath, subDirName);
        }

        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }

        return basePath;
    }

    /// <summary>
    /// Same layout and creation rules as GetOrCreateStorageDir, but rooted at the user's temp path.
    /// </summary>
    public static string GetOrCreateTempDir(string subDirName = "")
    {
        var basePath = Path.Combine(Path.GetTempPath(), "Jalririo", "ComponentsScanner");

        if (!IsNullOrWhiteSpace(subDirName))
        {
            basePath = Path.Combine(basePath, subDirName);
        }

        if (!Directory.Exists(basePath))
        {
            Directory.CreateDirectory(basePath);
        }

        return basePath;
    }

    public static string ConvertDataBytesToString(string valueName, byte[] dataBytes, bool removeAllNulls, VkCellRecord.DataTypeEnum type)
    {
        if (valueName == null)
        {
            throw new ArgumentNullException(nameof(valueName));
        }

        if (dataBytes == null)
        {
            throw new ArgumentNullException(nameof(dataBytes));
        }

        // Numeric types are read from the start of the array in little-endian order, using only
        // the first four or eight bytes.
        if (type == VkCellRecord.DataTypeEnum.RegDword)
        {
            return BitConverter.ToUInt32(dataBytes, 0).ToString();
        }

        if (type == VkCellRecord.DataTypeEnum.RegDwordBigEndian)
        {
            if (dataBytes.Length > 0)
            {
                // Reverses the caller's array in place before reading it. Big-endian 00 00 01 00
                // becomes 00 01 00 00, which reads as 256.
                Array.Reverse(dataBytes);
                return BitConverter.ToUInt32(dataBytes, 0).ToString();
            }

            return BitConverter.ToUInt32(dataBytes).ToString();
        }

        if (type == VkCellRecord.DataTypeEnum.RegQword)
        {
            return BitConverter.ToUInt64(dataBytes, 0).ToString();
        }

        // A name counts as small data when it starts with p, i or s followed by '!', as in "p!x".
        var isSmallData = valueName.Length > 1 &&
            (valueName[0] == 'p' || valueName[0] == 'i' || valueName[0] == 's') && valueName[1] == '!';

        // These names are rendered as text with nulls turned into spaces. "MCP_" must be followed
        // by at least one more character to match.
        if ((dataBytes.Length > 8 && isSmallData) || valueName == "S256H" || valueName == "DV" ||
            valueName == "S1H"
            || (valueName.Length > 4 && valueName.Substring(0, 4) == "MCP_"))
        {
            // For small data only the first eight bytes change, so a zero at index 10 of a 12-byte
            // array stays. For the other names every zero is replaced. The array is changed in
            // place.
            for (var x = 0; x < (isSmallData ? 8 : dataBytes.Length); x++)
            {
                if (dataBytes[x] == 0)
                {
                    dataBytes[x] = Convert.ToByte(' ');
                }
            }

            return Encoding.UTF8.GetString(dataBytes, 0, dataBytes.Length);
        }

        // Dropping every zero byte turns UTF-16 text such as "A\0B\0" into "AB".
        if (removeAllNulls)
        {
            // Remove empty bytes from array
            var bytes = new List<byte>(dataBytes);
            bytes = bytes.Where(x => x != 0).ToList();

            return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count);
        }

        return Encoding.UTF8.GetString(dataBytes, 0, dataBytes.Length);
    }

    public static string Get8CharacterRandomString()
    {
        // GetRandomFileName returns an 8.3 name, so eleven characters remain after removing the
        // dot and the first eight are kept.
        var path = Path.GetRandomFileName();
        path = path.Replace(".", ""); // Remove period.
        return path.Substring(0, 8); // Return 8 character string
    }

    public static string CalculateFileHash(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(filePath + " does not exist");
        }

        using var sha256 = SHA256.Create();
        using var fs = File.OpenRead(filePath);

        // Hashes the whole file with SHA-256 and encodes the 32 bytes as Base64, so every result
        // is 44 characters long.
        return ToBase64String(sha256.ComputeHash(fs));
    }

    /// <summary>
    /// Tests whether the registry can load the hive at path. It loads a temporary copy under
    /// rootKey\subKeyName, unloads it again on success, and reports the outcome through the return
    /// value and error. The copy is deleted by the finally block whenever one was created.
    /// </summary>
    public static bool LoadHiveInRegedit(string path, HKEY rootKey, string subKeyName, out Win32Error error,
        bool unload = true)
    {
        ArgumentNullException.ThrowIfNull(subKeyName, nameof(subKeyName));
        ArgumentNullException.ThrowIfNull(path, nameof(path));

        var transaction = SentrySdk.StartTransaction("load-regedit", "load-in-regedit");

        var tmpFile = "";

        // We have to load a copy of the hive. Loading in place means the unload takes place immediately.
        try
        {
            // If this throws, tmpFile stays empty and the finally block skips the delete.
            tmpFile = Path.GetTempFileName();
            File.Copy(path, tmpFile, true);

            // RegLoadKey and RegUnLoadKey need the restore and backup privileges, which are held
            // only while the try block runs.
            using var priv = new PrivilegeHandler(new[] { "SeRestorePrivilege", "SeBackupPrivilege" });

            error = AdvApi32.RegLoadKey(rootKey, subKeyName, tmpFile);

            if (error.Succeeded)
            {
                Logger.Debug("Hive successfully loaded in regedit ");
                AdvApi32.RegUnLoadKey(rootKey,
                    subKeyName); // We should always unload since this is only a test (even though this shouldn't fail if it loaded)
                error = 0; // make sure this is successful so we don't print an exception
                return true;
            }

            // On failure, error keeps the code returned by RegLoadKey.
            return false;
        }
        catch (Win32Exception e)
        {
            Logger.Error(e, "Regedit load test failed");

            // The exception's native code becomes the returned error.
            error = new Win32Error((uint)e.NativeErrorCode);
            return false;
        }
        finally
        {
            if (!IsNullOrWhiteSpace(tmpFile))
            {
                File.Delete(tmpFile);
            }

            transaction.Finish();
        }
    }

    /// <summary>
    /// Returns the enum member's Description attribute text. It falls back to the member name when
    /// no attribute exists, or to the plain value text when the value matches no single member,
    /// such as a combined or undefined value for which GetField finds nothing.
    /// </summary>
    public static string GetEnumDescription(Enum value)
    {
        var fi = value.GetType().GetField(value.ToString());

        if (fi != null)
        {
            var attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            if (attributes != null && attributes.Any())
            {
                return attributes.First().Description;
            }
        }

        return value.ToString();
    }

    public static void ConfigureLogging()
    {
        var config = new LoggingConfiguration();
        var consoleTarget = new ColoredConsoleTarget("logconsole")
        {
            Layout = @"${message} ${onexception:(${exception:format=type})}"
        };
        // The log file sits under LocalApplicationData and is archived once it grows past
        // 5,000,000 bytes.
        var fileTarget = new FileTarget("logfile")
        {
            Layout = @"${longdate}|${level:uppercase=true}|${logger}|${message} ${onexception:Exception: ${exception:format=type,message,method:maxInnerExceptionLevel=5:innerFormat=shortType,message,method}}",
            FileName = "${specialfolder:folder=LocalApplicationData:cached=true}\\Jalririo\\ComponentsScanner.log",
            ArchiveAboveSize = 5000000
        };

        // Both targets take Info through Fatal, so Debug messages such as the one in
        // LoadHiveInRegedit are not written to them.
        config.AddRule(LogLevel.Info, LogLevel.Fatal, consoleTarget);
        config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget);
        config.AddSentry(x =>
        {
            x.Dsn = "https://public-key-placeholder@sentry.example/0";
            // A sample rate of 1.0 sends a trace for every transaction started, such as those in
            // GenerateReport and LoadHiveInRegedit.
            x.TracesSampleRate = 1.0;
        });

        // Assigning the configuration replaces any existing NLog setup.
        LogManager.Configuration = config;
    }
}
