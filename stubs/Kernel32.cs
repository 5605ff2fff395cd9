// Stand-in for Win32's LoadLibrary. Not Windows: it loads nothing, and hands out one handle for
// each module file that exists, and none for a file that does not.
using System;
using System.Collections.Generic;
using System.IO;

namespace Win32
{
    public static class Kernel32
    {
        static readonly Dictionary<string, IntPtr> modules = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The module's handle, the same for every load of one file; IntPtr.Zero when the file
        /// does not exist.
        /// </summary>
        public static IntPtr LoadLibrary(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return IntPtr.Zero;
            }
            string path = Path.GetFullPath(fileName);
            lock (modules)
            {
                IntPtr handle;
                if (!modules.TryGetValue(path, out handle))
                {
                    handle = new IntPtr(0x10000000L + 0x10000L * (modules.Count + 1));
                    modules.Add(path, handle);
                }
                return handle;
            }
        }
    }
}
