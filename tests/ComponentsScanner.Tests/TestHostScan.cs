/*
 * Builds a WinSxS folder for a host scan, swaps windir to point at it for the scan, and checks the
 * warnings the scan reports. Disk contents are set up to disagree with the default hive in five
 * ways. The foo catalog has changed content and no bar catalog is written. An extra catalog and an
 * extra component folder have no keys. The bar folder has no manifest, and the foo folder has one
 * more file than its f! marks.
 */
using System.Text;
using Xunit;
using static ComponentsScanner.Tests.HiveBuilder;

namespace ComponentsScanner.Tests;

public class HostScanTests
{
    [Fact]
    public async Task WinSxSMismatchesAreWarnings()
    {
        // %windir%\winsxs is one folder name on Linux, backslash and all.
        var windir = Path.Combine(TestFolder, "HostWindows");
        // Matches the folder name the program forms from windir, a single name with the backslash
        // in it.
        var winsxs = windir + @"\winsxs";
        Directory.CreateDirectory(Path.Combine(winsxs, "Manifests"));
        Directory.CreateDirectory(Path.Combine(winsxs, "Catalogs"));
        // Expected hash is Thumbprint("foo"), while the file's real SHA-256 is
        // Thumbprint("changed"), so this gives a corrupt-file warning.
        File.WriteAllText(Path.Combine(winsxs, "Catalogs", Thumbprint("foo") + ".cat"), "changed");
        File.WriteAllText(Path.Combine(winsxs, "Catalogs", Thumbprint("extra") + ".cat"), "extra");
        var extraComponent = Component("extra");
        // foo gets 2 files against its single f! mark; bar matches; the extra component folder has
        // no key in the hive.
        foreach (var (component, files) in new[] { (Component("foo"), 2), (Component("bar"), 1), (extraComponent, 1) })
        {
            Directory.CreateDirectory(Path.Combine(winsxs, component));
            for (var i = 0; i < files; i++)
            {
                File.WriteAllText(Path.Combine(winsxs, component, $"{i}.dll"), "");
            }
        }

        // Only foo gets a manifest, so bar's folder is reported as lacking one.
        File.WriteAllText(Path.Combine(winsxs, "Manifests", Component("foo") + ".manifest"), "");

        // windir is process-wide, so it is put back in finally for the tests that run after this
        // one.
        var previous = Environment.GetEnvironmentVariable("windir");
        Environment.SetEnvironmentVariable("windir", windir);
        Scan scan;
        try
        {
            scan = await Scan.Run(Components().Write("host"), hostHive: true);
        }
        finally
        {
            Environment.SetEnvironmentVariable("windir", previous);
        }

        var warnings = scan.Section("Warnings").ReplaceLineEndings("\n");
        var catalogs = Path.Combine(winsxs, "Catalogs");
        // The expected catalog paths use the Linux path separator because they come from
        // Path.Combine.
        Assert.Contains("== Missing Files ==\n" +
                        $@"{catalogs}/{Thumbprint("bar")}.cat (CanonicalData\Catalogs\{Thumbprint("bar")} exists but no corresponding file found in WinSxS)" + "\n" +
                        $@"{catalogs}/{Thumbprint("bar")}.cat (CanonicalData\Deployments\{Deployment("bar")} contains CatalogThumbprint value {Thumbprint("bar")} but no corresponding file found in WinSxS)", warnings);
        Assert.Contains($@"%windir%\WinSxS\Manifests\{Component("bar")}.manifest (Component directory {Component("bar")} exists without corresponding manifest)", warnings);
        Assert.Contains("== Missing Registry Keys ==\n" +
                        $@"CanonicalData\Catalogs\{Thumbprint("extra")} ({catalogs}/{Thumbprint("extra")}.cat exists but no corresponding CanonicalData\Catalogs key found)" + "\n" +
                        $@"DerivedData\Components\{extraComponent} (Directory {extraComponent} exists but no corresponding key found in DerivedData\Components)", warnings);
        Assert.Contains("== Corrupt Files ==\n" +
                        $"{catalogs}/{Thumbprint("foo")}.cat (Expected SHA256: {Thumbprint("foo")}. Actual SHA256: {Thumbprint("changed")})", warnings);
        Assert.Contains($"== f! Mark Count Mismatch ==\n{Component("foo")} has 1 f! marks, expected 2", warnings);
        // The total includes every warning the scan produces, not only those asserted above.
        Assert.Equal(8, scan.Warnings.Count);
    }
}
