using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using melvimex;

/// <summary>
/// The native capture object. Each IntPtr holds a GCHandle to the managed object named beside it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 104), NativeCppClass]
internal struct cf
{
    [FieldOffset(0x00)] public IntPtr owner;          // DShowCapture
    [FieldOffset(0x08)] public IntPtr videoDevice;    // DirectShow.CaptureDevice
    [FieldOffset(0x10)] public IntPtr audioDevice;    // DirectShow.CaptureDevice
    [FieldOffset(0x18)] public IntPtr outputPath;     // string
    [FieldOffset(0x20)] public IntPtr graph;          // DirectShow.CaptureGraph
    [FieldOffset(0x28)] public IntPtr texture;        // Texture
    [FieldOffset(0x30)] public ColorFmt colorFmt;
    /// <summary>Nonzero when the selected video device has a transport; read by HasDeviceController.</summary>
    [FieldOffset(0x34)] public int hasTransport;
    [FieldOffset(0x38)] public int width;
    [FieldOffset(0x3c)] public int height;
    [FieldOffset(0x40)] public double fps;
    [FieldOffset(0x48)] public int channels;
    [FieldOffset(0x4c)] public int frequency;
    /// <summary>Set by the first video and audio sample of the running graph.</summary>
    [FieldOffset(0x50)] public int videoAnalysed;
    [FieldOffset(0x54)] public int audioAnalysed;
}

/// <summary>
/// The H.264 decoder state.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 296), NativeCppClass]
internal struct kh
{
    public int width;
    public int height;
    public long oneFrameTime;
}

/// <summary>
/// The player's video renderer; DShowPlayer reads its other fields by offset.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 0x230), NativeCppClass]
internal struct hg
{
    /// <summary>Nonzero when the video is stored bottom-up.</summary>
    [FieldOffset(0x220)] public byte bottomUp;
}

/// <summary>
/// The player's audio renderer; DShowPlayer reads its format by offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 0x150), NativeCppClass]
internal struct gz
{
}

[NativeCppClass] internal struct fz { }   // filter graph
[NativeCppClass] internal struct fy { }   // graph builder
[NativeCppClass] internal struct hx { }   // source filter
[NativeCppClass] internal struct hy { }   // splitter
[NativeCppClass] internal struct hz { }   // video decoder
[NativeCppClass] internal struct ia { }   // audio decoder
[NativeCppClass] internal struct ib { }   // sample grabber
[NativeCppClass] internal struct e { }    // loaded module

[Microsoft.VisualC.DebugInfoInPDB, NativeCppClass, Microsoft.VisualC.MiscellaneousBits(0x40)]
internal struct NativeStreamInfo
{
    [SpecialName]
    public static unsafe void CopyFromStreamInfo(NativeStreamInfo* destination, NativeStreamInfo* source)
    {
    }
}

[Microsoft.VisualC.MiscellaneousBits(0x40), Microsoft.VisualC.DebugInfoInPDB, NativeCppClass]
internal struct NativeDecoderState
{
    [SpecialName]
    public static unsafe void CopyFromDecoderState(NativeDecoderState* destination, NativeDecoderState* source)
    {
    }
}

[Microsoft.VisualC.DebugInfoInPDB, Microsoft.VisualC.MiscellaneousBits(0x40), NativeCppClass]
internal struct NativeFrameHeader
{
    [SpecialName]
    public static unsafe void CopyFromFrameHeader(NativeFrameHeader* destination, NativeFrameHeader* source)
    {
    }
}

[Microsoft.VisualC.MiscellaneousBits(0x40), NativeCppClass, Microsoft.VisualC.DebugInfoInPDB]
internal struct NativeTextureDesc
{
    [SpecialName]
    public static unsafe void CopyFromTextureDesc(NativeTextureDesc* destination, NativeTextureDesc* source)
    {
    }
}

[NativeCppClass, Microsoft.VisualC.MiscellaneousBits(0x40), Microsoft.VisualC.DebugInfoInPDB]
internal struct NativeSurfaceInfo
{
    [SpecialName]
    public static unsafe void CopyFromSurfaceInfo(NativeSurfaceInfo* destination, NativeSurfaceInfo* source)
    {
    }
}

[Microsoft.VisualC.MiscellaneousBits(0x40), Microsoft.VisualC.DebugInfoInPDB, NativeCppClass]
internal struct NativeTimingData
{
    [SpecialName]
    public static unsafe void CopyFromTimingData(NativeTimingData* destination, NativeTimingData* source)
    {
    }
}

[Microsoft.VisualC.MiscellaneousBits(0x40), Microsoft.VisualC.DebugInfoInPDB, NativeCppClass]
internal struct NativeFilterGraph
{
    [SpecialName]
    public static unsafe void CopyFromFilterGraph(NativeFilterGraph* destination, NativeFilterGraph* source)
    {
    }
}

[Microsoft.VisualC.DebugInfoInPDB, NativeCppClass, Microsoft.VisualC.MiscellaneousBits(0x40)]
internal struct NativeRenderTarget
{
    [SpecialName]
    public static unsafe void CopyFromRenderTarget(NativeRenderTarget* destination, NativeRenderTarget* source)
    {
    }
}
