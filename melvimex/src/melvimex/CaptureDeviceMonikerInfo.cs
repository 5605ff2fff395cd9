/*
 * Plain holder of three public strings describing one capture device.
 */
namespace melvimex
{
    public class CaptureDeviceMonikerInfo
    {
        public string FriendlyName;
        public string Description;
        public string DevicePath;
    }
}
