/*
 * Runs the scan pipeline on a hive file and keeps every stage's output for assertions. Run loads
 * the hive, scans it for corruptions and warnings, and optionally runs repairs. It then generates
 * the report and reads it back as text, and Section cuts one headed part out of that text.
 */
using Core;
using Core.RegistryRepair;
using Core.Report;
using Xunit;

namespace ComponentsScanner.Tests;

/// <summary>
/// The scan as Program.Main joins it, with the answer to the repair question given.
/// </summary>
public record Scan(ComponentsHive Hive, List<Corruption> Corruptions, List<IWarning> Warnings, RepairResults RepairResults, string Report)
{
    /// <summary>
    /// The hive must load, because the assert stops the test otherwise. runRepairs stands for the
    /// user's answer to the repair question.
    /// </summary>
    public static async Task<Scan> Run(string path, bool hostHive = false, bool runRepairs = true)
    {
        var hive = new ComponentsHive(path, hostHive);
        Assert.True(hive.Load());
        var corruptions = await hive.ScanForCorruptions();
        var warningsHelper = new WarningsHelper(hive);
        warningsHelper.ScanForWarnings();

        var repairResults = new RepairResults();
        // Repairs only run, or count as declined, when the hive offers at least one. Otherwise the
        // results stay empty with RepairsDeclined unset.
        if (hive.RepairCount() > 0)
        {
            if (runRepairs)
            {
                repairResults = hive.RunRepairs();
                repairResults.RepairsDeclined = false;
            }
            else
            {
                repairResults.RepairsDeclined = true;
            }
        }

        // Counted after the repairs have run, so it reflects what the hive offers at report time.
        repairResults.PossibleRepairCount = hive.RepairCount();
        var reportPath = ReportGenerator.GenerateReport(hive, corruptions, warningsHelper.WarningList, repairResults, 1.5, false);
        return new Scan(hive, corruptions, warningsHelper.WarningList, repairResults, File.ReadAllText(reportPath));
    }

    /// <summary>
    /// The lines of one report section, from its header to the next "====" header.
    /// </summary>
    public string Section(string header)
    {
        // Ordinal search for the exact header line; the assert fails the test if the section is
        // missing.
        var start = Report.IndexOf($"==== {header} ====", StringComparison.Ordinal);
        Assert.True(start >= 0, $"no section {header}");
        // Searches from start + 1 so the section's own header is not found. "\n====" also matches
        // CRLF text, and the last section runs to the end of the report.
        var end = Report.IndexOf("\n====", start + 1, StringComparison.Ordinal);
        return end < 0 ? Report[start..] : Report[start..end];
    }
}
