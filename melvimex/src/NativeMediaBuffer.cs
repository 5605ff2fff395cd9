/*
 * A native value type with no fields whose static copy helper takes destination and source
 * pointers but does nothing.
 */
using System.Runtime.CompilerServices;

[NativeCppClass, Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(0x40)]
internal struct NativeMediaBuffer
{
    [SpecialName]
    public static unsafe void CopyFromMediaBuffer(NativeMediaBuffer* destination, NativeMediaBuffer* source)
    {
    }
}
