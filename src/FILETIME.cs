/*
 * Mirrors the Windows FILETIME layout, one 64-bit value read as (HighDateTime << 32) |
 * LowDateTime.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct FILETIME
    {
        public UInt32 LowDateTime;
        public UInt32 HighDateTime;
    }
}
