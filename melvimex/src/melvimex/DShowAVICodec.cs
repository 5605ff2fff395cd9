/*
 * Wraps a named codec entry whose native filter is held in filterPtr as a boxed IntPtr, and
 * releases that filter through the dispose pattern. ToString returns the name. Both Dispose paths
 * end in ReleaseFilter. The disposing path calls it directly, and the non-disposing path goes
 * through FinalizeCodec, which calls Dispose again with true.
 */
using Microsoft.VisualC;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace melvimex
{
    public partial class DShowAVICodec : IDisposable
    {
        public string name;
        public DShowAVICodecConfigType configType;
        public ValueType filterPtr;

        /// <summary>
        /// Releases the native filter that filterPtr holds, if any, and clears it.
        /// </summary>
        private unsafe void ReleaseFilter()
        {
            if (this.filterPtr is IntPtr filter && filter != IntPtr.Zero)
            {
                Module1.cge(filter.ToPointer());
            }
            this.filterPtr = null;
        }

        private void FinalizeCodec()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return this.name;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseFilter();
            }
            else
            {
                this.FinalizeCodec();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
