namespace melvimex
{
    /// <summary>
    /// A capture device's output mode; DShowCapture maps each to the code its transport takes.
    /// </summary>
    public enum CaptureDeviceMode
    {
        RTSP_VIDEO_OUTPUT_MODE,
        CAM_VIDEO_OUTPUT_MODE,
        SCREEN_VIDEO_OUTPUT_MODE,
        AUDIO_OUTPUT_MODE,
        VIDEO_AUDIO_OUTPUT_MODE,
        CAM_AND_AUDIO_OUTPUT_MODE,
        SCREEN_AND_AUDIO_OUTPUT_MODE,
        CAM_VID_AND_AUDIO_OUTPUT_MODE,
        I420_VIDEO_OUTPUT_MODE,
        I420_AND_AUDIO_OUTPUT_MODE,
        MVC_STEREO_VID_OUTPUT_MODE,
        SIDE_BY_SIDE_STEREO_VID_OUTPUT_MODE,
        VIDEO_OVERUNDER_AUDIO_OUTPUT_MODE,
        VIDEO_COLCOD_AUDIO_OUTPUT_MODE
    }
}
