/*
 * Restarts, shuts down or logs off Windows after taking the shutdown privilege.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WindowsInstaller.WindowsController
{
    internal static class WindowsController
    {
        /// <summary>
        /// These are the token access rights asked for when the process token is opened in order to
        /// change its privileges.
        /// </summary>
        const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        const int TOKEN_QUERY = 0x8;
        const int SE_PRIVILEGE_ENABLED = 0x2;
        const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// It has room for one inline privilege, which is all that ExitWindows fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TOKEN_PRIVILEGES {
            public int PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
        static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool ExitWindowsEx(int flags, int reason);

        /// <summary>
        /// Enables the shutdown privilege in the process token, then asks Windows to exit as given.
        /// Each failing step throws ApplicationException and skips the steps after it.
        /// </summary>
        public static void ExitWindows(RestartOptions how)
        {
            IntPtr token;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)) {
                throw new ApplicationException("Failed to open the process token.");
            }
            var privileges = new TOKEN_PRIVILEGES();
            privileges.PrivilegeCount = 1;
            privileges.Privileges.Attributes = SE_PRIVILEGE_ENABLED;
            // The LUID is looked up on the local system (null name) straight into the struct. No
            // previous state is asked for, so a buffer length of 0 is allowed.
            if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out privileges.Privileges.pLuid) ||
                !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)) {
                throw new ApplicationException("Failed to take the shutdown privilege.");
            }
            // The RestartOptions value is passed as the raw ExitWindowsEx flags, with a reason
            // code of 0. ExitWindowsEx only starts the exit, so a true result means the request
            // was accepted, not that Windows has already exited.
            if (!ExitWindowsEx((int)how, 0)) {
                throw new ApplicationException("Failed to exit Windows.");
            }
        }
    }
}
