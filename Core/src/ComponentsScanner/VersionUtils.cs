/*
 * Reports Windows version information from two sources. GetLatestServicingStackVersion reads an
 * offline COMPONENTS hive and returns the ServicingStackVersions value name whose data carries the
 * latest date. RunningWindowsInsider and GetHostSystemVersion instead query the running machine
 * through its live registry and the OSVersionExtension helpers. The methods share no state apart
 * from the logger and can be called in any order.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;
using Sentry;

namespace ComponentsScanner
{
    public static class VersionUtils
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns "UNKNOWN" when the key is missing, has no values, or has no value data that
        /// starts with a date. A null hive throws ArgumentNullException.
        /// </summary>
        public static string GetLatestServicingStackVersion(Registry.RegistryHive hive)
        {
            if (hive == null) throw new ArgumentNullException(nameof(hive));

            Logger.Debug("Getting windows version from COMPONENTS\\ServicingStackVersions");

            var ssKey = hive.GetKey("ServicingStackVersions");

            if (ssKey == null || !ssKey.Values.Any())
            {
                Logger.Warn("ServiceStackVersions key cannot be found or parsed");
                return "UNKNOWN";
            }

            //only keep values that look like dates
            var dateRegex = new Regex(@"^\d+\/\d+\/\d+:\d+:\d+:\d+");
            // The regex is anchored only at the start, so trailing text is ignored and only the
            // matched prefix is parsed. The single-letter format fields accept one or two digits:
            // "2021/10/5:14:3:7" parses as 5 October 2021, 14:03:07.
            var dateFormat = "yyyy/M/d:H:m:s";
            //get a list of all values that look like dates
            var matchingValues =
                ssKey.Values.Where(x => dateRegex.IsMatch(x.ValueData)).ToList();

            if (!matchingValues.Any())
            {
                Logger.Warn("No valid Service Stack Version keys found");
                return "UNKNOWN";
            }


            //find the most recent SSV
            var result = matchingValues.MaxBy(v =>
                DateTime.ParseExact(dateRegex.Match(v.ValueData).Value, dateFormat,
                    System.Globalization.CultureInfo.InvariantCulture));


            // MaxBy keeps the first value when dates tie, and the list is non-empty here, so
            // result is set.
            return result?.ValueName;
        }


        /// <summary>
        /// True only when the Applicability key exists and holds a Ring value. A missing key yields
        /// null and so false, and the key handle is disposed on return.
        /// </summary>
        public static bool RunningWindowsInsider()
        {
            using var applicabilityKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey("SOFTWARE\\Microsoft\\WindowsSelfHost\\Applicability");

            return applicabilityKey?.GetValue("Ring") != null;
        }

        /// <summary>
        /// Builds "Major.Minor.Build" and wraps it in an edition label chosen per OS. An
        /// unrecognized OS returns the bare number string without bitness.
        /// </summary>
        public static string GetHostSystemVersion()
        {
            //Get bit version
            var bit = OSVersionExtension.OSVersion.Is64BitOperatingSystem ? "x64" : "x86";

            var osVersion = OSVersionExtension.OSVersion.GetOSVersion();
            var os = OSVersionExtension.OSVersion.GetOperatingSystem();


            var versionString = $"{osVersion.Version.Major}.{osVersion.Version.Minor}.{osVersion.Version.Build}";

            // Defaults to an empty string. The server branches prefer this product name over their
            // fixed labels; the client branches ignore it.
            var productName = (string)Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                "ProductName", "");

            // Build 22000 splits the shared enum value: build 22631 is labelled "11" and build
            // 19045 "10". With UBR 3007, versionString becomes "10.0.22631.3007", which gives a
            // label such as "Windows 11 21H2 x64 (10.0.22631.3007)".
            if (os == OSVersionExtension.OperatingSystem.Windows10)
            {
                // same code used for 10 and 11 so must check build number.
                var win1011 = OSVersionExtension.OSVersion.BuildNumber >= 22000 ? "11" : "10";

                //for win 10 these seem to be ubr (windows update revision)
                var ubr = OSVersionExtension.OSVersion.MajorVersion10Properties().UBR;
                if (!string.IsNullOrWhiteSpace(ubr))
                {
                    versionString += "." + ubr;
                }

                //display version is something like 21H2, and may not be reported in older builds
                var displayVer = OSVersionExtension.OSVersion.MajorVersion10Properties().DisplayVersion;
                // When DisplayVersion is blank, ReleaseId fills the same place in the label.
                if (!string.IsNullOrWhiteSpace(displayVer))
                {
                    return $"Windows {win1011} {displayVer} {bit} ({versionString})";
                }

                //otherwise, use release id in its place
                return
                    $"Windows {win1011} {OSVersionExtension.OSVersion.MajorVersion10Properties().ReleaseId} {bit} ({versionString})";
            }

            // Server2016 also covers later servers. ProductName is used when present; otherwise
            // build 20348 or higher is labelled 2022, and lower builds share a combined 2016/2019
            // label.
            if (os == OSVersionExtension.OperatingSystem.Server2016)
            {
                // server 2016 and 2019 can't be differentiated from product name
                //for win 10 these seem to be ubr (windows update revision)
                var ubr = OSVersionExtension.OSVersion.MajorVersion10Properties().UBR;
                if (!string.IsNullOrWhiteSpace(ubr))
                {
                    versionString += "." + ubr;
                }

                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return $"{productName} {bit} ({versionString})";
                }

                if (OSVersionExtension.OSVersion.BuildNumber >= 20348)
                {
                    return $"Windows Server 2022 {bit} ({versionString})";
                }

                return $"Windows Server 2016/2019 {bit} ({versionString})";
            }

            // The client 8.x editions return fixed labels without consulting ProductName or a UBR.
            if (os == OSVersionExtension.OperatingSystem.Windows8_1)
            {
                return $"Windows 8.1 {bit} ({versionString})";
            }

            if (os == OSVersionExtension.OperatingSystem.Server2012_R2)
            {
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return $"{productName} {bit} ({versionString})";
                }

                return $"Windows Server 2012 R2 {bit} ({versionString})";
            }

            if (os == OSVersionExtension.OperatingSystem.Windows8)
            {
                return $"Windows 8 {bit} ({versionString})";
            }

            if (os == OSVersionExtension.OperatingSystem.Server2012)
            {
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return $"{productName} {bit} ({versionString})";
                }

                return $"Windows Server 2012 {bit} ({versionString})";
            }

            // A non-empty CSDBuildNumber is taken as Service Pack 1; a missing or blank value
            // means RTM.
            if (os == OSVersionExtension.OperatingSystem.Windows7)
            {
                var csd = (string)Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "CSDBuildNumber", "");

                if (string.IsNullOrWhiteSpace(csd))
                {
                    return $"Windows 7 {bit} RTM ({versionString})";
                }

                return $"Windows 7 SP1 {bit} ({versionString})";
            }

            if (os == OSVersionExtension.OperatingSystem.Server2008R2)
            {
                var csd = (string)Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "CSDBuildNumber", "");

                // Unlike the Windows 7 branch, this one places the RTM/SP1 marker after the
                // bitness.
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    if (string.IsNullOrWhiteSpace(csd))
                    {
                        return $"{productName} {bit} RTM ({versionString})";
                    }

                    return $"{productName} {bit} SP1 ({versionString})";
                }

                if (string.IsNullOrWhiteSpace(csd))
                {
                    return $"Windows Server 2008 R2 {bit} RTM ({versionString})";
                }

                return $"Windows Server 2008 R2 {bit} SP1 ({versionString})";
            }

            return versionString;
        }
    }
}
