/*
 * Tests the ERROR_BADDB repair on hives whose primary and secondary sequence numbers differ. They
 * cover a repair that succeeds, one whose write fails on an immutable file, and one the user
 * declines. Each checks the hive file's bytes and the repair log in the report.
 */
using System.Diagnostics;
using Xunit;
using static ComponentsScanner.Tests.HiveBuilder;

namespace ComponentsScanner.Tests;

public class RepairTests
{
    /// <summary>
    /// Sequence numbers 5 and 3 make the hive fail the load test with ERROR_BADDB.
    /// </summary>
    private static string MismatchedHive(string name)
    {
        var builder = Components();
        builder.PrimarySequenceNumber = 5;
        builder.SecondarySequenceNumber = 3;
        return builder.Write(name);
    }

    [Fact]
    public async Task BadDbRepairEqualsTheSequenceNumbersAndTheHiveLoadsAgain()
    {
        var path = MismatchedHive("baddb");
        var original = File.ReadAllBytes(path);

        var scan = await Scan.Run(path);

        Assert.Contains("Hive failed regedit load test with error ERROR_BADDB", scan.Section("Critical Errors"));
        Assert.Equal(new[] { "ERROR_BADDB - sequence numbers are mismatched" }, scan.Hive.GetRepairDescriptions());
        // The backup holds the hive's bytes from before the repair.
        Assert.Equal(original, File.ReadAllBytes(scan.RepairResults.BackupPath));
        var repaired = File.ReadAllBytes(path);
        // After the repair both sequence numbers at offsets 4 and 8 read 6.
        Assert.Equal(6u, BitConverter.ToUInt32(repaired, 4));
        Assert.Equal(6u, BitConverter.ToUInt32(repaired, 8));
        Assert.All(scan.RepairResults.Results[Core.RegistryRepair.RepairType.ERROR_BADDB], x => Assert.True(x.Success));
        var log = scan.Report.ReplaceLineEndings("\n");
        Assert.Contains($"COMPONENTS hive backed up to {scan.RepairResults.BackupPath}", log);
        Assert.Contains("Repair Type: ERROR_BADDB\n    * Pre Repair Stage: Nothing to do\n" +
                        "    * Repair Stage: Successfully updated primary and secondary sequence numbers to 6\n" +
                        "    * Post Repair Stage: Hive successfully loaded in Regedit without error", log);

        // A second scan of the repaired file finds no corruptions.
        var again = await Scan.Run(path);
        Assert.Empty(again.Corruptions);
    }

    [Fact]
    public async Task FailedWriteIsAFailedRepairStageAndSkipsThePostStage()
    {
        var path = MismatchedHive("immutable");
        var original = File.ReadAllBytes(path);
        // Even root cannot write to an immutable file, so the repair's write fails.
        Process.Start("chattr", new[] { "+i", path })!.WaitForExit();
        try
        {
            var scan = await Scan.Run(path);

            Assert.Equal(original, File.ReadAllBytes(path));
            // The log ends after the failed write with a blank line, so no post repair stage is
            // logged.
            Assert.Contains("Repair Type: ERROR_BADDB\n    * Pre Repair Stage: Nothing to do\n" +
                            "    * Repair Stage: Successfully updated primary and secondary sequence numbers to 6\n" +
                            "    * Repair Stage: Failed to write repaired registry hive to disk\n\n", scan.Report.ReplaceLineEndings("\n"));
        }
        finally
        {
            // Cleared in finally so the file can be deleted with the test folder at exit.
            Process.Start("chattr", new[] { "-i", path })!.WaitForExit();
        }
    }

    [Fact]
    public async Task DeclinedRepairIsReportedAndLeavesTheHive()
    {
        var path = MismatchedHive("declined");
        var original = File.ReadAllBytes(path);

        var scan = await Scan.Run(path, runRepairs: false);

        // The one repair is offered but not run, and the file stays byte-for-byte the same.
        Assert.Equal(1, scan.RepairResults.PossibleRepairCount);
        Assert.Contains("1 repair(s) possible but user opted not to run repairs", scan.Section("Repair Log"));
        Assert.Equal(original, File.ReadAllBytes(path));
    }
}
