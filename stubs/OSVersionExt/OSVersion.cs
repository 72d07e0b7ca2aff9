// Stand-in for the OSVersionExt package: the running Windows version from Environment.OSVersion
// and the HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion values. It reads the Windows registry,
// so on this machine only Is64BitOperatingSystem, GetOSVersion and BuildNumber answer.
using System;

namespace OSVersionExtension
{
    public enum OperatingSystem
    {
        Unknown,
        Windows7,
        Server2008R2,
        Windows8,
        Server2012,
        Windows8_1,
        Server2012_R2,
        Windows10,
        Server2016
    }

    public class OSVersionInfo
    {
        public Version Version { get; init; }
    }

    public class MajorVersion10
    {
        public string UBR { get; init; }
        public string DisplayVersion { get; init; }
        public string ReleaseId { get; init; }
    }

    public static class OSVersion
    {
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        public static int BuildNumber => Environment.OSVersion.Version.Build;

        public static OSVersionInfo GetOSVersion()
        {
            return new OSVersionInfo { Version = Environment.OSVersion.Version };
        }

        public static OperatingSystem GetOperatingSystem()
        {
            var version = Environment.OSVersion.Version;
            var server = GetCurrentVersionValue("InstallationType") == "Server";
            return (version.Major, version.Minor) switch
            {
                (10, 0) => server ? OperatingSystem.Server2016 : OperatingSystem.Windows10,
                (6, 3) => server ? OperatingSystem.Server2012_R2 : OperatingSystem.Windows8_1,
                (6, 2) => server ? OperatingSystem.Server2012 : OperatingSystem.Windows8,
                (6, 1) => server ? OperatingSystem.Server2008R2 : OperatingSystem.Windows7,
                _ => OperatingSystem.Unknown
            };
        }

        public static MajorVersion10 MajorVersion10Properties()
        {
            return new MajorVersion10
            {
                UBR = GetCurrentVersionValue("UBR"),
                DisplayVersion = GetCurrentVersionValue("DisplayVersion"),
                ReleaseId = GetCurrentVersionValue("ReleaseId")
            };
        }

        private static string GetCurrentVersionValue(string name)
        {
            return Microsoft.Win32.Registry.GetValue(CurrentVersionKey, name, null)?.ToString();
        }
    }
}
