/*
 * Runs one of two demos chosen by the arguments. The capture demo drives a DShowCapture through
 * recording, waiting on its events or state after each step, then touches the DXVA and player
 * types. The text demo hosts a SourceText from a XAML file and counts the pixels it draws. WaitFor
 * is the sync point: it polls a condition for up to 10 s, then takes and drops the capture's lock
 * so the worker is out of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DirectShow;
using melvimex;

/// <summary>
/// Uses the library as a caller would. "example.exe OUTPUT" records the capture devices to OUTPUT
/// and runs the other jobs; "example.exe text FILE.xaml" hosts the SourceText plug-in (needs WPF).
/// </summary>
static class Program
{
    /// <summary>
    /// WPF objects need an STA thread, and the text demo builds them on this one.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // The text demo needs exactly two arguments; any other count except one falls through to
        // the usage message.
        if (args.Length == 2 && args[0] == "text")
        {
            RunText(args[1]);
            return 0;
        }
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: example.exe OUTPUT_FILE | example.exe text FILE.xaml");
            return 2;
        }
        // The path is made absolute here, against the current directory, before the capture gets
        // it.
        RunCapture(Path.GetFullPath(args[0]));
        return 0;
    }

    static void Print(string title, SortedList<string, string> devices)
    {
        Console.WriteLine(title);
        foreach (KeyValuePair<string, string> device in devices)
        {
            Console.WriteLine("  " + device.Key + " -> " + device.Value);
        }
    }

    /// <summary>Waits until the capture's worker, once it has begun, has left the capture's lock.</summary>
    static void WaitFor(DShowCapture capture, Func<bool> begun)
    {
        if (!SpinWait.SpinUntil(begun, 10000))
        {
            throw new TimeoutException("the capture did not answer");
        }
        capture.EnterLock();
        capture.unLock();
    }

    static void RunCapture(string output)
    {
        DShowCapture capture = new DShowCapture();
        Print("video devices:", capture.ConnectedVideoDevicesNameList);
        Print("audio devices:", capture.ConnectedAudioDevicesNameList);
        bool analyzed = false;
        int frames = 0;
        capture.OnAnalyzed += (video, audio) => analyzed = true;
        // The worker raises this, so the count is kept with an atomic increment.
        capture.OnRenderedVideoData += () => Interlocked.Increment(ref frames);
        // Keys[0] throws ArgumentOutOfRangeException if no device of that kind is listed.
        capture.choosedVideoDevice = capture.ConnectedVideoDevicesNameList.Keys[0];
        capture.choosedAudioDevice = capture.ConnectedAudioDevicesNameList.Keys[0];
        DynamicTexture texture = new DynamicTexture(720, 480, ColorFmt.YV12);
        capture.SetOutputTexture(texture);

        capture.WriteDeviceToFile(output);
        // Grab info is read only after OnAnalyzed has fired.
        WaitFor(capture, () => analyzed);
        CaptureGrabInfo info = (CaptureGrabInfo)capture.GetGrabInfo();
        Console.WriteLine("recording " + capture.choosedVideoDevice + " and " + capture.choosedAudioDevice + " to " + output);
        Console.WriteLine("grab info: " + info.width + "x" + info.height + " at " + info.fps + " fps, " + info.num_channel + " channels at " + info.freq + " Hz");
        Console.WriteLine("colour format: " + capture.GetColorFmt() + ", video frames rendered: " + frames);

        Console.WriteLine("has device controller: " + capture.HasDeviceController());
        // The chosen video device must be installed and have a transport, or this line throws.
        TransportControl deck = CaptureDevices.Installed.Find(d => d.FriendlyName == capture.choosedVideoDevice).Transport;
        // The mode is saved before the command so the wait below can spot the change.
        int mode = deck.Mode;
        capture.TransferDeviceCommand(CaptureDeviceMode.VIDEO_AUDIO_OUTPUT_MODE);
        WaitFor(capture, () => deck.Mode != mode);
        Console.WriteLine("deck mode 0x" + mode.ToString("x") + " -> 0x" + deck.Mode.ToString("x") + " after " + CaptureDeviceMode.VIDEO_AUDIO_OUTPUT_MODE);

        // Snapshot of the count: after cancelling, the wait needs at least one more rendered
        // frame.
        int recorded = frames;
        capture.CancelWriting();
        WaitFor(capture, () => frames > recorded);
        Console.WriteLine("writing cancelled; video frames rendered since: " + (frames - recorded));

        DXVAManagerManaged.isDXVAEnabled = true;
        Console.WriteLine("DXVA enabled: " + DXVAManagerManaged.isDXVAEnabled + "; GPU:");
        Console.Write(DXVAManagerManaged.getGPUInfo());
        // The decoder is disposed as soon as it is built; only its creation is shown.
        using (new DXVADecoderH264Managed(1920, 1080, 333667))
        {
            Console.WriteLine("DXVA H.264 decoder created for 1920x1080");
        }
        using (DShowPlayer player = new DShowPlayer(false, false, new DXVAScheduleHelper()))
        {
            player.setSource(info, true, true);
            Console.WriteLine("player given a source: video " + player.hasVideo() + ", audio " + player.hasAudio());
        }

        capture.Dispose();
        // The file size is read only once the capture no longer reports a device controller.
        WaitFor(capture, () => !capture.HasDeviceController());
        Console.WriteLine("capture disposed; " + output + " holds " + new FileInfo(output).Length + " bytes");
    }

    static void RunText(string xamlFile)
    {
        BaseTextProperty property = new BaseTextProperty();
        property.serializedBlocks = File.ReadAllText(xamlFile);
        property.width = property.height = 480;
        property.resolutionWidth = property.resolutionHeight = 480;
        // int.MaxValue shows every laid-out piece.
        property.textDispCount = int.MaxValue;
        SourceText text = new SourceText();
        text.setProperty(property);
        text.initMediaInfo();
        DrawSchedule schedule = new DrawSchedule();
        schedule.isStrictMode = true;
        text.OnCreateInstanceResource(schedule, new AudioSetting());
        // Polls every millisecond with no timeout until the resources are ready.
        while (!text.isResourceReady(schedule))
        {
            Thread.Sleep(1);
        }
        text.onPreDraw(schedule);
        TargetTexture target = new TargetTexture(property.width, property.height);
        // If the element is not ready, nothing is drawn and the count below is 0.
        if (text.isReadyToDraw(schedule))
        {
            text.OnDraw(target, schedule);
        }
        int drawn = 0;
        // The target keeps 4 bytes a pixel. This counts pixels whose fourth byte is nonzero: for
        // 480x480 that is 230400 of 921600 bytes checked.
        for (int i = 3; i < target.Pixels.Length; i += 4)
        {
            drawn += target.Pixels[i] != 0 ? 1 : 0;
        }
        Console.WriteLine(text.Info.Name + " drew " + drawn + " of " + target.Width * target.Height + " pixels");
        SourceText copy = (SourceText)text.deepCopy();
        Console.WriteLine("copied: " + copy.Info.Name);
        text.OnClearInstanceResource();
        text.Dispose();
    }
}
