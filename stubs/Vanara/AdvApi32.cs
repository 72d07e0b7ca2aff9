// Stand-in for Vanara.PInvoke.AdvApi32 and Vanara.PInvoke.ShlwApi: this machine has no Windows
// registry or access token, so the calls the project makes are answered here. The process's
// enabled privileges and the loaded hive names are kept in memory; RegLoadKey checks the hive file
// the way Windows refuses a bad one. Win32Error, HKEY and the handles come from Vanara.PInvoke.Shared.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Vanara.PInvoke
{
    public static class AdvApi32
    {
        /// <summary>
        /// The privileges this stand-in knows, by the low part of their LUID.
        /// </summary>
        private static readonly Dictionary<string, uint> KnownPrivileges = new()
        {
            { "SeSecurityPrivilege", 8 },
            { "SeTakeOwnershipPrivilege", 9 },
            { "SeBackupPrivilege", 17 },
            { "SeRestorePrivilege", 18 },
            { "SeShutdownPrivilege", 19 },
            { "SeDebugPrivilege", 20 }
        };

        /// <summary>
        /// One set is shared by every token handle in the process, and it starts empty. Windows
        /// keeps privileges per token, and a token starts with its default privileges already
        /// enabled.
        /// </summary>
        private static readonly HashSet<uint> EnabledPrivileges = new();
        private static readonly HashSet<string> LoadedKeys = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object Lock = new();

        [Flags]
        public enum TokenAccess : uint
        {
            TOKEN_QUERY = 0x0008,
            TOKEN_ADJUST_PRIVILEGES = 0x0020
        }

        [Flags]
        public enum PrivilegeAttributes : uint
        {
            SE_PRIVILEGE_DISABLED = 0,
            SE_PRIVILEGE_ENABLED = 2
        }

        public struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public PrivilegeAttributes Attributes;

            public LUID_AND_ATTRIBUTES(LUID luid, PrivilegeAttributes attributes)
            {
                Luid = luid;
                Attributes = attributes;
            }
        }

        public struct TOKEN_PRIVILEGES
        {
            public LUID_AND_ATTRIBUTES[] Privileges;

            public TOKEN_PRIVILEGES(LUID_AND_ATTRIBUTES[] privileges)
            {
                Privileges = privileges;
            }
        }

        public sealed class SafeHTOKEN : SafeHandle
        {
            public SafeHTOKEN(IntPtr handle) : base(IntPtr.Zero, true)
            {
                SetHandle(handle);
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            public static implicit operator HTOKEN(SafeHTOKEN token) => token.DangerousGetHandle();

            /// <summary>
            /// Nothing is closed here, unlike Vanara's SafeHTOKEN, which closes the token handle
            /// when it is released.
            /// </summary>
            protected override bool ReleaseHandle() => true;
        }

        /// <summary>
        /// The process handle and the access asked for are ignored, and the call always succeeds
        /// with a fixed handle. Windows opens that process's token and can refuse the access.
        /// </summary>
        public static bool OpenProcessToken(HPROCESS ProcessHandle, TokenAccess DesiredAccess, out SafeHTOKEN TokenHandle)
        {
            TokenHandle = new SafeHTOKEN(new IntPtr(1));
            return true;
        }

        public static bool LookupPrivilegeValue(string lpSystemName, string lpName, out LUID lpLuid)
        {
            lpLuid = default;
            // Only the six names above are found. Windows also finds every other privilege name it
            // defines.
            if (!KnownPrivileges.TryGetValue(lpName, out var lowPart))
            {
                Marshal.SetLastPInvokeError((int)Win32Error.ERROR_NO_SUCH_PRIVILEGE);
                return false;
            }

            lpLuid.LowPart = lowPart;
            return true;
        }

        /// <summary>
        /// Sets the privileges in NewState; PreviousState holds those whose state changed, with the
        /// state they had before.
        /// </summary>
        public static bool AdjustTokenPrivileges(HTOKEN TokenHandle, bool DisableAllPrivileges, in TOKEN_PRIVILEGES NewState,
            out TOKEN_PRIVILEGES PreviousState)
        {
            var previous = new List<LUID_AND_ATTRIBUTES>();
            lock (Lock)
            {
                foreach (var privilege in NewState.Privileges)
                {
                    // Here DisableAllPrivileges disables only the privileges listed in NewState.
                    // Windows then disables every privilege of the token and ignores NewState.
                    var enable = !DisableAllPrivileges && privilege.Attributes.HasFlag(PrivilegeAttributes.SE_PRIVILEGE_ENABLED);
                    var wasEnabled = EnabledPrivileges.Contains(privilege.Luid.LowPart);
                    if (enable == wasEnabled)
                    {
                        continue;
                    }

                    previous.Add(new LUID_AND_ATTRIBUTES(privilege.Luid,
                        wasEnabled ? PrivilegeAttributes.SE_PRIVILEGE_ENABLED : PrivilegeAttributes.SE_PRIVILEGE_DISABLED));
                    if (enable)
                    {
                        EnabledPrivileges.Add(privilege.Luid.LowPart);
                    }
                    else
                    {
                        EnabledPrivileges.Remove(privilege.Luid.LowPart);
                    }
                }
            }

            PreviousState = new TOKEN_PRIVILEGES(previous.ToArray());
            // The last error is always cleared, so ERROR_NOT_ALL_ASSIGNED never comes back.
            // Windows sets it when the token does not hold one of the privileges asked for.
            Marshal.SetLastPInvokeError(0);
            return true;
        }

        /// <summary>
        /// Loads a hive file under hKey\lpSubKey. It needs SeBackupPrivilege and SeRestorePrivilege,
        /// and refuses a file whose base block is not "regf", whose checksum is wrong or whose
        /// sequence numbers differ.
        /// </summary>
        public static Win32Error RegLoadKey(HKEY hKey, string lpSubKey, string lpFile)
        {
            lock (Lock)
            {
                if (!EnabledPrivileges.Contains(KnownPrivileges["SeBackupPrivilege"]) ||
                    !EnabledPrivileges.Contains(KnownPrivileges["SeRestorePrivilege"]))
                {
                    return Win32Error.ERROR_PRIVILEGE_NOT_HELD;
                }

                if (!File.Exists(lpFile))
                {
                    return Win32Error.ERROR_FILE_NOT_FOUND;
                }

                if (LoadedKeys.Contains(lpSubKey))
                {
                    return Win32Error.ERROR_ALREADY_EXISTS;
                }

                var baseBlock = new byte[512];
                using (var file = File.OpenRead(lpFile))
                {
                    if (file.Read(baseBlock, 0, 512) < 512 || Encoding.ASCII.GetString(baseBlock, 0, 4) != "regf")
                    {
                        return Win32Error.ERROR_BADDB;
                    }
                }

                var checksum = 0u;
                for (var offset = 0; offset < 508; offset += 4)
                {
                    checksum ^= BitConverter.ToUInt32(baseBlock, offset);
                }

                if (checksum != BitConverter.ToUInt32(baseBlock, 508) ||
                    BitConverter.ToUInt32(baseBlock, 4) != BitConverter.ToUInt32(baseBlock, 8))
                {
                    return Win32Error.ERROR_BADDB;
                }

                // Only the subkey name is recorded and hKey is ignored, so the same name under two
                // roots counts as one. Windows mounts the hive's contents under the given root,
                // which must be HKEY_USERS or HKEY_LOCAL_MACHINE.
                LoadedKeys.Add(lpSubKey);
                return Win32Error.ERROR_SUCCESS;
            }
        }

        public static Win32Error RegUnLoadKey(HKEY hKey, string lpSubKey)
        {
            // No privilege is needed here. Windows requires SeBackupPrivilege and
            // SeRestorePrivilege to unload a hive.
            lock (Lock)
            {
                return LoadedKeys.Remove(lpSubKey) ? Win32Error.ERROR_SUCCESS : Win32Error.ERROR_FILE_NOT_FOUND;
            }
        }
    }

    public static class ShlwApi
    {
        /// <summary>
        /// True for a UNC path such as \\server\share\file.
        /// </summary>
        public static bool PathIsNetworkPath(string pszPath)
        {
            // A drive letter mapped to a network share gives false here. Windows treats such a
            // drive as a network path.
            return pszPath.StartsWith(@"\\") || pszPath.StartsWith("//");
        }
    }
}
