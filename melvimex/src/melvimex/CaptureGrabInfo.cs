namespace melvimex
{
    /// <summary>
    /// What a capture has analysed of its streams, as DShowEncoder.begin takes it.
    /// </summary>
    public struct CaptureGrabInfo
    {
        public int width;
        public int height;
        public double fps;
        public int num_channel;
        public int freq;
    }
}
