/*
 * Keeps a set of native object pointers for playback, nativeGraph through nativeGrabber. It
 * answers queries by reading fixed byte offsets inside videoRenderer and audioRenderer. The
 * constructor and setSource only record settings. clearInstanceResource passes each pointer to
 * Module1.cge and sets it to null, and both Dispose paths call it. The texture setters store a
 * managed texture in a GCHandle whose value the video renderer holds. The same file keeps a
 * per-path handle cache that calls Module1.cfh once for each new path.
 */
using Microsoft.VisualC;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace melvimex
{
    public partial class DShowPlayer : IDisposable
    {
        /// <summary>
        /// Every pointer starts null. clearInstanceResource releases them in exactly the reverse of
        /// the order in which they are declared here, from nativeGrabber back to nativeGraph.
        /// </summary>
        private unsafe fz* nativeGraph;
        private unsafe fy* nativeBuilder;
        private unsafe hx* nativeSourceFilter;
        private unsafe hy* nativeSplitter;
        private unsafe hz* nativeVideoDecoder;
        private unsafe ia* nativeAudioDecoder;
        private int streamCount;
        private unsafe hg* videoRenderer;
        private unsafe gz* audioRenderer;
        private unsafe ib* nativeGrabber;
        private bool isSourceOpened;
        private ValueType sourceInfo;
        private long mediaDuration;
        private bool isRunning;
        /// <summary>
        /// Inputs to lastAudioOutTime: the sample counter it converts, and a base added to the
        /// converted value.
        /// </summary>
        private long audioSamplesOut;
        private long audioTimeOffset;
        private bool isStrictMode;
        private bool videoEnded;
        private bool audioEnded;
        private bool seekRequested;
        private DXVAScheduleHelper dxvaSchedule;
        private bool disableDxva;
        private bool dxvaFailed;
        private AudioPacket audioPacket;
        private bool requestVisual;
        private bool requestAudio;
        private int width;
        private int height;
        private string filterInfoText;
        private ColorFmt mediaFormat;

        /// <summary>
        /// Computes audioSamplesOut × 1,000,000,000 ÷ (rate × channels) + audioTimeOffset. The rate
        /// is the int at offset 0x149 of audioRenderer and the channel count is the ushort at
        /// 0x147. Example: 96,000 samples at a rate of 48,000 with 2 channels gives 1,000,000,000
        /// plus the offset.
        /// </summary>
        private unsafe long lastAudioOutTime
        {
            get
            {
                gz* renderer = this.audioRenderer;
                int samplesPerSec = 0;
                int numChannels = 0;
                if (renderer != null)
                {
                    samplesPerSec = *(int*)((byte*)renderer + 0x149);
                    numChannels = *(ushort*)((byte*)renderer + 0x147);
                }
                // The long literal makes the multiply 64-bit, so a large sample count times
                // 1,000,000,000 does not overflow int before the division.
                return (((this.audioSamplesOut * 0x3b9aca00L) / (samplesPerSec * numChannels)) + this.audioTimeOffset);
            }
        }

        /// <summary>
        /// The value lastAudioOutTime would reach after sampleCount more samples. Example: at
        /// 48,000 and 2 channels, 9,600 samples add 100,000,000.
        /// </summary>
        private unsafe long GetAudioOutTimeAfter(int sampleCount)
        {
            gz* renderer = this.audioRenderer;
            int samplesPerSec = 0;
            int numChannels = 0;
            if (renderer != null)
            {
                samplesPerSec = *(int*)((byte*)renderer + 0x149);
                numChannels = *(ushort*)((byte*)renderer + 0x147);
            }
            return (this.lastAudioOutTime + ((sampleCount * 0x3b9aca00L) / (samplesPerSec * numChannels)));
        }

        /// <summary>
        /// Records settings only; no native object is created here, so hasVideo and hasAudio return
        /// false right after construction.
        /// </summary>
        public DShowPlayer([MarshalAs(UnmanagedType.U1)] bool is_strict_mode, [MarshalAs(UnmanagedType.U1)] bool disable_dxva, DXVAScheduleHelper dxva_schedule)
        {
            this.dxvaSchedule = dxva_schedule;
            this.disableDxva = disable_dxva;
            this.dxvaFailed = false;
            this.isStrictMode = is_strict_mode;
        }

        /// <summary>
        /// Releases each native object the player holds, nulls its pointer, and marks the source
        /// closed and not running.
        /// </summary>
        private unsafe void clearInstanceResource()
        {
            Module1.cge(this.nativeGrabber);
            this.nativeGrabber = null;
            Module1.cge(this.audioRenderer);
            this.audioRenderer = null;
            Module1.cge(this.videoRenderer);
            this.videoRenderer = null;
            Module1.cge(this.nativeAudioDecoder);
            this.nativeAudioDecoder = null;
            Module1.cge(this.nativeVideoDecoder);
            this.nativeVideoDecoder = null;
            Module1.cge(this.nativeSplitter);
            this.nativeSplitter = null;
            Module1.cge(this.nativeSourceFilter);
            this.nativeSourceFilter = null;
            Module1.cge(this.nativeBuilder);
            this.nativeBuilder = null;
            Module1.cge(this.nativeGraph);
            this.nativeGraph = null;
            this.isSourceOpened = false;
            this.isRunning = false;
        }

        private void ReleaseOnDispose()
        {
            this.clearInstanceResource();
        }

        private void ReleaseOnFinalize()
        {
            this.clearInstanceResource();
        }

        /// <summary>
        /// Stores the request only; nothing here opens the source or checks the values.
        /// </summary>
        public void setSource(ValueType src_info, [MarshalAs(UnmanagedType.U1)] bool req_visual, [MarshalAs(UnmanagedType.U1)] bool req_audio)
        {
            this.sourceInfo = src_info;
            this.requestVisual = req_visual;
            this.requestAudio = req_audio;
        }

        /// <summary>
        /// Does nothing without a video renderer. Otherwise it writes 1 to the byte at renderer
        /// offset 0x1f0 when a set is given and 0 when null, then points the GCHandle at offset
        /// 0x1fc at tex_set. All three overloads share the 0x1f0 byte, so it reflects only the most
        /// recent call.
        /// </summary>
        public unsafe void setOutputTexture(PlanerYUVTextureSetNV tex_set)
        {
            hg* renderer = this.videoRenderer;
            if (renderer != null)
            {
                if (tex_set != null)
                {
                    *(sbyte*)((byte*)renderer + 0x1f0) = 1;
                }
                else
                {
                    *(sbyte*)((byte*)renderer + 0x1f0) = 0;
                }
                // The renderer stores the handle as a 32-bit int, so it is widened into an IntPtr
                // before being cast back to a GCHandle.
                IntPtr ptr = new IntPtr(*(int*)((byte*)renderer + 0x1fc));
                GCHandle handle = (GCHandle) ptr;
                handle.Target = tex_set;
            }
        }

        /// <summary>
        /// Same steps as the NV overload, but the handle is read from offset 0x1f8.
        /// </summary>
        public unsafe void setOutputTexture(PlanerYUVTextureSetYV tex_set)
        {
            hg* renderer = this.videoRenderer;
            if (renderer != null)
            {
                if (tex_set != null)
                {
                    *(sbyte*)((byte*)renderer + 0x1f0) = 1;
                }
                else
                {
                    *(sbyte*)((byte*)renderer + 0x1f0) = 0;
                }
                IntPtr ptr = new IntPtr(*(int*)((byte*)renderer + 0x1f8));
                GCHandle handle = (GCHandle) ptr;
                handle.Target = tex_set;
            }
        }

        /// <summary>
        /// Same steps again, with the handle at offset 0x1f4. The DynamicTexture, YV and NV
        /// overloads each keep their own handle slot.
        /// </summary>
        public unsafe void setOutputTexture(DynamicTexture texture)
        {
            hg* renderer = this.videoRenderer;
            if (renderer != null)
            {
                if (texture != null)
                {
                    *(sbyte*)((byte*)renderer + 0x1f0) = 1;
                }
                else
                {
                    *(sbyte*)((byte*)renderer + 0x1f0) = 0;
                }
                IntPtr ptr = new IntPtr(*(int*)((byte*)renderer + 0x1f4));
                GCHandle handle = (GCHandle) ptr;
                handle.Target = texture;
            }
        }

        /// <summary>
        /// True when the int at renderer offset 0x22c is nonzero; false when there is no renderer.
        /// </summary>
        public unsafe bool isDXVAMode
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                hg* renderer = this.videoRenderer;
                if (renderer == null)
                {
                    return false;
                }
                return (*(int*)((byte*)renderer + 0x22c) != 0);
            }
        }

        public int Width
        {
            get
            {
                return this.width;
            }
            set
            {
                this.width = value;
            }
        }

        public int Height
        {
            get
            {
                return this.height;
            }
            set
            {
                this.height = value;
            }
        }

        /// <summary>
        /// False whenever isDXVAMode would be true; otherwise the byte at offset 0x221 decides.
        /// </summary>
        public unsafe bool isInterlacedOutput
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                hg* renderer = this.videoRenderer;
                if (renderer == null)
                {
                    return false;
                }
                if (*(int*)((byte*)renderer + 0x22c) != 0)
                {
                    return false;
                }
                return (*((byte*)renderer + 0x221) != 0);
            }
        }

        /// <summary>
        /// Calls Module1.cfg only for YV12 or NV12 media. Any other format, or no renderer, gives
        /// false.
        /// </summary>
        public unsafe bool needsVerticalFlip
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                if ((this.videoRenderer != null) && ((this.mediaFormat == ColorFmt.YV12) || (this.mediaFormat == ColorFmt.NV12)))
                {
                    return Module1.cfg(this.videoRenderer);
                }
                return false;
            }
        }

        /// <summary>
        /// The only test is whether a renderer object exists, so a stream without a renderer counts
        /// as absent.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool hasVideo()
        {
            return this.videoRenderer != null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool hasAudio()
        {
            return this.audioRenderer != null;
        }

        /// <summary>
        /// Leaves both outputs untouched when there is no audio renderer, so callers should preset
        /// them. It reads the same two offsets that lastAudioOutTime uses.
        /// </summary>
        public unsafe void getAudioFormat(int* samples_per_sec, int* num_channels)
        {
            gz* renderer = this.audioRenderer;
            if (renderer != null)
            {
                *samples_per_sec = *(int*)((byte*)renderer + 0x149);
                *num_channels = *(ushort*)((byte*)renderer + 0x147);
            }
        }

        public string filterInfo
        {
            get
            {
                return this.filterInfoText;
            }
            set
            {
                this.filterInfoText = value;
            }
        }

        /// <summary>
        /// Both branches release in the same way, so disposing with true or false has the same
        /// effect.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.clearInstanceResource();
            }
            else
            {
                this.clearInstanceResource();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

/// <summary>
/// Pairs a native buffer built from a path with the handle created for that path, so
/// NativeEntryCache can match later lookups against the buffer.
/// </summary>
internal class NativeCacheEntry : IDisposable
{
    public unsafe NativeFrameBuffer* nativeBuffer;
    public unsafe e* nativeHandle;

    public unsafe NativeCacheEntry(char* path, e* handle)
    {
        NativeFrameBuffer* buffer;
        // 28 bytes matches the 0x1c size declared on NativeFrameBuffer. Module1.cfp then builds
        // the buffer from path, and if that call throws, the finally block passes the memory to
        // Module1.cge.
        NativeFrameBuffer* memory = (NativeFrameBuffer*) Module1.cfo(28u);
        bool constructed = false;
        try
        {
            if (memory != null)
            {
                buffer = Module1.cfp(memory, path);
                constructed = true;
            }
            else
            {
                buffer = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                Module1.cge(memory);
            }
        }
        this.nativeBuffer = buffer;
        this.nativeHandle = handle;
    }

    /// <summary>
    /// Calls Module1.cok, the same call NativeFrameBuffer.ReleaseNativeFrame makes, then
    /// Module1.cge. It sets the pointer to null so a repeat call does nothing.
    /// </summary>
    private unsafe void ReleaseBuffer()
    {
        NativeFrameBuffer* buffer = this.nativeBuffer;
        if (buffer != null)
        {
            Module1.cok(buffer);
            Module1.cge(buffer);
            this.nativeBuffer = null;
        }
    }

    /// <summary>
    /// Same steps as ReleaseBuffer, but only when disposing is true; nativeHandle is left alone.
    /// </summary>
    protected virtual unsafe void DisposeNative([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            NativeFrameBuffer* buffer = this.nativeBuffer;
            if (buffer != null)
            {
                Module1.cok(buffer);
                Module1.cge(buffer);
                this.nativeBuffer = null;
            }
        }
    }

    public void Dispose()
    {
        this.DisposeNative(true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Process-wide cache of handles keyed by path. This class only ever adds entries, and the list
/// itself serves as the lock.
/// </summary>
internal class NativeEntryCache
{
    private static List<NativeCacheEntry> entries = new List<NativeCacheEntry>();

    /// <summary>
    /// Under the lock, scans the entries in insertion order and returns the handle of the first one
    /// whose buffer Module1.cfn matches against path. Otherwise it creates a handle with
    /// Module1.cfh, caches it with a new entry, and returns it. Returning from inside the loop
    /// still runs the finally block, so the lock is released on that path too.
    /// </summary>
    public static unsafe e* GetOrCreateHandle(char* path)
    {
        e* handle;
        try
        {
            Monitor.Enter(entries);
            foreach (NativeCacheEntry current in entries)
            {
                if (Module1.cfn(current.nativeBuffer, path))
                {
                    return current.nativeHandle;
                }
            }
            handle = Module1.cfh(path);
            entries.Add(new NativeCacheEntry(path, handle));
        }
        finally
        {
            Monitor.Exit(entries);
        }
        return handle;
    }
}

/// <summary>
/// A native value type with no fields whose copy helper does nothing.
/// </summary>
[Microsoft.VisualC.MiscellaneousBits(0x40), NativeCppClass, Microsoft.VisualC.DebugInfoInPDB]
internal struct NativeSampleQueue
{
    [SpecialName]
    public static unsafe void CopyFromSampleQueue(NativeSampleQueue* destination, NativeSampleQueue* source)
    {
    }
}
