/*
 * Owns one native decoder object built from a width, a height and a per-frame time value, and
 * frees it through the dispose pattern. The constructor obtains 296 bytes from Module1.cfo and
 * builds the decoder there with Module1.cfn. If that call throws, the memory is passed to
 * Module1.cge. A null from Module1.cfo leaves nativeDecoder null, and Dispose then skips it.
 */
using System;
using System.Runtime.InteropServices;

namespace melvimex
{
    public partial class DXVADecoderH264Managed : IDisposable
    {
        private unsafe kh* nativeDecoder;

        public unsafe DXVADecoderH264Managed(int w, int h, long one_frame_time)
        {
            kh* decoder;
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
                    Module1.cge(memory);
                }
            }
            this.nativeDecoder = decoder;
        }

        /// <summary>
        /// Same effect as the public Dispose: releases the decoder and suppresses finalization.
        /// </summary>
        private void DisposeDecoder()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the native decoder and nulls the pointer, so a second call does nothing.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            kh* decoder = this.nativeDecoder;
            if (decoder != null)
            {
                Module1.cge(decoder);
                this.nativeDecoder = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
