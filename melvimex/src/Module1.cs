/*
 * Backs the capture object with unmanaged memory and DirectShow calls. cfo gives zero-filled
 * blocks and cge frees them. A capture block keeps its owner, devices, output path, graph and
 * texture as GCHandles, managed through setRoot, root and freeRoot. Callers select devices and a
 * path, then cfg replaces any running graph with a new one. The graph's callback, onSample,
 * records each stream's format from its first sample and pushes video into the texture. The flags
 * overload of cfn stops the graph and frees every handle, so it must run before the block is
 * freed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DirectShow;
using melvimex;
using Win32;

/// <summary>
/// The library's native half. Native objects are zero-filled blocks from cfo, freed by cge; a
/// managed object a block refers to is held through a GCHandle stored in the block.
/// </summary>
internal static unsafe class Module1
{
    /// <summary>The process-wide DXVA switch.</summary>
    public static bool asf;
    /// <summary>CLSID_VideoInputDeviceCategory.</summary>
    public static Guid bub = CaptureDevices.VideoInputDeviceCategory;
    /// <summary>CLSID_AudioInputDeviceCategory.</summary>
    public static Guid brl = CaptureDevices.AudioInputDeviceCategory;

    /// <summary>
    /// Zero-filling matters: every handle field of a new cf block starts as IntPtr.Zero, which
    /// setRoot reads as having no handle yet and root reads as null.
    /// </summary>
    public static void* cfo(uint size)
    {
        byte* block = (byte*)Marshal.AllocHGlobal((IntPtr)size).ToPointer();
        for (uint i = 0; i < size; i++)
        {
            block[i] = 0;
        }
        return block;
    }

    /// <summary>
    /// A null block is ignored.
    /// </summary>
    public static void cge(void* block)
    {
        if (block != null)
        {
            Marshal.FreeHGlobal(new IntPtr(block));
        }
    }

    /// <summary>
    /// Returns null for a zero handle, so fields that were never set read as absent.
    /// </summary>
    static object root(IntPtr handle)
    {
        return handle == IntPtr.Zero ? null : GCHandle.FromIntPtr(handle).Target;
    }

    /// <summary>
    /// An existing handle is retargeted, even to null, and stays allocated. A handle is allocated
    /// only when none exists and target is non-null, so storing null into an empty field allocates
    /// nothing.
    /// </summary>
    static void setRoot(ref IntPtr handle, object target)
    {
        if (handle != IntPtr.Zero)
        {
            GCHandle rooted = GCHandle.FromIntPtr(handle);
            rooted.Target = target;
        }
        else if (target != null)
        {
            handle = GCHandle.ToIntPtr(GCHandle.Alloc(target));
        }
    }

    /// <summary>
    /// Frees the handle and zeroes the field, so a second call on the same field does nothing.
    /// </summary>
    static void freeRoot(ref IntPtr handle)
    {
        if (handle != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(handle).Free();
            handle = IntPtr.Zero;
        }
    }

    // NativeFrameBuffer: a wide string, its characters at 0 and its length at 8.

    public static NativeFrameBuffer* cfp(NativeFrameBuffer* buffer, char* text)
    {
        // Counts characters up to the terminator. For "abc" the length is 3 and the copy gets (3 +
        // 1) * 2 = 8 bytes.
        int length = 0;
        while (text[length] != '\0')
        {
            length++;
        }
        // The extra character, already zeroed by cfo, terminates the copy.
        char* copy = (char*)cfo((uint)(length + 1) * 2);
        for (int i = 0; i < length; i++)
        {
            copy[i] = text[i];
        }
        *(char**)buffer = copy;
        *(int*)((byte*)buffer + 8) = length;
        return buffer;
    }

    /// <summary>
    /// Copies the source's characters, not its pointer, so the two buffers own separate blocks.
    /// </summary>
    public static NativeFrameBuffer* cfp(NativeFrameBuffer* destination, NativeFrameBuffer* source)
    {
        return cfp(destination, *(char**)source);
    }

    /// <summary>
    /// Compares contents by building managed strings from both pointers.
    /// </summary>
    public static bool cfn(NativeFrameBuffer* buffer, char* text)
    {
        return new string(*(char**)buffer) == new string(text);
    }

    public static void cok(NativeFrameBuffer* buffer)
    {
        cge(*(char**)buffer);
        *(char**)buffer = null;
        *(int*)((byte*)buffer + 8) = 0;
    }

    public static e* cfh(char* path)
    {
        return (e*)Kernel32.LoadLibrary(new string(path)).ToPointer();
    }

    /// <summary>
    /// Initialises the decoder fields in place and returns the same pointer.
    /// </summary>
    public static kh* cfn(kh* decoder, int w, int h, long one_frame_time)
    {
        decoder->width = w;
        decoder->height = h;
        decoder->oneFrameTime = one_frame_time;
        return decoder;
    }

    public static bool cfg(hg* renderer)
    {
        return renderer->bottomUp != 0;
    }

    // cf: the native capture object.

    public static cf* cfn(cf* capture, DShowCapture owner)
    {
        // Holding the owner through a handle lets onSample reach the DShowCapture from the native
        // block.
        setRoot(ref capture->owner, owner);
        return capture;
    }

    /// <summary>
    /// The installed devices of a category, FriendlyName to DevicePath.
    /// </summary>
    public static SortedList<string, string> cfn(cf* capture, Guid category)
    {
        SortedList<string, string> names = new SortedList<string, string>();
        foreach (CaptureDevice device in CaptureDevices.Installed)
        {
            if (device.Category == category)
            {
                CaptureDeviceMonikerInfo info = new CaptureDeviceMonikerInfo();
                info.FriendlyName = device.FriendlyName;
                info.Description = device.Description;
                info.DevicePath = device.DevicePath;
                // Uses indexer assignment rather than Add, so a repeated friendly name keeps the
                // last device's path instead of throwing.
                names[info.FriendlyName] = info.DevicePath;
            }
        }
        return names;
    }

    /// <summary>
    /// The first match wins. Returns null when no device has both the category and the name.
    /// </summary>
    static CaptureDevice findDevice(Guid category, string friendlyName)
    {
        foreach (CaptureDevice device in CaptureDevices.Installed)
        {
            if (device.Category == category && device.FriendlyName == friendlyName)
            {
                return device;
            }
        }
        return null;
    }

    /// <summary>
    /// Selects the devices by friendly name; a null or unknown name selects none of that kind.
    /// </summary>
    public static void cfn(cf* capture, string video, string audio)
    {
        // A null or unknown name yields null, which clears any earlier selection held in the
        // field.
        CaptureDevice videoDevice = findDevice(bub, video);
        setRoot(ref capture->videoDevice, videoDevice);
        setRoot(ref capture->audioDevice, findDevice(brl, audio));
        // Set to 1 only when a video device was found and it exposes a transport.
        capture->hasTransport = videoDevice != null && videoDevice.Transport != null ? 1 : 0;
    }

    public static void cfn(cf* capture, string path)
    {
        setRoot(ref capture->outputPath, path);
    }

    /// <summary>
    /// Stopping clears the handle's target but leaves the handle allocated for reuse.
    /// </summary>
    static void stopGraph(cf* capture)
    {
        CaptureGraph graph = (CaptureGraph)root(capture->graph);
        if (graph != null)
        {
            graph.Stop();
            setRoot(ref capture->graph, null);
        }
    }

    /// <summary>
    /// Stops the running graph, then builds one from the selected devices and the output file and
    /// runs it. Nothing is built without a video device.
    /// </summary>
    public static void cfg(cf* capture)
    {
        // Any running graph is stopped first, so at most one graph per capture object runs.
        stopGraph(capture);
        CaptureDevice video = (CaptureDevice)root(capture->videoDevice);
        if (video != null)
        {
            // The block's address goes into the lambda as an IntPtr and is cast back on each
            // sample.
            IntPtr self = new IntPtr(capture);
            CaptureGraph graph = new CaptureGraph(video, (CaptureDevice)root(capture->audioDevice), (string)root(capture->outputPath), (device, sample) => onSample((cf*)self, device, sample));
            // Reset before Run, so the new graph's first video and audio samples are analysed
            // afresh.
            capture->videoAnalysed = 0;
            capture->audioAnalysed = 0;
            setRoot(ref capture->graph, graph);
            graph.Run();
        }
    }

    /// <summary>
    /// The graph's sample callback: analyses each stream's first sample, copies video into the
    /// output texture, and tells the owner.
    /// </summary>
    static void onSample(cf* capture, CaptureDevice device, byte[] sample)
    {
        DShowCapture owner = (DShowCapture)root(capture->owner);
        if (device.Category == bub)
        {
            if (capture->videoAnalysed == 0)
            {
                // A change is reported only when an earlier size exists; the first analysis after
                // construction sees width 0. For example, 640x480 followed by 1280x720 raises
                // OnResolutionChanged(1280, 720).
                bool resized = capture->width != 0 && (capture->width != device.Width || capture->height != device.Height);
                capture->width = device.Width;
                capture->height = device.Height;
                capture->fps = device.Fps;
                capture->colorFmt = device.Format;
                capture->videoAnalysed = 1;
                // The owner raises OnAnalyzed only once audio has also been marked.
                owner.OnAnalyzedGrabInfo(true, false);
                if (resized)
                {
                    owner.OnResolutionChanged(device.Width, device.Height);
                }
            }
            Texture texture = (Texture)root(capture->texture);
            if (texture != null)
            {
                // ARGB32 passes width*4 and height; any other format passes width and height*3/2,
                // so 640x480 gives 640 and 720.
                bool argb = capture->colorFmt == ColorFmt.ARGB32;
                // Pinning keeps the sample array in place while Transfer reads it through the
                // pointer.
                fixed (byte* pixels = sample)
                {
                    texture.Transfer((sbyte*)pixels, argb ? capture->width * 4 : capture->width, argb ? capture->height : capture->height * 3 / 2);
                }
            }
            owner.OnRenderedSampleVideoData();
        }
        else
        {
            // Any sample whose device is not in the video category is handled as audio.
            if (capture->audioAnalysed == 0)
            {
                capture->channels = device.Channels;
                capture->frequency = device.Frequency;
                capture->audioAnalysed = 1;
                owner.OnAnalyzedGrabInfo(false, true);
            }
            owner.OnRenderedSampleAudioData();
        }
    }

    /// <summary>
    /// Puts the selected video device's transport into mode; nothing without one.
    /// </summary>
    public static void cfn(cf* capture, int mode)
    {
        // Nothing happens unless a video device is selected and it has a transport.
        CaptureDevice video = (CaptureDevice)root(capture->videoDevice);
        if (video != null && video.Transport != null)
        {
            video.Transport.Mode = mode;
        }
    }

    /// <summary>
    /// Returns a boxed snapshot of the fields; before analysis they are still zero from cfo.
    /// </summary>
    public static ValueType cfp(cf* capture)
    {
        CaptureGrabInfo info = new CaptureGrabInfo();
        info.width = capture->width;
        info.height = capture->height;
        info.fps = capture->fps;
        info.num_channel = capture->channels;
        info.freq = capture->frequency;
        return info;
    }

    public static ColorFmt cfn(cf* capture)
    {
        return capture->colorFmt;
    }

    /// <summary>
    /// Storing null retargets an existing handle to null, which makes onSample skip the copy.
    /// </summary>
    public static void cfn(cf* capture, Texture texture)
    {
        setRoot(ref capture->texture, texture);
    }

    /// <summary>
    /// Destroys the capture object: stops its graph and frees its handles; frees the block too
    /// when bit 1 of flags is set.
    /// </summary>
    public static void cfn(cf* capture, uint flags)
    {
        // The graph is stopped before its handle is freed. Each freeRoot zeroes its field, so
        // every handle is released only once.
        stopGraph(capture);
        freeRoot(ref capture->owner);
        freeRoot(ref capture->videoDevice);
        freeRoot(ref capture->audioDevice);
        freeRoot(ref capture->outputPath);
        freeRoot(ref capture->graph);
        freeRoot(ref capture->texture);
        // Only the lowest flag bit frees the block itself; otherwise the caller keeps the emptied
        // block.
        if ((flags & 1) != 0)
        {
            cge(capture);
        }
    }
}
