using System.Runtime.CompilerServices;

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

namespace melvimex
{
    /// <summary>
    /// Abstract; subclasses supply every member. begin receives the output path, source width,
    /// height, frame rate, channel count and frequency. writeVideo and writeAudio each take a time
    /// for their sample.
    /// </summary>
    public abstract class DShowEncoder : IEncoder
    {
        public abstract void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq);

        public abstract void writeVideo(SystemMemorySurface surface, long sample_time);

        /// <summary>
        /// Takes a count of packet data to write and a time stamp. The meaning of the int result is
        /// left to each subclass.
        /// </summary>
        public abstract int writeAudio(AudioPacket packet, int write_data_count, long time_stamp);

        public abstract void end();

        public abstract ColorFmt getInputVideoColorFormat();
    }
}
