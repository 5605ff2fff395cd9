/*
 * A field-less value type with a fixed size of 0x1c bytes. CopyFromNative passes destination and
 * source pointers to Module1.cfp, and ReleaseNativeFrame passes the frame pointer to Module1.cok.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size=0x1c), Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(0x40), NativeCppClass, UnsafeValueType]
public struct NativeFrameBuffer
{
    [SpecialName]
    public static unsafe void CopyFromNative(NativeFrameBuffer* destination, NativeFrameBuffer* source)
    {
        Module1.cfp(destination, source);
    }

    [SpecialName]
    public static unsafe void ReleaseNativeFrame(NativeFrameBuffer* frame)
    {
        Module1.cok(frame);
    }
}
