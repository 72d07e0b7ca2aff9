/*
 * Runs offline scans of hives made by HiveBuilder, mostly with one change each. The tests check
 * which report sections and counts reflect the change. Covered are a clean hive, rule violations,
 * missing critical keys, header faults, mark suggestions, cross-reference warnings, report
 * archiving, and which files Load accepts.
 */
using System.Text;
using Core;
using Core.RegistryRepair;
using Core.Report;
using Registry.Other;
using Xunit;
using static ComponentsScanner.Tests.HiveBuilder;

namespace ComponentsScanner.Tests;

public class OfflineScanTests
{
    /// <summary>
    /// Counts the root key too, matching how the report counts keys.
    /// </summary>
    private static int CountKeys(Key key) => 1 + key.SubKeys.Sum(CountKeys);
    private static int CountValues(Key key) => key.Values.Count + key.SubKeys.Sum(CountValues);

    [Fact]
    public async Task WellFormedHiveHasNoCorruptionsOrWarnings()
    {
        var builder = Components();
        var scan = await Scan.Run(builder.Write("clean"));

        // The hive type comes from the COMPONENTS file name in the header.
        Assert.Equal(HiveTypeEnum.Components, scan.Hive.LoadedHive.HiveType);
        Assert.Empty(scan.Corruptions);
        Assert.Empty(scan.Warnings);
        Assert.Contains($"Number of keys: {CountKeys(builder.RootKey)}", scan.Report);
        Assert.Contains($"Number of values: {CountValues(builder.RootKey)}", scan.Report);
        Assert.Contains("Servicing Stack Version: 10.0.19041.1220", scan.Report);
        foreach (var section in new[] { "Critical Errors", "Corrupt Key Names", "Corrupt Value Names", "Corrupt Value Data Type", "Corrupt Value Data", "Warnings" })
        {
            Assert.Contains("None", scan.Section(section));
        }

        Assert.Contains("No possible repairs", scan.Section("Repair Log"));
    }

    [Fact]
    public async Task EachRuleReportsItsFaultInItsSection()
    {
        var builder = Components();
        var root = builder.RootKey;
        var catalog = root.Sub(@"CanonicalData\Catalogs\" + Thumbprint("foo"));
        // Keeps the 64-character length but makes the last character a non-hex "g".
        catalog.Name = Thumbprint("foo")[..63] + "g";
        // Values[0] of a deployment is appid; its data becomes text that is not an identity.
        root.Sub(@"CanonicalData\Deployments\" + Deployment("bar")).Values[0] = ("appid", 3, Encoding.ASCII.GetBytes("not an identity"));
        // Adds a second CF, this time as a string, and a value name the rules do not know.
        root.Sub(@"DerivedData\Components\" + Component("foo")).String("CF", "text").Binary("unknownValue", new byte[] { 1 });
        // Sub creates the unknown x! key because it does not exist yet.
        root.Sub(@"DerivedData\VersionedIndex\10.0.19041.1\ComponentFamilies\" + Family("bar") + @"\x!unknown");

        var scan = await Scan.Run(builder.Write("rules"));

        Assert.Contains($@"Key:		COMPONENTS\CanonicalData\Catalogs\{catalog.Name}", scan.Section("Corrupt Key Names"));
        Assert.Contains($@"Key:		COMPONENTS\DerivedData\VersionedIndex\10.0.19041.1\ComponentFamilies\{Family("bar")}\x!unknown", scan.Section("Corrupt Key Names"));
        var valueData = scan.Section("Corrupt Value Data");
        Assert.Contains($@"Key:		COMPONENTS\CanonicalData\Deployments\{Deployment("bar")}", valueData);
        Assert.Contains("Data:		not an identity", valueData);
        var dataType = scan.Section("Corrupt Value Data Type");
        Assert.Contains($@"Key:	COMPONENTS\DerivedData\Components\{Component("foo")}", dataType);
        Assert.Contains("Value:	CF\nType:	RegSz", dataType.ReplaceLineEndings("\n"));
        Assert.Contains("Value:		unknownValue", scan.Section("Corrupt Value Names"));
        // The five changes above give exactly five corruptions.
        Assert.Equal(5, scan.Corruptions.Count);
    }

    [Fact]
    public async Task MissingOrEmptyCriticalKeysAreCriticalErrors()
    {
        var builder = Components();
        // Removes ccpinterface, leaves VersionedIndex with no subkeys, and removes Deployments,
        // giving three different critical errors.
        builder.RootKey.SubKeys.RemoveAll(x => x.Name == "ccpinterface");
        builder.RootKey.Sub(@"DerivedData\VersionedIndex").SubKeys.Clear();
        builder.RootKey.Sub("CanonicalData").SubKeys.RemoveAll(x => x.Name == "Deployments");

        var scan = await Scan.Run(builder.Write("critical"));

        var errors = scan.Section("Critical Errors");
        Assert.Contains(@"Critical registry key ""COMPONENTS\CanonicalData\Deployments"" does not exist or could not be loaded", errors);
        Assert.Contains(@"Critical registry key ""COMPONENTS\ccpinterface"" does not exist or could not be loaded", errors);
        Assert.Contains(@"Critical registry key ""COMPONENTS\DerivedData\VersionedIndex"" exists but has no subkeys", errors);
    }

    [Fact]
    public async Task SmallHiveAndWrongChecksumAreCriticalErrorsWithoutRepair()
    {
        var builder = Components();
        // With no minimum the file is far under 6 MB.
        builder.MinimumSize = 0;
        var path = builder.Write("small");
        var bytes = File.ReadAllBytes(path);
        // Flips the low bit of the stored checksum, so the expected value is the found value XOR
        // 1.
        bytes[508] ^= 1;
        File.WriteAllBytes(path, bytes);

        var scan = await Scan.Run(path);

        var errors = scan.Section("Critical Errors");
        Assert.Contains("COMPONENTS hive is very small (<6MB)", errors);
        Assert.Contains($"Header checksum mismatch - found {BitConverter.ToUInt32(bytes, 508)}, expected {BitConverter.ToUInt32(bytes, 508) ^ 1}", errors);
        Assert.Contains("Hive failed regedit load test with error ERROR_BADDB", errors);
        // These header faults offer no repair.
        Assert.Equal(0, scan.Hive.RepairCount());
    }

    [Fact]
    public async Task CorruptedPMarkGetsItsIMarkSiblingAsSuggestion()
    {
        var builder = Components();
        var deployment = builder.RootKey.Sub(@"CanonicalData\Deployments\" + Deployment("foo"));
        var pMark = "p!CBS_" + string.Format(Package, 0);
        var index = deployment.Values.FindIndex(x => x.Name == pMark);
        // The tuple with expression copies the value with only its name changed, so "31bf" becomes
        // "31Xf" in the p! mark. The suggestion is the original name, matching its i! sibling.
        deployment.Values[index] = deployment.Values[index] with { Name = pMark.Replace("31bf", "31Xf") };

        var scan = await Scan.Run(builder.Write("pmark"));

        var valueNames = scan.Section("Corrupt Value Names").ReplaceLineEndings("\n");
        Assert.Contains($"Value:\t\t{pMark.Replace("31bf", "31Xf")}\nSuggestion:\t{pMark}", valueNames);
    }

    [Fact]
    public async Task DeploymentAndCatalogMismatchesAreWarnings()
    {
        var builder = Components();
        var root = builder.RootKey;
        // An inf deployment with an appid but no CatalogThumbprint.
        var inf = "foo.inf_31bf3856ad364e35_10.0.19041.1_0123456789abcdef";
        root.Sub(@"CanonicalData\Deployments\" + inf).Binary("appid", Encoding.ASCII.GetBytes(string.Format(Identity, "Inf")));
        // Removes bar's appid, adds a baz deployment whose catalog key is never made, and clears
        // foo's catalog so its c! value is missing.
        root.Sub(@"CanonicalData\Deployments\" + Deployment("bar")).Values.RemoveAll(x => x.Name == "appid");
        root.Sub(@"CanonicalData\Deployments\" + Deployment("baz")).Binary("appid", Encoding.ASCII.GetBytes(string.Format(Identity, "Baz")))
            .String("CatalogThumbprint", Thumbprint("baz"));
        root.Sub(@"CanonicalData\Catalogs\" + Thumbprint("foo")).Values.Clear();

        var scan = await Scan.Run(builder.Write("warnings"));

        // These mismatches are warnings only, so no corruption is reported.
        Assert.Empty(scan.Corruptions);
        var warnings = scan.Section("Warnings").ReplaceLineEndings("\n");
        Assert.Contains($"== Missing Registry Values ==\n", warnings);
        Assert.Contains($@"CanonicalData\Deployments\{inf} | CatalogThumbprint", warnings);
        Assert.Contains($@"CanonicalData\Deployments\{Deployment("bar")} | appid", warnings);
        Assert.Contains($@"CanonicalData\Catalogs\{Thumbprint("foo")} | c!{Deployment("foo")}", warnings);
        Assert.Contains($"== Missing Registry Keys ==\n" + $@"CanonicalData\Catalogs\{Thumbprint("baz")} (CanonicalData\Deployments\{Deployment("baz")} has CatalogThumbprint", warnings);
    }

    [Fact]
    public async Task SecondReportArchivesTheFirst()
    {
        var first = await Scan.Run(Components().Write("first"));
        var desktopReport = Path.Combine(TestFolder, "Desktop", "ComponentsScanner.txt");
        // The first run wrote the desktop report; its write time sets the archived file's name
        // when the next report is generated.
        File.SetLastWriteTime(desktopReport, new DateTime(2001, 2, 3, 4, 5, 6));
        var reports = Path.Combine(TestFolder, ".local", "share", "Jalririo", "ComponentsScanner", "Reports");
        // Counts the reports already archived by earlier tests, since they share the same folder.
        var archived = Directory.GetFiles(reports).Length;

        ReportGenerator.GenerateReport(first.Hive, first.Corruptions, first.Warnings, new RepairResults(), 1, false);

        // The archived copy keeps the first report's text under a name built from the set time,
        // 02_03_2001_04_05_06.
        Assert.Equal(first.Report, File.ReadAllText(Path.Combine(reports, "ComponentsScanner_02_03_2001_04_05_06.txt")));
        Assert.Contains($"Archived report directory contains {archived + 1} files", File.ReadAllText(desktopReport));
    }

    [Fact]
    public void LoadRefusesMissingPathsAndNonHivesAndReadsTheHiveType()
    {
        Assert.False(new ComponentsHive(Path.Combine(TestFolder, "no such hive"), false).Load());
        var notHive = Path.Combine(TestFolder, "not a hive");
        // 8192 bytes of text, so long enough for a header but without a regf signature.
        File.WriteAllText(notHive, new string('x', 8192));
        Assert.False(new ComponentsHive(notHive, false).Load());

        var builder = Components();
        // The same hive with a SYSTEM file name in its header loads as a System hive.
        builder.FileName = @"\??\C:\Windows\System32\config\SYSTEM";
        var system = new ComponentsHive(builder.Write("system"), false);
        Assert.True(system.Load());
        Assert.Equal(HiveTypeEnum.System, system.LoadedHive.HiveType);
    }
}
