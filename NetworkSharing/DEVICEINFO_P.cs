using TsDotNetLib;

namespace NetworkSharing
{
    /// <summary>
    /// A network device with its place in the device list (lower first)
    /// </summary>
    public struct DEVICEINFO_P
    {
        public DEVICEINFO deviceinfo;
        public int priority;
    }
}
