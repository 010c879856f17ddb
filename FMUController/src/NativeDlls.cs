/*
 * Declares the kernel32 calls that load a native DLL, find one of its exported functions by name
 * and release it again. SetLastError keeps the Win32 error readable after a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace FMUController
{
    /// <summary>
    /// Loading of native DLLs through kernel32.
    /// </summary>
    internal static class NativeDlls
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
