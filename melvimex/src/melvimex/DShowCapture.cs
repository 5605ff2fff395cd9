/*
 * Wraps a native capture object. The constructor builds it and fetches the video and audio device
 * name lists. Later commands run on thread-pool workers that touch the native object only while
 * holding syncRoot. Before queuing, the calling thread sets shared fields such as pendingCommand
 * or outputFilePath and the isWorkerQueued flag; the worker reads them under the lock and clears
 * the flag. Disposal clears the name lists and queues ReleaseNativeWorker, which nulls
 * nativeCapture and then syncRoot, after which the lock helpers do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace melvimex
{
    public sealed partial class DShowCapture : IDisposable
    {
        /// <summary>
        /// Monitor lock shared by callers and workers. Only ReleaseNativeWorker sets it to null,
        /// and every lock and unlock site checks it for null before calling Monitor.
        /// </summary>
        private object syncRoot;
        /// <summary>
        /// Set once by the constructor. It is null when Module1.cfo returned no memory, or after
        /// ReleaseNativeWorker has run, and most members test it before calling into Module1.
        /// </summary>
        private unsafe cf* nativeCapture;
        /// <summary>
        /// Lists returned by the native side in the constructor. The
        /// ConnectedVideo/AudioDevicesNameList properties return them as they are, and
        /// ReleaseResources clears them and sets the fields to null.
        /// </summary>
        private SortedList<string, string> videoDeviceNames;
        private SortedList<string, string> audioDeviceNames;
        /// <summary>
        /// Set to true just before a worker is queued, and set back to false by that worker while
        /// it holds the lock. While it is true, TransferDeviceCommand queues nothing.
        /// </summary>
        private bool isWorkerQueued;
        /// <summary>
        /// Written by TransferDeviceCommand just before queuing. TransferCommandWorker reads it as
        /// the key into modeCodes.
        /// </summary>
        private CaptureDeviceMode pendingCommand;
        /// <summary>
        /// Device names chosen by the caller. WriteDeviceToFile sends both to the native object,
        /// and CancelWriting sends only the video name, with null for audio.
        /// </summary>
        public string choosedVideoDevice;
        public string choosedAudioDevice;
        /// <summary>
        /// Path read by ApplyOutputFileWorker. WriteDeviceToFile sets it to the caller's path, and
        /// CancelWriting sets it to null.
        /// </summary>
        public string outputFilePath;
        private CaptureSourceOnAnalyzed analyzedHandler;
        /// <summary>
        /// Per-stream flags that only OnAnalyzedGrabInfo sets to true. The constructor and
        /// ApplyOutputFileWorker set them back to false.
        /// </summary>
        public bool analyzedVideo;
        public bool analyzedAudio;
        private CaptureSourceOnRenderedVideoData renderedVideoHandler;
        private CaptureSourceOnRenderedAudioData renderedAudioHandler;
        private CaptureSourceOnResolutionChanged resolutionChangedHandler;
        /// <summary>
        /// Built once when the type is first used. It maps each listed CaptureDeviceMode to the int
        /// code TransferCommandWorker sends. A mode that is not in the table makes the indexer
        /// throw KeyNotFoundException inside the worker.
        /// </summary>
        private static SortedList<CaptureDeviceMode, int> modeCodes = CreateModeCodeTable();

        /// <summary>
        /// Fourteen entries. The code for CAM_VIDEO_OUTPUT_MODE, 0x10c8, is the same literal that
        /// ApplyOutputFileWorker sends after changing the output path.
        /// </summary>
        private static SortedList<CaptureDeviceMode, int> CreateModeCodeTable()
        {
            SortedList<CaptureDeviceMode, int> list = new SortedList<CaptureDeviceMode, int>();
            list.Add(CaptureDeviceMode.RTSP_VIDEO_OUTPUT_MODE, 0x11f4);
            list.Add(CaptureDeviceMode.CAM_VIDEO_OUTPUT_MODE, 0x10c8);
            list.Add(CaptureDeviceMode.SCREEN_VIDEO_OUTPUT_MODE, 0x10c9);
            list.Add(CaptureDeviceMode.AUDIO_OUTPUT_MODE, 0x10ca);
            list.Add(CaptureDeviceMode.VIDEO_AUDIO_OUTPUT_MODE, 0x10cc);
            list.Add(CaptureDeviceMode.CAM_AND_AUDIO_OUTPUT_MODE, 0x10cd);
            list.Add(CaptureDeviceMode.SCREEN_AND_AUDIO_OUTPUT_MODE, 0x10ce);
            list.Add(CaptureDeviceMode.CAM_VID_AND_AUDIO_OUTPUT_MODE, 0x1328);
            list.Add(CaptureDeviceMode.I420_VIDEO_OUTPUT_MODE, 0x10d0);
            list.Add(CaptureDeviceMode.I420_AND_AUDIO_OUTPUT_MODE, 0x1329);
            list.Add(CaptureDeviceMode.MVC_STEREO_VID_OUTPUT_MODE, 0x13a5);
            list.Add(CaptureDeviceMode.SIDE_BY_SIDE_STEREO_VID_OUTPUT_MODE, 0x13a6);
            list.Add(CaptureDeviceMode.VIDEO_OVERUNDER_AUDIO_OUTPUT_MODE, 0x13a7);
            list.Add(CaptureDeviceMode.VIDEO_COLCOD_AUDIO_OUTPUT_MODE, 0x13a8);
            return list;
        }

        /// <summary>
        /// Worker queued by WriteDeviceToFile and CancelWriting. Under syncRoot it passes
        /// outputFilePath to the native object, calls Module1.cfg, and sends code 0x10c8, in that
        /// order. It then resets both analyzed flags, so OnAnalyzed is raised again only after both
        /// streams report anew. isWorkerQueued is cleared even when nativeCapture is null.
        /// </summary>
        private static unsafe void ApplyOutputFileWorker(object state)
        {
            DShowCapture capture = state as DShowCapture;
            if (capture != null)
            {
                try
                {
                    capture.EnterLock();
                    cf* native = capture.nativeCapture;
                    if (native != null)
                    {
                        Module1.cfn(native, capture.outputFilePath);
                        Module1.cfg(capture.nativeCapture);
                        Module1.cfn(capture.nativeCapture, 0x10c8);
                        capture.analyzedVideo = false;
                        capture.analyzedAudio = false;
                    }
                    capture.isWorkerQueued = false;
                }
                finally
                {
                    // Same pattern as unLock: the Monitor.Exit is skipped when syncRoot is null.
                    // Each worker and locked method ends with this block.
                    object lockObject = capture.syncRoot;
                    if (lockObject != null)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
            }
        }

        /// <summary>
        /// Thread-pool worker queued by TransferDeviceCommand. Under the same lock it puts the
        /// video device's transport into the code the table maps pendingCommand to.
        /// </summary>
        private static unsafe void TransferCommandWorker(object state)
        {
            DShowCapture capture = state as DShowCapture;
            if (capture != null)
            {
                try
                {
                    capture.EnterLock();
                    cf* native = capture.nativeCapture;
                    if (native != null)
                    {
                        // Example: a pendingCommand of AUDIO_OUTPUT_MODE looks up 0x10ca and
                        // passes that int to the native object.
                        Module1.cfn(native, modeCodes[capture.pendingCommand]);
                    }
                    capture.isWorkerQueued = false;
                }
                finally
                {
                    object lockObject = capture.syncRoot;
                    if (lockObject != null)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
            }
        }

        /// <summary>
        /// Worker queued by ReleaseResources. Under the lock it sends the value 1 to the native
        /// object and sets nativeCapture to null, so any worker that runs afterwards finds no
        /// native object and skips its calls.
        /// </summary>
        private static unsafe void ReleaseNativeWorker(object state)
        {
            DShowCapture capture = state as DShowCapture;
            if (capture != null)
            {
                try
                {
                    capture.EnterLock();
                    cf* native = capture.nativeCapture;
                    if (native != null)
                    {
                        Module1.cfn(native, 1u);
                        capture.nativeCapture = null;
                    }
                    capture.isWorkerQueued = false;
                }
                finally
                {
                    object lockObject = capture.syncRoot;
                    if (lockObject != null)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
                // Done only after the finally block, because that block needs the non-null lock
                // object to exit the monitor. From here on, EnterLock and unLock are no-ops.
                capture.syncRoot = null;
            }
        }

        /// <summary>
        /// Creates syncRoot first so the lock helpers have an object. The native object is then
        /// built in 104 bytes from Module1.cfo, by the Module1.cfn overload that takes that memory
        /// and this instance.
        /// </summary>
        public unsafe DShowCapture()
        {
            this.syncRoot = new object();
            cf* native;
            cf* memory = (cf*)Module1.cfo(104u);
            // Stays false only if the Module1.cfn call throws. In that case the finally block
            // passes the memory to Module1.cge before the exception propagates.
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    native = Module1.cfn(memory, this);
                    constructed = true;
                }
                else
                {
                    // With no memory, nativeCapture stays null, yet the name lists below are still
                    // requested with a null native pointer.
                    native = null;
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
            this.nativeCapture = native;
            // Video names are requested with Module1.bub and audio names with Module1.brl. The
            // audio call reads nativeCapture, which was just set to the same pointer.
            this.videoDeviceNames = Module1.cfn(native, Module1.bub);
            this.audioDeviceNames = Module1.cfn(this.nativeCapture, Module1.brl);
            this.isWorkerQueued = false;
            this.analyzedVideo = false;
            this.analyzedAudio = false;
        }

        /// <summary>
        /// Drops the name lists at once but releases the native object asynchronously.
        /// ReleaseNativeWorker is queued even if another worker is pending; it waits on syncRoot,
        /// so a worker already holding the lock finishes first. The release may still be in
        /// progress after Dispose returns.
        /// </summary>
        private unsafe void ReleaseResources()
        {
            SortedList<string, string> videoNames = this.videoDeviceNames;
            if (videoNames != null)
            {
                videoNames.Clear();
            }
            this.videoDeviceNames = null;
            SortedList<string, string> audioNames = this.audioDeviceNames;
            if (audioNames != null)
            {
                audioNames.Clear();
            }
            this.audioDeviceNames = null;
            if (this.nativeCapture != null)
            {
                WaitCallback callBack = new WaitCallback(DShowCapture.ReleaseNativeWorker);
                this.isWorkerQueued = true;
                ThreadPool.QueueUserWorkItem(callBack, this);
            }
        }

        /// <summary>
        /// Pairs with unLock. Both read syncRoot on each call and skip the Monitor call once
        /// ReleaseNativeWorker has set it to null.
        /// </summary>
        public void EnterLock()
        {
            object lockObject = this.syncRoot;
            if (lockObject != null)
            {
                Monitor.Enter(lockObject);
            }
        }

        public void unLock()
        {
            object lockObject = this.syncRoot;
            if (lockObject != null)
            {
                Monitor.Exit(lockObject);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool HasInterfaceToDevices()
        {
            // True when the native side reported at least one video device. Audio devices are not
            // counted.
            return this.videoDeviceNames.Count > 0;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, so changes made by a caller are visible
        /// here. It returns null after Dispose.
        /// </summary>
        public SortedList<string, string> ConnectedVideoDevicesNameList
        {
            get
            {
                return this.videoDeviceNames;
            }
        }

        public SortedList<string, string> ConnectedAudioDevicesNameList
        {
            get
            {
                return this.audioDeviceNames;
            }
        }

        /// <summary>
        /// Returns at once. While an earlier worker is still pending, the new command is dropped
        /// rather than queued. The flag and the command are set before QueueUserWorkItem, so the
        /// worker reads the command given here.
        /// </summary>
        public void TransferDeviceCommand(CaptureDeviceMode cmd)
        {
            if (!this.isWorkerQueued)
            {
                WaitCallback callBack = new WaitCallback(DShowCapture.TransferCommandWorker);
                this.isWorkerQueued = true;
                this.pendingCommand = cmd;
                ThreadPool.QueueUserWorkItem(callBack, this);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool HasDeviceController()
        {
            cf* native = this.nativeCapture;
            if (native != null)
            {
                // Any nonzero value counts as having a controller.
                return native->hasTransport != 0;
            }
            return false;
        }

        /// <summary>
        /// Under the lock, sends the chosen video and audio names to the native object, then queues
        /// ApplyOutputFileWorker for file_path. Debug.Assert is compiled out of release builds, so
        /// there a null nativeCapture makes the call do nothing.
        /// </summary>
        public unsafe void WriteDeviceToFile(string file_path)
        {
            Debug.Assert(this.nativeCapture != null);
            try
            {
                this.EnterLock();
                cf* native = this.nativeCapture;
                if (native != null)
                {
                    Module1.cfn(native, this.choosedVideoDevice, this.choosedAudioDevice);
                    WaitCallback callBack = new WaitCallback(DShowCapture.ApplyOutputFileWorker);
                    this.isWorkerQueued = true;
                    // Set while this method still holds syncRoot. The worker's EnterLock waits
                    // until the finally below exits, so the worker reads this path and not an
                    // older one.
                    this.outputFilePath = file_path;
                    ThreadPool.QueueUserWorkItem(callBack, this);
                }
            }
            finally
            {
                object lockObject = this.syncRoot;
                if (lockObject != null)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        public unsafe void WriteFileToDevice(string file_path)
        {
        }

        /// <summary>
        /// Under the lock, sends the video name with a null audio name. After releasing the lock,
        /// it queues ApplyOutputFileWorker with a null path, so the worker passes null to the
        /// native object.
        /// </summary>
        public unsafe void CancelWriting()
        {
            Debug.Assert(this.nativeCapture != null);
            if (this.nativeCapture != null)
            {
                try
                {
                    this.EnterLock();
                    cf* native = this.nativeCapture;
                    if (native != null)
                    {
                        Module1.cfn(native, this.choosedVideoDevice, null);
                    }
                }
                finally
                {
                    object lockObject = this.syncRoot;
                    if (lockObject != null)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
                WaitCallback callBack = new WaitCallback(DShowCapture.ApplyOutputFileWorker);
                this.isWorkerQueued = true;
                this.outputFilePath = null;
                ThreadPool.QueueUserWorkItem(callBack, this);
            }
        }

        /// <summary>
        /// The accessors are Synchronized, so subscribing and unsubscribing lock on this instance,
        /// not on syncRoot. The other three events follow the same pattern.
        /// </summary>
        public event CaptureSourceOnAnalyzed OnAnalyzed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.analyzedHandler = (CaptureSourceOnAnalyzed) Delegate.Combine(this.analyzedHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.analyzedHandler = (CaptureSourceOnAnalyzed) Delegate.Remove(this.analyzedHandler, value);
            }
        }

        [SpecialName]
        protected void raise_OnAnalyzed([MarshalAs(UnmanagedType.U1)] bool isVideo, [MarshalAs(UnmanagedType.U1)] bool isAudio)
        {
            // Copying the delegate to a local first means that a handler removed on another thread
            // between the null check and the call cannot leave a null to invoke.
            CaptureSourceOnAnalyzed handler = this.analyzedHandler;
            if (handler != null)
            {
                handler(isVideo, isAudio);
            }
        }

        /// <summary>
        /// The flags only change to true here. The handler is raised with (true, true) once both
        /// are set, and again on every later call until ApplyOutputFileWorker resets them. Example:
        /// (true, false) raises nothing, then (false, true) raises, then (false, false) raises
        /// again.
        /// </summary>
        public void OnAnalyzedGrabInfo([MarshalAs(UnmanagedType.U1)] bool isVideo, [MarshalAs(UnmanagedType.U1)] bool isAudio)
        {
            if (isVideo)
            {
                this.analyzedVideo = true;
            }
            if (isAudio)
            {
                this.analyzedAudio = true;
            }
            if (this.analyzedVideo && this.analyzedAudio)
            {
                CaptureSourceOnAnalyzed handler = this.analyzedHandler;
                if (handler != null)
                {
                    handler(true, true);
                }
            }
        }

        /// <summary>
        /// Returns the Module1.cfp result boxed as ValueType, or null when there is no native
        /// object. Callers must test for null before unboxing.
        /// </summary>
        public unsafe ValueType GetGrabInfo()
        {
            cf* native = this.nativeCapture;
            if (native != null)
            {
                return Module1.cfp(native);
            }
            return null;
        }

        /// <summary>
        /// YV12 is the result when there is no native object; otherwise the value returned by
        /// Module1.cfn is used.
        /// </summary>
        public unsafe ColorFmt GetColorFmt()
        {
            ColorFmt yv = ColorFmt.YV12;
            cf* native = this.nativeCapture;
            if (native != null)
            {
                yv = Module1.cfn(native);
            }
            return yv;
        }

        public unsafe void SetOutputTexture(Texture texture)
        {
            Module1.cfn(this.nativeCapture, texture);
        }

        public event CaptureSourceOnRenderedVideoData OnRenderedVideoData
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.renderedVideoHandler = (CaptureSourceOnRenderedVideoData) Delegate.Combine(this.renderedVideoHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.renderedVideoHandler = (CaptureSourceOnRenderedVideoData) Delegate.Remove(this.renderedVideoHandler, value);
            }
        }

        [SpecialName]
        protected void raise_OnRenderedVideoData()
        {
            CaptureSourceOnRenderedVideoData handler = this.renderedVideoHandler;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Public way to raise OnRenderedVideoData with no arguments. OnRenderedSampleAudioData and
        /// OnResolutionChanged below have the same shape.
        /// </summary>
        public void OnRenderedSampleVideoData()
        {
            CaptureSourceOnRenderedVideoData handler = this.renderedVideoHandler;
            if (handler != null)
            {
                handler();
            }
        }

        public event CaptureSourceOnRenderedAudioData OnRenderedAudioData
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.renderedAudioHandler = (CaptureSourceOnRenderedAudioData) Delegate.Combine(this.renderedAudioHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.renderedAudioHandler = (CaptureSourceOnRenderedAudioData) Delegate.Remove(this.renderedAudioHandler, value);
            }
        }

        [SpecialName]
        protected void raise_OnRenderedAudioData()
        {
            CaptureSourceOnRenderedAudioData handler = this.renderedAudioHandler;
            if (handler != null)
            {
                handler();
            }
        }

        public void OnRenderedSampleAudioData()
        {
            CaptureSourceOnRenderedAudioData handler = this.renderedAudioHandler;
            if (handler != null)
            {
                handler();
            }
        }

        public event CaptureSourceOnResolutionChanged OnResolutionChangedEvt
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.resolutionChangedHandler = (CaptureSourceOnResolutionChanged) Delegate.Combine(this.resolutionChangedHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.resolutionChangedHandler = (CaptureSourceOnResolutionChanged) Delegate.Remove(this.resolutionChangedHandler, value);
            }
        }

        [SpecialName]
        protected void raise_OnResolutionChangedEvt(int width, int height)
        {
            CaptureSourceOnResolutionChanged handler = this.resolutionChangedHandler;
            if (handler != null)
            {
                handler(width, height);
            }
        }

        /// <summary>
        /// Forwards width and height unchanged to OnResolutionChangedEvt subscribers; nothing here
        /// stores them.
        /// </summary>
        public void OnResolutionChanged(int width, int height)
        {
            CaptureSourceOnResolutionChanged handler = this.resolutionChangedHandler;
            if (handler != null)
            {
                handler(width, height);
            }
        }

        /// <summary>
        /// Only the disposing path does any work. With false, nothing is released.
        /// </summary>
        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseResources();
            }
        }

        /// <summary>
        /// Finalization is suppressed once ReleaseResources returns, but the native teardown
        /// continues on the worker it queued.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
