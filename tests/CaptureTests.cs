/*
 * Exercises DShowCapture against the static installed-device list, which the constructor swaps for
 * a copy with a fake webcam added and Dispose restores afterwards. Each test picks video and audio
 * devices by friendly name and asks the capture to write to a unique temp .avi file. It then polls
 * the private isWorkerQueued flag until the background worker has run. Capture callbacks append
 * strings to a shared event list under a lock, and tests count those strings. Test parallelization
 * is off for the assembly because every test reassigns the same static CaptureDevices.Installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using DirectShow;
using melvimex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CaptureTests : IDisposable
{
    /// <summary>
    /// Holds the original list, read before the constructor replaces it, so Dispose can put it
    /// back.
    /// </summary>
    readonly List<CaptureDevice> installed = CaptureDevices.Installed;
    readonly CaptureDevice camcorder;
    readonly CaptureDevice microphone;
    /// <summary>
    /// A fake 64x48 ARGB32 video device; the resize test expects switching to it from the camcorder
    /// to report "resized 64x48".
    /// </summary>
    readonly CaptureDevice webcam = new CaptureDevice
    {
        Category = CaptureDevices.VideoInputDeviceCategory,
        FriendlyName = "Webcam",
        DevicePath = @"\\?\usb#webcam",
        Width = 64,
        Height = 48,
        Fps = 30,
        Format = ColorFmt.ARGB32
    };
    /// <summary>
    /// xUnit builds a new instance per test, so each test writes to its own GUID-named file.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), "melvimex-" + Guid.NewGuid().ToString("N") + ".avi");
    /// <summary>
    /// Filled by capture callbacks that may run on the worker thread, which is why Log and Count
    /// lock it.
    /// </summary>
    readonly List<string> events = new List<string>();
    readonly DShowCapture capture;

    public CaptureTests()
    {
        camcorder = installed.Find(d => d.FriendlyName == "DV Camcorder");
        microphone = installed.Find(d => d.FriendlyName == "Microphone");
        // Cleared so the deck tests can tell whether a later command actually reached this
        // transport.
        camcorder.Transport.Mode = 0;
        // A new list is assigned rather than adding to the original, so the list restored in
        // Dispose never contains the webcam.
        CaptureDevices.Installed = new List<CaptureDevice>(installed) { webcam };
        // Built after the swap so it enumerates the webcam too; ListsInstalledDevicesByCategory
        // expects "Webcam" among the video devices.
        capture = new DShowCapture();
        // Each handler records a plain string, e.g. "analyzed True True" or "resized 64x48", which
        // the tests count later.
        capture.OnAnalyzed += (video, audio) => Log("analyzed " + video + " " + audio);
        capture.OnRenderedVideoData += () => Log("video");
        capture.OnRenderedAudioData += () => Log("audio");
        capture.OnResolutionChangedEvt += (w, h) => Log("resized " + w + "x" + h);
    }

    public void Dispose()
    {
        capture.Dispose();
        CaptureDevices.Installed = installed;
        // The device controller is released asynchronously, so teardown polls before deleting;
        // File.Delete does nothing when no file was created.
        WaitFor(() => !capture.HasDeviceController());
        File.Delete(path);
    }

    void Log(string what)
    {
        lock (events)
        {
            events.Add(what);
        }
    }

    int Count(string what)
    {
        lock (events)
        {
            return events.FindAll(e => e == what).Count;
        }
    }

    /// <summary>
    /// Polls every 5 ms and fails the test through Assert if the condition is still false after 10
    /// seconds.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            Thread.Sleep(5);
        }
    }

    /// <summary>Waits until the queued worker has run.</summary>
    void WaitIdle()
    {
        // The flag is private, so it is read by reflection on each poll; WaitIdle returns once it
        // reads false.
        FieldInfo queued = typeof(DShowCapture).GetField("isWorkerQueued", BindingFlags.NonPublic | BindingFlags.Instance);
        WaitFor(() => !(bool)queued.GetValue(capture));
    }

    /// <summary>
    /// Both choices are set before WriteDeviceToFile queues the worker, and the call blocks until
    /// that worker has run.
    /// </summary>
    void Record(string video, string audio)
    {
        capture.choosedVideoDevice = video;
        capture.choosedAudioDevice = audio;
        capture.WriteDeviceToFile(path);
        WaitIdle();
    }

    static byte[] ReadShared(string file)
    {
        // FileShare.ReadWrite allows reading while the capture may still hold the file open for
        // writing.
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            return data;
        }
    }

    static bool IsClosed(string file)
    {
        try
        {
            // FileShare.None fails with an IOException while any other handle is open; a missing
            // file also throws one, so that case returns false too.
            new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    [Fact]
    public void ListsInstalledDevicesByCategory()
    {
        // SortedList keys come back in sorted order, and each value is the device path.
        Assert.Equal(new[] { "DV Camcorder", "Webcam" }, capture.ConnectedVideoDevicesNameList.Keys);
        Assert.Equal(camcorder.DevicePath, capture.ConnectedVideoDevicesNameList["DV Camcorder"]);
        Assert.Equal(new[] { "Microphone" }, capture.ConnectedAudioDevicesNameList.Keys);
        Assert.Equal(microphone.DevicePath, capture.ConnectedAudioDevicesNameList["Microphone"]);
        Assert.True(capture.HasInterfaceToDevices());

        // With only a microphone installed, a fresh capture reports no interface to devices.
        CaptureDevices.Installed = new List<CaptureDevice> { microphone };
        using (DShowCapture audioOnly = new DShowCapture())
        {
            Assert.False(audioOnly.HasInterfaceToDevices());
        }
    }

    [Fact]
    public void RecordsChosenDevicesToFileAndPlaysTheDeck()
    {
        Record("DV Camcorder", "Microphone");

        Assert.Equal(1, Count("analyzed True True"));
        List<byte> expected = new List<byte>();
        // The file is expected to hold the camcorder's and then the microphone's sample bytes for
        // each index, repeated SamplesPerRun times.
        for (int i = 0; i < CaptureGraph.SamplesPerRun; i++)
        {
            expected.AddRange(camcorder.FillSample(i));
            expected.AddRange(microphone.FillSample(i));
        }
        Assert.Equal(expected.ToArray(), ReadShared(path));
        Assert.Equal(0x10c8, camcorder.Transport.Mode);
        Assert.True(capture.HasDeviceController());
    }

    [Fact]
    public void CancelWritingRunsTheVideoDeviceAloneWithoutFile()
    {
        Record("DV Camcorder", "Microphone");
        // Snapshots taken before cancelling, so only the change caused by CancelWriting is
        // measured.
        long length = new FileInfo(path).Length;
        int audio = Count("audio");
        int video = Count("video");

        capture.CancelWriting();
        WaitIdle();

        Assert.True(IsClosed(path));
        Assert.Equal(length, new FileInfo(path).Length);
        Assert.Equal(audio, Count("audio"));
        // After cancelling, the file is closed and unchanged and no audio is rendered, but one
        // more run of SamplesPerRun video samples is.
        Assert.Equal(video + CaptureGraph.SamplesPerRun, Count("video"));
    }

    [Fact]
    public void DeckCommandReachesOnlyTheChosenDevicesTransport()
    {
        Record("DV Camcorder", null);
        capture.TransferDeviceCommand(CaptureDeviceMode.VIDEO_COLCOD_AUDIO_OUTPUT_MODE);
        WaitIdle();
        Assert.Equal(0x13a8, camcorder.Transport.Mode);

        // Reset so the second half can show that a command sent while the webcam is chosen leaves
        // the camcorder's transport at 0.
        camcorder.Transport.Mode = 0;
        Record("Webcam", null);
        Assert.False(capture.HasDeviceController());
        capture.TransferDeviceCommand(CaptureDeviceMode.AUDIO_OUTPUT_MODE);
        WaitIdle();
        Assert.Equal(0, camcorder.Transport.Mode);
    }

    [Fact]
    public void GrabbedVideoReachesTheOutputTexture()
    {
        // YV12 is reported before an output texture is set; after recording into the ARGB32
        // texture, ARGB32 is reported.
        Assert.Equal(ColorFmt.YV12, capture.GetColorFmt());
        DynamicTexture texture = new DynamicTexture(webcam.Width, webcam.Height, ColorFmt.ARGB32);
        capture.SetOutputTexture(texture);

        Record("Webcam", "Microphone");

        CaptureGrabInfo info = (CaptureGrabInfo)capture.GetGrabInfo();
        // The 64.0 literal makes this a double array, so the integer fields are widened for the
        // comparison.
        Assert.Equal(new[] { 64.0, 48, 30, 2, 48000 }, new[] { info.width, info.height, info.fps, info.num_channel, info.freq });
        Assert.Equal(ColorFmt.ARGB32, capture.GetColorFmt());
        // The texture ends up holding the last sample, index SamplesPerRun - 1, so each frame
        // overwrites the one before.
        Assert.Equal(webcam.FillSample(CaptureGraph.SamplesPerRun - 1), texture.Pixels);
        Assert.Equal(CaptureGraph.SamplesPerRun, Count("video"));
        Assert.Equal(CaptureGraph.SamplesPerRun, Count("audio"));

        DynamicTexture planar = new DynamicTexture(camcorder.Width, camcorder.Height, ColorFmt.YV12);
        capture.SetOutputTexture(planar);
        Record("DV Camcorder", null);
        Assert.Equal(camcorder.FillSample(CaptureGraph.SamplesPerRun - 1), planar.Pixels);
    }

    [Fact]
    public void RecordingAnotherSizeReportsTheResolutionChange()
    {
        Record("DV Camcorder", "Microphone");
        // The first recording produces no resize event; only switching to a device of another size
        // produces one.
        Assert.Equal(0, events.FindAll(e => e.StartsWith("resized")).Count);

        Record("Webcam", "Microphone");

        Assert.Equal(1, Count("resized 64x48"));
        // Analysis fires once per recording, so two recordings give two events.
        Assert.Equal(2, Count("analyzed True True"));
    }

    [Fact]
    public void DisposeEmptiesListsAndDestroysTheNativeCapture()
    {
        // The reference is kept so the test can check that Dispose empties this same list
        // instance.
        SortedList<string, string> videoNames = capture.ConnectedVideoDevicesNameList;
        Record("DV Camcorder", "Microphone");
        Assert.True(capture.HasDeviceController());

        capture.Dispose();

        Assert.Empty(videoNames);
        Assert.Null(capture.ConnectedAudioDevicesNameList);
        WaitFor(() => !capture.HasDeviceController());
        Assert.True(IsClosed(path));
    }

    [Fact]
    public void UnknownDeviceNameRecordsNothing()
    {
        // The microphone name is valid, but an unknown video name still prevents any file,
        // callback or device controller.
        Record("No Such Camera", "Microphone");

        Assert.False(File.Exists(path));
        Assert.Empty(events);
        Assert.False(capture.HasDeviceController());
    }
}
