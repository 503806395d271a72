/*
 * Asks Windows for physical memory status through GlobalMemoryStatusEx.
 */
using System;
using System.Runtime.InteropServices;
namespace MelmeVex;
public static class SystemMemory{
    [DllImport("kernel32.dll",SetLastError=true)][return:MarshalAs(UnmanagedType.Bool)] static extern bool GlobalMemoryStatusEx(ref Memory value);
    struct Memory{public uint Length,Load;public ulong Total,Available,TotalPage,AvailablePage,TotalVirtual,AvailableVirtual,Extended;}
    /// <summary>
    /// Length must hold the struct size before the call. Memory is low below the larger of 128 MiB
    /// or 5% of total, so 16 GiB gives about 819 MiB, and a failed call gives false.
    /// </summary>
    public static bool Low(){Memory v=new Memory{Length=(uint)Marshal.SizeOf(typeof(Memory))};return GlobalMemoryStatusEx(ref v) && v.Available<Math.Max(128UL*1024*1024,v.Total/20);}
}
