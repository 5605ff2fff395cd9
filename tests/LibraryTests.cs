/*
 * Checks the managed wrappers over native state: GPU vendor reporting, H.264 decoder sizing and
 * disposal, codec and player cleanup, and the handle cache for native entries. Private native
 * pointer fields are read or set through NativeField, which emits a small dynamic method. The
 * tests then cast these fields to pointer types to read or set struct members directly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using melvimex;
using Xunit;

public unsafe class LibraryTests
{
    /// <summary>
    /// Reads, or with a value writes, a private pointer field (reflection cannot box pointers here).
    /// </summary>
    static IntPtr NativeField(object owner, string name, IntPtr? value = null)
    {
        FieldInfo field = owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        // Owned by the field's declaring type with skipVisibility true, so the emitted code may
        // touch the private field; it takes (object, IntPtr) and returns IntPtr.
        DynamicMethod access = new DynamicMethod(name, typeof(IntPtr), new[] { typeof(object), typeof(IntPtr) }, owner.GetType(), true);
        ILGenerator il = access.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        if (value.HasValue)
        {
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
            // Reloads the written value so a write also returns what was stored.
            il.Emit(OpCodes.Ldarg_1);
        }
        else
        {
            il.Emit(OpCodes.Ldfld, field);
        }
        il.Emit(OpCodes.Ret);
        // For a read, IntPtr.Zero fills the unused second argument.
        return (IntPtr)access.Invoke(null, new object[] { owner, value ?? IntPtr.Zero });
    }

    [Theory]
    [InlineData(0x1002, "AMD")]
    [InlineData(0x10de, "NVIDIA")]
    [InlineData(0x8086, "Intel")]
    [InlineData(0x1039, "SiS")]
    [InlineData(0x5333, "unknown GPU vendor")]
    public void GpuReportNamesTheVendorThenTheDescription(long vendorId, string vendor)
    {
        DrawingGPUInfo adapter = DrawingCaps.Adapter;
        // The static adapter and DXVA flag are replaced for the test and restored in finally, so
        // later tests see the originals.
        DrawingCaps.Adapter = new DrawingGPUInfo { vendorId = vendorId, description = "Adapter 1" };
        try
        {
            DXVAManagerManaged.isDXVAEnabled = true;
            Assert.True(DXVAManagerManaged.isDXVAEnabled);
            // The report is the vendor name, a newline, the adapter description and a newline; an
            // ID not in the table, such as 0x5333, gives "unknown GPU vendor".
            Assert.Equal(vendor + "\nAdapter 1\n", DXVAManagerManaged.getGPUInfo());
        }
        finally
        {
            DrawingCaps.Adapter = adapter;
            DXVAManagerManaged.isDXVAEnabled = false;
        }
    }

    [Fact]
    public void DecoderIsBuiltForItsSizeAndFreedOnce()
    {
        DXVADecoderH264Managed decoder = new DXVADecoderH264Managed(1920, 1080, 333667);
        kh* state = (kh*)NativeField(decoder, "nativeDecoder");
        // The constructor's three arguments are read back from the native state in the same order.
        Assert.Equal(new long[] { 1920, 1080, 333667 }, new long[] { state->width, state->height, state->oneFrameTime });

        decoder.Dispose();
        // Dispose zeroes the pointer field, and the second Dispose call below must not throw.
        Assert.Equal(IntPtr.Zero, NativeField(decoder, "nativeDecoder"));
        decoder.Dispose();
    }

    [Fact]
    public void CodecShowsItsNameAndReleasesItsFilter()
    {
        DShowAVICodec codec = new DShowAVICodec { name = "Motion JPEG", filterPtr = new IntPtr(Module1.cfo(16)) };
        Assert.Equal("codecs: Motion JPEG", "codecs: " + codec);

        codec.Dispose();
        // After Dispose the filter pointer is cleared, and a second Dispose must still succeed.
        Assert.Null(codec.filterPtr);
        codec.Dispose();
    }

    [Fact]
    public void PlayerDisposeReleasesItsRenderers()
    {
        DShowPlayer player = new DShowPlayer(false, false, new DXVAScheduleHelper());
        Assert.False(player.needsVerticalFlip);
        // A block sized for hg is given bottomUp = 1 and written into the private videoRenderer
        // field, which makes hasVideo and needsVerticalFlip true.
        hg* renderer = (hg*)Module1.cfo((uint)sizeof(hg));
        renderer->bottomUp = 1;
        NativeField(player, "videoRenderer", (IntPtr)renderer);
        Assert.True(player.hasVideo());
        Assert.True(player.needsVerticalFlip);

        player.Dispose();

        // Dispose releases the renderers, so video, flip and audio all report false.
        Assert.False(player.hasVideo());
        Assert.False(player.needsVerticalFlip);
        Assert.False(player.hasAudio());
    }

    [Fact]
    public void ModuleCacheGivesOneHandleForEachExistingFile()
    {
        // GetTempFileName creates both files, so they exist, while the ".missing" path does not.
        string first = Path.GetTempFileName();
        string second = Path.GetTempFileName();
        try
        {
            // The strings are pinned so their characters can be passed as char pointers.
            fixed (char* firstPath = first, secondPath = second, missing = first + ".missing")
            {
                e* handle = NativeEntryCache.GetOrCreateHandle(firstPath);
                Assert.True(handle != null);
                // The same path gives back the cached handle, another file gives a different one,
                // and a missing file gives null.
                Assert.True(handle == NativeEntryCache.GetOrCreateHandle(firstPath));
                e* other = NativeEntryCache.GetOrCreateHandle(secondPath);
                Assert.True(other != null && other != handle);
                Assert.True(NativeEntryCache.GetOrCreateHandle(missing) == null);
            }
        }
        finally
        {
            File.Delete(first);
            File.Delete(second);
        }
    }
}
