/*
 * Implements IEncoder by declaring all five members abstract, so a concrete subclass supplies
 * begin, both writes, end and the input colour format.
 */
namespace melvimex
{
    public abstract class DShowEncoder : IEncoder
    {
        public abstract void begin(string output_path, int src_width, int src_height, double src_fps, int src_num_channel, int src_freq);

        public abstract void writeVideo(SystemMemorySurface surface, long sample_time);

        public abstract int writeAudio(AudioPacket packet, int write_data_count, long time_stamp);

        public abstract void end();

        public abstract ColorFmt getInputVideoColorFormat();
    }
}
