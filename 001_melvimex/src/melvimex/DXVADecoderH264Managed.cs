using System;

namespace melvimex
{
    public partial class DXVADecoderH264Managed : IDisposable
    {
        private unsafe kh* nativeDecoder;

        public unsafe DXVADecoderH264Managed(int w, int h, long one_frame_time)
        {
            kh* decoder;
            // Allocates 296 bytes and constructs the decoder in place from w, h and
            // one_frame_time. If construction throws, the finally block frees the memory. A failed
            // allocation leaves nativeDecoder null.
            kh* memory = (kh*)Module1.cfo(296u);
            bool constructed = false;
            try
            {
                if (memory != null)
                {
                    decoder = Module1.cfn(memory, w, h, one_frame_time);
                    constructed = true;
                }
                else
                {
                    decoder = null;
                    constructed = true;
                }
            }
            finally
            {
                if (!constructed)
                {
                    Module1.cge((void*)memory);
                }
            }
            this.nativeDecoder = decoder;
        }

        private void DisposeDecoder()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
