using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Rensaren.Driver
{
    /// <summary>
    /// Trust looks at the machinery, never the path. The pipe counts as the current
    /// user's when either of these holds:
    ///
    /// 1. The pipe's security descriptor names the user as owner.
    /// 2. GetNamedPipeServerProcessId; the server's token user is the same user.
    ///
    /// Administrators as owner is not enough: an elevated process of any account
    /// sets it, while the user's own elevated creator passes the second check.
    ///
    /// A rival who already owns the user's account can impersonate every one.
    /// That is the same boundary the user's own filesystem is on.
    /// </summary>
    internal static class PipeOwner
    {
        // PROCESS_QUERY_LIMITED_INFORMATION and TOKEN_QUERY.
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 8;

        /// <summary>
        /// Either check suffices; each one fails closed on its own exception.
        /// </summary>
        public static bool IsCurrentUser(NamedPipeClientStream pipe)
        {
            using (WindowsIdentity current = WindowsIdentity.GetCurrent())
            {
                // Without a user SID none of the checks can be made, so the pipe is refused.
                if (current.User == null) return false;   // fail closed
                return OwnerIs(pipe, current.User)
                    || ServerProcessUserIs(pipe, current.User);
            }
        }

        private static bool OwnerIs(NamedPipeClientStream pipe, SecurityIdentifier user)
        {
            try
            {
                // Reads the owner from the pipe's own security descriptor, not from any name or
                // path.
                SecurityIdentifier owner = pipe.GetAccessControl()
                    .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                return owner != null && owner.Equals(user);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the kernel which process serves the pipe and compares that process's token user.
        /// </summary>
        private static bool ServerProcessUserIs(NamedPipeClientStream pipe, SecurityIdentifier user)
        {
            try
            {
                uint pid;
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)) return false;
                // Limited query rights are enough for a token query and are granted for more
                // processes than full query rights.
                using (SafeProcessHandle process = OpenProcess(ProcessQueryLimitedInformation, false, pid))
                {
                    if (process.IsInvalid) return false;
                    SafeAccessTokenHandle token;
                    if (!OpenProcessToken(process, TokenQuery, out token)) return false;
                    // The token is disposed after the identity is built from its raw handle; the
                    // identity holds its own copy.
                    using (token)
                    using (WindowsIdentity identity = new WindowsIdentity(token.DangerousGetHandle()))
                        return identity.User != null && identity.User.Equals(user);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    }
}
