using System;
using System.Runtime.InteropServices;

/// <summary>
/// The plug-in's native helpers: a block of unmanaged memory, as malloc and free give it.
/// </summary>
internal static class Module1
{
    public static unsafe void* gi(uint size)
    {
        return Marshal.AllocHGlobal((IntPtr)size).ToPointer();
    }

    public static unsafe void gc(void* memory)
    {
        Marshal.FreeHGlobal(new IntPtr(memory));
    }
}
