/*
 * Static helpers: a process-wide flag stored in Module1.asf, and a text report of the GPU vendor
 * and description taken from DrawingCaps.
 */
using System.Runtime.InteropServices;

namespace melvimex
{
    public class DXVAManagerManaged
    {
        public static bool isDXVAEnabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return Module1.asf;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                Module1.asf = value;
            }
        }

        /// <summary>
        /// Maps four known PCI vendor IDs to a name line and appends the description on its own
        /// line. Example: vendorId 0x10de with description X gives NVIDIA, newline, X, newline. Any
        /// other ID puts "unknown GPU vendor" first.
        /// </summary>
        public static string getGPUInfo()
        {
            string str;
            DrawingGPUInfo info = DrawingCaps.getGPUInfo();
            if (info.vendorId == 0x1002L)
            {
                str = "AMD\n";
            }
            else if (info.vendorId == 0x10de)
            {
                str = "NVIDIA\n";
            }
            else if (info.vendorId == 0x8086)
            {
                str = "Intel\n";
            }
            else if (info.vendorId == 0x1039L)
            {
                str = "SiS\n";
            }
            else
            {
                str = "unknown GPU vendor\n";
            }
            return (str + info.description + "\n");
        }
    }
}
