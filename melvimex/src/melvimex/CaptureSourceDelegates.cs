/*
 * Callback signatures a capture source raises: streams analysed, video or audio data rendered, and
 * a new resolution.
 */
namespace melvimex
{
    public delegate void CaptureSourceOnAnalyzed(bool isVideo, bool isAudio);

    public delegate void CaptureSourceOnRenderedVideoData();

    public delegate void CaptureSourceOnRenderedAudioData();

    public delegate void CaptureSourceOnResolutionChanged(int width, int height);
}
