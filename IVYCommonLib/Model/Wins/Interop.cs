using System;
using System.Runtime.InteropServices;

namespace IVYCommonLib.Model.Wins
{
    public static class Interop
    {
        /// <summary>
        /// The C runtime memcpy exported from ntdll, cdecl; the length is a byte count.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Memcpy(IntPtr dest, IntPtr source, int length);
    }
}
