using Microsoft.Win32.SafeHandles;
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Rensaren.Driver {
    /// <summary>
    /// The client's half of the owner check: before a dialed pipe is trusted, it must belong to this
    /// account, or be served by a process running under this account. Administrators as owner is not
    /// enough: an elevated process of any account sets it, while this user's own elevated hub passes
    /// on its process's user.
    /// </summary>
    internal static class PipeOwner {
        public static bool IsCurrentUser(NamedPipeClientStream pipe, string pipeName) {
            // Off Windows the pipe is a Unix socket in the temporary folder, and the account that
            // created it owns the file; there is no token to ask.
            if (Environment.OSVersion.Platform == PlatformID.Unix) return SocketOwnerIsCurrentUser(pipeName);
            using (WindowsIdentity current = WindowsIdentity.GetCurrent()) {
                // Without a user SID there is nothing to compare against, so the check fails
                // rather than matching a null.
                if (current.User == null) return false;
                // Either condition is enough; the cheaper is tried first.
                return OwnerIs(pipe, current.User)
                    || ServerProcessUserIs(pipe, current.User);
            }
        }

        private static bool OwnerIs(NamedPipeClientStream pipe, SecurityIdentifier user) {
            try {
                // An owner that does not come back as a SecurityIdentifier fails the pattern and
                // counts as a mismatch.
                return pipe.GetAccessControl()
                    .GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
                    && owner.Equals(user);
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Does the process at the other end of an already-connected pipe run under this account?
        /// Comparison is on the SID only; any failure along the way reads as no.
        /// </summary>
        private static bool ServerProcessUserIs(NamedPipeClientStream pipe, SecurityIdentifier user) {
            try {
                uint serverProcess;
                // Asks for the process ID of the server end of this connected handle.
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverProcess))
                    return false;
                using (SafeProcessHandle process = OpenProcess(
                        ProcessQueryLimitedInformation, false, serverProcess)) {
                    if (process.IsInvalid) return false;
                    SafeAccessTokenHandle token;
                    if (!OpenProcessToken(process, TokenQuery, out token))
                        return false;
                    using (token) {
                        // WindowsIdentity duplicates the token, so disposing `token` afterwards is
                        // still correct.
                        using (var identity = new WindowsIdentity(token.DangerousGetHandle())) {
                            return identity.User != null && identity.User.Equals(user);
                        }
                    }
                }
            } catch (Exception) {
                return false;
            }
        }

        private static bool SocketOwnerIsCurrentUser(string pipeName) {
            try {
                var socket = new Mono.Unix.UnixFileInfo(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CoreFxPipe_" + pipeName));
                return socket.FileType == Mono.Unix.FileTypes.Socket
                    && socket.OwnerUserId == Mono.Unix.Native.Syscall.getuid();
            } catch (Exception) {
                return false;
            }
        }

        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(
            SafePipeHandle pipe, out uint serverProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(
            uint access, bool inherit, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(
            SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    }
}
