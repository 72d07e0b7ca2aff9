/*
 * Builds a plain-text scan report from a scanned hive, its corruptions, warnings and repair
 * results, writes it to the desktop and returns that path. GenerateReport first writes the header
 * lines and moves any report already on the desktop into the Reports storage folder. It then
 * appends the sections built by GetCorruptionReport, GetRepairReport and GetWarningsReport in that
 * order, followed by storage usage and timing. Each section helper builds and returns its own
 * string, so the sections do not depend on each other. Key paths are passed through
 * RemoveCMIFromKeyPath so that temporary hive mount names read as COMPONENTS. Errors while
 * archiving or writing are logged, not thrown.
 */
using ByteSizeLib;
using ComponentsScanner;
using Core.RegistryRepair;
using NLog;
using Sentry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using static System.String;

namespace Core.Report;

using Utils = Core.Utils.Utils;

public class ReportGenerator
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The report always lands on the desktop under this one name, so an existing copy has to be
    /// archived before the new report overwrites it.
    /// </summary>
    private static readonly string ReportName = "ComponentsScanner.txt";

    public static string GenerateReport(ComponentsHive hive, IEnumerable<Corruption> corruptions,
        IEnumerable<IWarning> warnings, RepairResults repairResults, double duration, bool hostHive)
    {
        var transaction = SentrySdk.StartTransaction("report", "generate-report");

        Logger.Info("Generating report");

        var sb = new StringBuilder();

        sb.AppendLine(
            $"ComponentsScanner Version {Assembly.GetExecutingAssembly().GetName().Version} by jalririo.com");

        // A hive from the running system reports the host Windows version. Any other hive reports
        // the newest servicing stack version read from the loaded hive itself.
        if (hostHive)
        {
            sb.AppendLine($"Windows Version: {VersionUtils.GetHostSystemVersion()}");
        }
        else
        {
            sb.AppendLine($"Servicing Stack Version: {VersionUtils.GetLatestServicingStackVersion(hive.LoadedHive)}");
        }

        var reportPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ReportName);

        var reportStorage = Utils.GetOrCreateStorageDir("Reports");

        // Archive any previous reports.
        try
        {
            if (File.Exists(reportPath))
            {
                // The archive name uses the old file's last write time as
                // month_day_year_hour_minute_second. Move overwrites an existing file, so when two
                // reports share a second, only the one moved last is kept.
                var archivedPath = Path.Combine(reportStorage,
                    $"ComponentsScanner_{File.GetLastWriteTime(reportPath):MM_dd_yyyy_HH_mm_ss}.txt");

                Logger.Info($"Archiving previous report {reportPath} to {archivedPath}");
                File.Move(reportPath, archivedPath, true);
            }
        }
        catch (Exception e)
        {
            // A failed archive is only logged, and the StreamWriter below then replaces the old
            // desktop report.
            Logger.Error(e, "Failed to archive previously generated report");
        }

        // The "s" format gives sortable invariant text of the form yyyy-MM-ddTHH:mm:ss, whatever
        // the user's culture.
        sb.AppendLine($"Start time: {Process.GetCurrentProcess().StartTime.ToString("s", CultureInfo.InvariantCulture)}");
        sb.AppendLine($"Hive scanned: {hive.FilePath}");
        sb.AppendLine($"Number of keys: {hive.KeyCount}");
        sb.AppendLine($"Number of values: {hive.ValueCount}");
        sb.AppendLine();

        sb.AppendLine(GetCorruptionReport(corruptions));
        sb.AppendLine(GetRepairReport(repairResults));
        sb.AppendLine(GetWarningsReport(warnings));

        sb.AppendLine();
        // This is measured after the archive step, so the total includes the report just moved
        // into the Reports subfolder of this directory.
        sb.AppendLine($"Storing {GetStorageSizeUsed()}KB in {Utils.GetOrCreateStorageDir()}");

        // Counts every file directly inside the Reports folder, not only files archived here.
        if (GetNumberOfArchivedReports() > 0)
        {
            sb.AppendLine($"Archived report directory contains {GetNumberOfArchivedReports()} files");
        }

        sb.AppendLine();
        // duration is printed as passed in, in seconds, while the finish time is the clock at this
        // point.
        sb.AppendLine(
            $"Finish Time: {DateTime.Now.ToString("s", CultureInfo.InvariantCulture)}. Corruption scan time: {duration}s");
        sb.AppendLine("===========================EOF===========================");

        // Write report.
        try
        {
            // StreamWriter creates the file or truncates it, so whatever is still at reportPath is
            // replaced.
            using var sw = new StreamWriter(reportPath);
            sw.Write(sb.ToString());
        }
        catch (Exception e)
        {
            // The path is returned even after a failed write, so callers cannot assume the file
            // exists.
            Logger.Error(e, "Failed to save report to {path}", reportPath);
        }

        transaction.Finish();

        return reportPath;
    }

    /// <summary>
    /// Splits the corruptions by type into five fixed sections: critical, key names, value names,
    /// value data type and value data. Each section is a header followed by its entries or "None".
    /// The input is filtered once per section, so it is enumerated several times.
    /// </summary>
    private static string GetCorruptionReport(IEnumerable<Corruption> corruptionList)
    {
        var sb = new StringBuilder();

        // Generic errors
        var genericErrors = corruptionList.Where(x => x.CorruptionType == Corruption.Type.Generic);

        sb.AppendLine("==== Critical Errors ====");

        if (genericErrors.Any())
        {
            foreach (var genericError in genericErrors)
            {
                sb.AppendLine(genericError.Description);
            }
        }
        else
        {
            sb.AppendLine("None");
        }

        sb.AppendLine();

        // Key names errors.
        var corruptKeyNames = corruptionList.Where(x => x.CorruptionType == Corruption.Type.KeyName);

        sb.AppendLine("==== Corrupt Key Names ====");

        if (corruptKeyNames.Any())
        {
            foreach (var corruptKey in corruptKeyNames)
            {
                sb.AppendLine($"Key:\t\t{RemoveCMIFromKeyPath(corruptKey.Key.KeyPath)}");

                // The suggested key is shown as a full path, made of the parent path plus the
                // suggested name. The blank separator line is written only for entries that have a
                // suggestion.
                if (!IsNullOrEmpty(corruptKey.Suggestion))
                {
                    sb.AppendLine($"Suggestion:\t{RemoveCMIFromKeyPath(corruptKey.Key.Parent.KeyPath) + "\\" + corruptKey.Suggestion}");
                    sb.AppendLine();
                }
            }
        }
        else
        {
            sb.AppendLine("None");
        }

        sb.AppendLine();

        // Value names errors.
        var corruptValueNames = corruptionList.Where(x => x.CorruptionType == Corruption.Type.ValueName);
        sb.AppendLine("==== Corrupt Value Names ====");

        if (corruptValueNames.Any())
        {
            foreach (var corruptValue in corruptValueNames)
            {
                sb.AppendLine($"Key:\t\t{RemoveCMIFromKeyPath(corruptValue.Key.KeyPath)}");
                sb.AppendLine($"Value:\t\t{corruptValue.Value.ValueName}");

                if (!IsNullOrEmpty(corruptValue.Suggestion))
                {
                    sb.AppendLine($"Suggestion:\t{corruptValue.Suggestion}");
                }

                sb.AppendLine();
            }
        }
        else
        {
            sb.AppendLine("None");
        }

        sb.AppendLine();

        // Data type errors
        var corruptDataType = corruptionList.Where(x => x.CorruptionType == Corruption.Type.DataType);

        sb.AppendLine("==== Corrupt Value Data Type ====");

        if (corruptDataType.Any())
        {
            foreach (var corruptValue in corruptDataType)
            {
                sb.AppendLine($"Key:\t{RemoveCMIFromKeyPath(corruptValue.Key.KeyPath)}");
                sb.AppendLine($"Value:\t{corruptValue.Value.ValueName}");
                sb.AppendLine($"Type:\t{corruptValue.Value.ValueType}");
                sb.AppendLine();
            }
        }
        else
        {
            sb.AppendLine("None");
        }

        sb.AppendLine();

        // Value data errors
        var corruptDataValues = corruptionList.Where(x => x.CorruptionType == Corruption.Type.ValueData);

        sb.AppendLine("==== Corrupt Value Data ====");

        if (corruptDataValues.Any())
        {
            foreach (var corruptValue in corruptDataValues)
            {
                sb.AppendLine($"Key:\t\t{RemoveCMIFromKeyPath(corruptValue.Key.KeyPath)}");
                sb.AppendLine($"Value:\t\t{corruptValue.Value.ValueName}");
                sb.AppendLine($"Type:\t\t{corruptValue.Value.ValueType}");
                // Data is decoded with removeAllNulls set and the value's stored data type;
                // Utils.ConvertDataBytesToString decides how each type is rendered.
                sb.AppendLine($"Data:\t\t{Utils.ConvertDataBytesToString(corruptValue.Value.ValueName, corruptValue.Value.ValueDataRaw, true, corruptValue.Value.VkRecord.DataType)}");

                // For anything other than string values the ValueData text is also printed, so
                // numeric and binary data appear both decoded and as stored.
                if (corruptValue.Value.ValueType != "RegSz")
                {
                    sb.AppendLine($"Data (raw):\t{corruptValue.Value.ValueData}");
                }

                if (!IsNullOrEmpty(corruptValue.Suggestion))
                {
                    sb.AppendLine($"Suggestion:\t{corruptValue.Suggestion}");
                    // SuggestionRaw goes on its own line, indented with spaces and a tab so it
                    // lines up under the Suggestion text.
                    sb.AppendLine($"         \t{corruptValue.SuggestionRaw}");
                }

                sb.AppendLine();
            }
        }
        else
        {
            sb.AppendLine("None");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes one outcome, checked in this order: nothing to repair, repairs declined, repairs
    /// failed, then the backup path and the log of attempted repairs. Each early return ends the
    /// section, so the backup line and "Repairs Attempted" appear only when repairs succeeded.
    /// </summary>
    private static string GetRepairReport(RepairResults repairResults)
    {
        var sb = new StringBuilder();

        sb.AppendLine("==== Repair Log ====");

        if (repairResults.PossibleRepairCount == 0)
        {
            sb.AppendLine("No possible repairs");
            return sb.ToString();
        }

        if (repairResults.RepairsDeclined && repairResults.PossibleRepairCount > 0)
        {
            sb.AppendLine($"{repairResults.PossibleRepairCount} repair(s) possible but user opted not to run repairs");
            return sb.ToString();
        }

        if (!repairResults.Success)
        {
            sb.AppendLine($"Repairs failed with error: {repairResults.ErrorMsg}");
            sb.AppendLine("No repairs attempted");
            return sb.ToString();
        }

        sb.AppendLine($"COMPONENTS hive backed up to {repairResults.BackupPath}");
        sb.AppendLine();

        sb.AppendLine("==== Repairs Attempted ====");

        if (repairResults.Results.Count == 0)
        {
            sb.AppendLine("None");
            return sb.ToString();
        }

        // Each entry pairs a repair type with its logged stages. Both enums are printed through
        // their Description attributes when present, so a stage line reads "    * <stage
        // description>: <message>".
        foreach (var result in repairResults.Results)
        {
            sb.AppendLine($"Repair Type: {Utils.GetEnumDescription(result.Key)}");

            foreach (var information in result.Value)
            {
                sb.AppendLine($"    * {Utils.GetEnumDescription(information.RepairStage)}: {information.LogMessage}");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static string GetWarningsReport(IEnumerable<IWarning> warningList)
    {
        var sb = new StringBuilder();

        // The list is built once so the emptiness check and the grouping do not enumerate the
        // source twice.
        var warnings = warningList.ToList();

        sb.AppendLine("==== Warnings ====");

        if (!warnings.Any())
        {
            sb.AppendLine("None");

            return sb.ToString();
        }

        sb.AppendLine();

        // Warnings are grouped by runtime type, in order of first appearance, and each group's
        // header comes from its type's WarningReportHeader attribute.
        foreach (var group in warnings.GroupBy(x => x.GetType()))
        {
            var attribute = Attribute.GetCustomAttributes(group.Key).FirstOrDefault(x => x is WarningReportHeader);

            // A warning type without that attribute is left out of the report entirely, along with
            // all of its warnings.
            if (attribute != null)
            {
                var headerAttribute = (WarningReportHeader)attribute;

                sb.AppendLine($"== {headerAttribute.Header} ==");

                foreach (var warning in group)
                {
                    sb.AppendLine(warning.GetReportMessage());
                }

                sb.AppendLine();
            }
        }

        return sb.ToString();
    }

    private static string RemoveCMIFromKeyPath(string path)
    {
        // Replaces a temporary mount name such as CMI-CreateHive{AB12} or
        // CsiTool-CreateHive-{AB12} with COMPONENTS, so "CMI-CreateHive{AB12}\Foo" becomes
        // "COMPONENTS\Foo". The braces are literal, and only uppercase letters, digits and hyphens
        // match inside them.
        var pattern = @"(CMI|CsiTool)-CreateHive(-?){[A-Z0-9-]*}";
        return Regex.Replace(path, pattern, "COMPONENTS");
    }

    private static int GetNumberOfArchivedReports()
    {
        // GetOrCreateStorageDir creates the folder if it is missing, so a fresh folder yields 0
        // instead of throwing.
        return Directory.GetFiles(Utils.GetOrCreateStorageDir("Reports")).Length;
    }

    private static double GetStorageSizeUsed()
    {
        var directory = new DirectoryInfo(Utils.GetOrCreateStorageDir());

        // Sums the sizes of all files in the storage directory and its subfolders, converts the
        // total with the library's kilobyte unit and rounds to two decimals.
        return Math.Round(ByteSize.FromBytes(directory.EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(x => x.Length)).KiloBytes, 2);
    }
}
