/*
 * Runs a console scan of a Windows component-store registry hive, either the host's own COMPONENTS
 * hive or a hive file given as the single argument. Main first handles help and the self-update
 * cycle, then loads the hive, scans it for corruptions and warnings, offers any repairs, writes a
 * report and, if nothing is corrupt, offers to upload the hive before opening the report. The
 * static flag scanningHostHive is set in Main before any helper runs, and every helper that reads
 * it uses it to choose between long host-system messages and short file-scan messages.
 */
using System.Diagnostics;
using System.Globalization;
using Core;
using Core.Models;
using Core.RegistryRepair;
using Core.Report;
using Core.Utils;
using NLog;
using Registry;
using Registry.Cells.Interfaces;
using Registry.Other;

namespace ComponentsScanner;

internal class Program
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Resource strings are always looked up with this fixed English culture, so messages do not
    /// follow the machine's UI culture.
    /// </summary>
    private static readonly CultureInfo cultureInfo = new CultureInfo("en");
    /// <summary>
    /// True when no hive path was passed. The welcome, result and upload messages read it, so it
    /// must be assigned before they are called.
    /// </summary>
    private static bool scanningHostHive;

    private static async Task Main(string[] args)
    {
        // Only a lone argument can request help. Any other lone argument is treated later as a
        // hive file path.
        if (args.Length == 1)
        {
            if (args[0].ToLower() == "-h" || args[0].ToLower() == "--help" || args[0].ToLower() == "/?")
            {
                Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.HelpMessage), cultureInfo),
                    System.Reflection.Assembly.GetExecutingAssembly().GetName()
                    .Version);
                Console.ReadKey(true);
                return;
            }
        }

        // Logging is set up only after the help check, so showing help leaves no log.
        Utils.ConfigureLogging();

        Logger.Debug($"Starting ComponentsScanner running on Windows {VersionUtils.GetHostSystemVersion()}");

        var sw = new Stopwatch();
        string hivePath;

        try
        {
            //Readjust window to fit results	
            var desiredHeight = 30;
            // Both sizes are clamped to the largest the console allows. If either limit is 0, the
            // resize is skipped, because SetWindowSize would reject a zero size.
            if (desiredHeight > Console.LargestWindowHeight)
            {
                desiredHeight = Console.LargestWindowHeight;
            }

            var desiredWidth = 150;
            if (desiredWidth > Console.LargestWindowWidth)
            {
                desiredWidth = Console.LargestWindowWidth;
            }

            if (desiredWidth != 0 && desiredHeight != 0)
            {
                Console.SetWindowSize(desiredWidth, desiredHeight);
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            //Sometimes Console.LargestWindowHeight and Console.LargestWindowWidth throw an ArgumentOutOfRangeException (see #190)
            Sentry.SentrySdk.CaptureException(ex);
        }

        // Update mode expects the launch built further down: args[1] is the path of the executable
        // to replace, and args[2..] are the user's original arguments passed through.
        var updater = new Updater();

        //Handle running in a special update mode to install update
        if (args.Length != 0 && args[0] == "updatemode")
        {
            Logger.Debug("Running in update mode - installing update now");
            var updaterArgs = args[2..];
            updater.InstallUpdate(args[1], updaterArgs);
            return;
        }

        // This cleanup runs only in normal mode, after the update-mode branch has returned.
        updater.CleanupDownloads();

        //Check for updates
        var updateUri = Environment.Is64BitProcess
            ? "/apps/componentscollector/update.json"
            : "/apps/componentscollector/update32.json";
        // The update is dereferenced with ! only when result is true, which relies on
        // IsUpdateAvailable supplying it whenever it reports an available update.
        var (result, update) = await updater.IsUpdateAvailable(updateUri);
        if (result)
        {
            Console.WriteLine();

            Console.WriteLine(
                $"New update available (v{update!.VersionMajor}.{update.VersionMinor}.{update.VersionPatch}). Downloading and installing now, please wait. . .");
            // If the download fails, execution falls through and the scan continues with the
            // current version.
            var downloadSuccess = await updater.DownloadUpdate();
            if (downloadSuccess)
            {
                //No need to continue execution
                Logger.Debug("Download complete. Starting app again in update mode...");

                var currentPath = Environment.ProcessPath;
                // The downloaded updater is started with "updatemode", the current executable path
                // and the original arguments, each quoted so a path with spaces stays one argument,
                // so it can replace this file and relaunch it in the same way. This process returns
                // at once so the file is no longer held open.
                Process.Start(new ProcessStartInfo
                {
                    Arguments = $"updatemode \"{currentPath}\" " + string.Join(" ", args.Select(arg => $"\"{arg}\"")),
                    CreateNoWindow = true,
                    FileName = updater.DownloadPath,
                    UseShellExecute = true
                });
                return;
            }
        }
        else
        {
            Console.WriteLine();
        }

        // Exactly one argument selects a hive file. With zero arguments, or with several that are
        // not update mode, the host hive is scanned.
        if (args.Length == 1)
        {
            hivePath = args[0];
            scanningHostHive = false;
        }
        else
        {
            // A 32-bit process on 64-bit Windows has System32 redirected to SysWOW64. The
            // Sysnative alias reaches the real 64-bit config folder.
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
            {
                hivePath = @"%windir%\Sysnative\config\COMPONENTS";
            }
            else
            {
                hivePath = @"%windir%\System32\config\COMPONENTS";
            }

            scanningHostHive = true;
        }

        //Don't scan host hive on Windows Insider builds, since they aren't supported by Microsoft
        if (scanningHostHive && VersionUtils.RunningWindowsInsider())
        {
            Logger.Error(Strings.ResourceManager.GetString(nameof(Strings.WindowsInsider), cultureInfo));
            Console.WriteLine("Press any key to continue. . .");
            Console.ReadKey(true);
            return;
        }

        // The welcome text appears and waits for a key only for the host hive. The clear then
        // removes it before scan output begins.
        ShowWelcomeMessage();

        Console.Clear();

        // The hive is disposed when Main returns, including through the early returns below.
        using var hive = new ComponentsHive(hivePath, scanningHostHive);

        if (!hive.Load())
        {
            Console.WriteLine("Press any key to continue. . .");
            Console.ReadKey(true);
            return;
        }

        // Both the Components type and the generic Other type are accepted. Any other detected
        // type stops the run with its description.
        if (hive.LoadedHive.HiveType != HiveTypeEnum.Components && hive.LoadedHive.HiveType != HiveTypeEnum.Other)
        {
            Logger.Error(Strings.ResourceManager.GetString(nameof(Strings.UnsupportedHive), cultureInfo),
                Utils.GetEnumDescription(hive.LoadedHive.HiveType));
            Console.WriteLine("Press any key to continue. . .");
            Console.ReadKey(true);
            return;
        }

        // Timing starts after loading, so the elapsed time covers scanning, the repair prompt
        // including time spent waiting for the user, repairs and report generation.
        sw.Start();
        var corruptions = await hive.ScanForCorruptions();
        var warningsHelper = new WarningsHelper(hive);
        warningsHelper.ScanForWarnings();

        var warnings = warningsHelper.WarningList;

        if (warnings.Count > 0)
        {
            Logger.Warn("{x} warnings detected", warnings.Count);
        }


        var repairResults = new RepairResults();

        // Repairs are offered only when at least one exists. With none, RepairsDeclined keeps its
        // default value.
        if (hive.RepairCount() > 0)
        {
            if (ShowRepairMessage(hive.GetRepairDescriptions()))
            {
                repairResults = hive.RunRepairs();
                repairResults.RepairsDeclined = false;
            }
            else
            {
                repairResults.RepairsDeclined = true;
            }
        }

        // The count is read again after any repairs have run, so the report gets the value current
        // at that point.
        repairResults.PossibleRepairCount = hive.RepairCount();


        var reportPath =
            ReportGenerator.GenerateReport(hive, corruptions, warnings, repairResults, sw.Elapsed.TotalSeconds,
                scanningHostHive);

        sw.Stop();
        // There are three outcomes. A clean scan and a warnings-only scan fall through to the
        // upload offer. Any corruption shows the report and returns without offering an upload.
        if (!corruptions.Any() && !warnings.Any())
        {
            Console.WriteLine();
            ShowNoCorruptionsMessage(Math.Round(sw.Elapsed.TotalSeconds, 2));
            Console.WriteLine();
        } 
        else if (!corruptions.Any() && warnings.Any())
        {
            Console.WriteLine();
            ShowCorruptionsMessage(Math.Round(sw.Elapsed.TotalSeconds, 2), reportPath, corruptions.Count,
                warnings.Count);
            Console.WriteLine();
        }
        else
        {
            Console.WriteLine();
            ShowCorruptionsMessage(Math.Round(sw.Elapsed.TotalSeconds, 2), reportPath, corruptions.Count,
                warnings.Count);

            Console.WriteLine();
            Console.WriteLine("Press any key to continue. . .");
            Console.ReadKey(true);
            ShowReport(reportPath);
            return;
        }

        if (ShowUploadMessage())
        {
            // The hive is wrapped together with the host flag so the upload carries where it came
            // from.
            await UploadHive(new SerializableComponents(hive.LoadedHive, scanningHostHive));
        }
        else
        {
            Console.WriteLine();
            Console.WriteLine($"The program will now exit. Press any key to continue. . .");
            Console.ReadKey(true);
        }

        ShowReport(reportPath);
    }

    private static async Task UploadHive(SerializableComponents hive)
    {
        // On failure the user is told and must press a key. In either case Main then opens the
        // report.
        if (!await Uploader.UploadComponentsHive(hive).ConfigureAwait(false))
        {
            Console.WriteLine();
            Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.UploadFailed), cultureInfo));
            Console.WriteLine("Press any key to continue. . .");
            Console.ReadKey(true);
            return;
        }

        Console.WriteLine("Upload completed successfully. Thank you for supporting Northwind Forums");
        Console.WriteLine("Press any key to continue. . .");
        Console.ReadKey(true);
    }


    private static void ShowWelcomeMessage()
    {
        if (scanningHostHive)
        {
            var exeVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.Welcome), cultureInfo), exeVersion);
            Console.ReadKey(true);
        }
    }

    /// <summary>
    /// Rounded seconds fill the duration placeholder. Host scans get the long wording, file scans
    /// the short one.
    /// </summary>
    private static void ShowNoCorruptionsMessage(double duration)
    {
        if (scanningHostHive)
        {
            Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.NoCorruptions), cultureInfo), duration);
        }
        else
        {
            Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.NoCorruptionsShort), cultureInfo),
                duration);
        }
    }

    /// <summary>
    /// For the host hive the message is chosen by which counts are non-zero. With both at zero only
    /// a blank line is printed, though Main calls this only when at least one count is positive.
    /// File scans use one short message that shows both counts.
    /// </summary>
    private static void ShowCorruptionsMessage(double duration, string reportPath, int corruptionCount,
        int warningCount)
    {
        Console.WriteLine();
        if (scanningHostHive)
        {
            if (corruptionCount > 0 && warningCount > 0)
            {
                Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.CorruptionsAndWarnings), cultureInfo),
                    duration, corruptionCount, warningCount, reportPath);
            }
            else if (corruptionCount > 0 && warningCount == 0)
            {
                Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.Corruptions), cultureInfo),
                    duration, corruptionCount, reportPath);
            }
            else if (corruptionCount == 0 && warningCount > 0)
            {
                Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.Warnings), cultureInfo),
                    duration, warningCount, reportPath);
            }
        }
        else
        {
            Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.CorruptionsShort), cultureInfo),
                duration, corruptionCount, warningCount, reportPath);
        }
    }

    /// <summary>
    /// Each description becomes a tab-indented bullet joined with CRLF. Any key except N, Enter
    /// included, counts as consent to repair.
    /// </summary>
    private static bool ShowRepairMessage(IEnumerable<string> descriptions)
    {
        Console.WriteLine();

        var descriptionsString = string.Join("\r\n", descriptions.Select(x => "\t* " + x));

        Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.RepairQuestion), cultureInfo),
            descriptionsString);

        var keyInfo = Console.ReadKey(false);

        Console.WriteLine();

        return keyInfo.Key != ConsoleKey.N;
    }

    /// <summary>
    /// Only Y agrees to the upload. Any other key declines, which is the opposite default from the
    /// repair prompt.
    /// </summary>
    private static bool ShowUploadMessage()
    {
        if (scanningHostHive)
        {
            Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.UploadQuestionLong), cultureInfo));
        }
        else
        {
            Console.WriteLine(Strings.ResourceManager.GetString(nameof(Strings.UploadQuestionShort), cultureInfo));
        }

        var userResponse = Console.ReadKey(false);
        Console.WriteLine();
        Logger.Debug($"User response to upload question was {userResponse.Key}");

        if (userResponse.Key == ConsoleKey.Y)
        {
            Console.WriteLine("Thank you. Please wait, this may take a few minutes depending on your upload speed...");
            Console.WriteLine();
            return true;
        }

        Console.WriteLine("You have chosen not to upload this hive");

        return false;
    }

    /// <summary>
    /// With UseShellExecute, the report file opens in whatever application the shell associates
    /// with its type.
    /// </summary>
    private static void ShowReport(string reportPath)
    {
        var p = new Process
        {
            StartInfo = new ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = reportPath
            }
        };

        p.Start();
    }
}
