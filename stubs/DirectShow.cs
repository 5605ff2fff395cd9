// Stand-in for Windows' DirectShow capture: the machine's installed capture devices, their
// transport controls, and the capture graph that runs them. Not DirectShow: each device fills its
// own samples, and a running graph hands a few of them to its callback and appends them to its
// output file.
using System;
using System.Collections.Generic;
using System.IO;
using melvimex;

namespace DirectShow
{
    /// <summary>
    /// A device's transport (the deck of a camcorder or VCR).
    /// </summary>
    public class TransportControl
    {
        /// <summary>The last mode put to the transport; 0 before any.</summary>
        public int Mode;
    }

    public class CaptureDevice
    {
        public Guid Category;
        public string FriendlyName;
        public string Description;
        public string DevicePath;
        /// <summary>Null for a device without a transport.</summary>
        public TransportControl Transport;
        public int Width;
        public int Height;
        public double Fps;
        public ColorFmt Format;
        public int Channels;
        public int Frequency;

        /// <summary>
        /// Sample number index: one frame of the video format, or 10 ms of 16-bit audio.
        /// </summary>
        public byte[] FillSample(int index)
        {
            int size;
            if (Category == CaptureDevices.VideoInputDeviceCategory)
            {
                size = Format == ColorFmt.ARGB32 ? Width * Height * 4 : Width * Height * 3 / 2;
            }
            else
            {
                size = Frequency / 100 * Channels * 2;
            }
            byte[] sample = new byte[size];
            for (int i = 0; i < size; i++)
            {
                sample[i] = (byte)(i * 7 + index * 13 + FriendlyName.Length);
            }
            return sample;
        }
    }

    public static class CaptureDevices
    {
        public static readonly Guid VideoInputDeviceCategory = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
        public static readonly Guid AudioInputDeviceCategory = new Guid("33D9A762-90C8-11D0-BD43-00A0C911CE86");

        /// <summary>
        /// The installed devices: a DV camcorder with a transport and a microphone, unless a
        /// caller puts others here.
        /// </summary>
        public static List<CaptureDevice> Installed = new List<CaptureDevice>
        {
            new CaptureDevice
            {
                Category = VideoInputDeviceCategory,
                FriendlyName = "DV Camcorder",
                Description = "DV camcorder on IEEE 1394",
                DevicePath = @"\\?\avc#dv_camcorder#0001#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global",
                Transport = new TransportControl(),
                Width = 720,
                Height = 480,
                Fps = 29.97,
                Format = ColorFmt.YV12
            },
            new CaptureDevice
            {
                Category = AudioInputDeviceCategory,
                FriendlyName = "Microphone",
                Description = "Microphone input",
                DevicePath = @"\\?\hdaudio#func_01#0001#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\microphone",
                Channels = 2,
                Frequency = 48000
            }
        };
    }

    /// <summary>
    /// A capture graph from a video device, an optional audio device and an optional output file.
    /// </summary>
    public class CaptureGraph
    {
        public const int SamplesPerRun = 3;
        readonly CaptureDevice[] devices;
        readonly string outputFile;
        readonly Action<CaptureDevice, byte[]> sampleCallback;
        FileStream output;

        public CaptureGraph(CaptureDevice video, CaptureDevice audio, string outputFile, Action<CaptureDevice, byte[]> sampleCallback)
        {
            devices = audio == null ? new[] { video } : new[] { video, audio };
            this.outputFile = outputFile;
            this.sampleCallback = sampleCallback;
        }

        /// <summary>
        /// Opens the output file anew, then has each device deliver SamplesPerRun samples, in turn,
        /// to the callback and to the file. The file stays open until Stop.
        /// </summary>
        public void Run()
        {
            if (outputFile != null)
            {
                output = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            for (int index = 0; index < SamplesPerRun; index++)
            {
                foreach (CaptureDevice device in devices)
                {
                    byte[] sample = device.FillSample(index);
                    sampleCallback(device, sample);
                    if (output != null)
                    {
                        output.Write(sample, 0, sample.Length);
                        output.Flush();
                    }
                }
            }
        }

        public void Stop()
        {
            if (output != null)
            {
                output.Dispose();
                output = null;
            }
        }
    }
}
