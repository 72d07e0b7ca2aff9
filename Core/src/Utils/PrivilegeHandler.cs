using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Vanara.PInvoke;

namespace Core.Utils;

/// <summary>
/// Enables the named privileges on the process token for as long as it lives, and puts back their
/// earlier state on Dispose. Throws Win32Exception when a privilege can't be had.
/// </summary>
public sealed class PrivilegeHandler : IDisposable
{
    private readonly AdvApi32.SafeHTOKEN _token;
    private readonly AdvApi32.TOKEN_PRIVILEGES _previousState;

    public PrivilegeHandler(IEnumerable<string> privilegeNames)
    {
        if (!AdvApi32.OpenProcessToken(Process.GetCurrentProcess().Handle,
                AdvApi32.TokenAccess.TOKEN_ADJUST_PRIVILEGES | AdvApi32.TokenAccess.TOKEN_QUERY, out _token))
        {
            throw new Win32Exception();
        }

        var privileges = privilegeNames.Select(name =>
        {
            if (!AdvApi32.LookupPrivilegeValue(null, name, out var luid))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot look up privilege {name}");
            }

            return new AdvApi32.LUID_AND_ATTRIBUTES(luid, AdvApi32.PrivilegeAttributes.SE_PRIVILEGE_ENABLED);
        }).ToArray();

        // AdjustTokenPrivileges succeeds even when some privileges were not assigned, and says so
        // through the last error.
        if (!AdvApi32.AdjustTokenPrivileges(_token, false, new AdvApi32.TOKEN_PRIVILEGES(privileges), out _previousState) ||
            Win32Error.GetLastError() == Win32Error.ERROR_NOT_ALL_ASSIGNED)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot enable " + string.Join(", ", privilegeNames));
        }
    }

    public void Dispose()
    {
        AdvApi32.AdjustTokenPrivileges(_token, false, _previousState, out _);
        _token.Dispose();
    }
}
