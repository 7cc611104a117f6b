/*
 * Types matching native layouts for restart and power requests, platform architecture, and the
 * Windows LUID pair; Pack = 1 makes LUID_AND_ATTRIBUTES 12 bytes, an 8-byte LUID followed by a
 * 4-byte Attributes.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller.WindowsController
{
    [Flags]
    internal enum PlatformArchitecture : uint
    {
        Current = 0x0,
        X86 = 0x1,
        IA64 = 0x2
    }

    public enum RestartOptions : int
    {
        LogOff = 0,
        PowerOff = 0x00000008,
        Reboot = 0x00000002,
        ShutDown = 0x00000001,
        /// <summary>
        /// Suspend and Hibernate are negative, so no combination of the positive option bits can
        /// equal them.
        /// </summary>
        Suspend = -1,
        Hibernate = -2
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LUID_AND_ATTRIBUTES
    {
        public LUID pLuid;
        public int Attributes;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct LUID
    {
        public int LowPart;
        public int HighPart;
    }
}
