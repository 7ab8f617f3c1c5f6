// Stand-in for the OEM's TsDotNetLib (not part of this project): commands to the OEM services over named pipes
// and window messages to other programs.
// Pipe framing, as the plug-ins parse replies: one leading byte (here the count of values), then for each value
// a 4-byte little-endian length and the value's bytes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace TsDotNetLib
{
    public static class IPCMethods
    {
        /// <summary>Hosted-network commands of the admin agent.</summary>
        public enum Command : uint
        {
            CommandLUIDSWNpcInfo = 30,
            CommandLUIDSWdevices = 31,
            CommandLUIDSWstatus = 32,
            CommandLUIDWConnect = 33,
            CommandSetHostedNetWork = 34
        }

        // Window messages that the host hands to the plug-ins (WM_APP = 0x8000).
        public const uint UICMD_RADIO_STATUS_CHANGE = 0x8005;
        public const uint UICMD_HOSTED_NETWORK_IS_HIDDEN = 0x800B;
        public const uint UICMD_NETWORK_CONNECTION_CONNECTIVITY_CHANGED = 0x800C;
        public const uint UICMD_HOSTED_NETWORK_STATUS_CHANGE = 0x800D;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        public static void SendCommandByNamedPipe(NamedPipeClientStream pipe, uint command, params object[] args)
        {
            using (MemoryStream data = new MemoryStream())
            {
                data.WriteByte((byte)(args.Length + 1));
                WriteValue(data, BitConverter.GetBytes(command));
                foreach (object arg in args)
                {
                    WriteValue(data, ToBytes(arg));
                }
                pipe.Write(data.ToArray(), 0, (int)data.Length);
                pipe.Flush();
            }
        }

        private static void WriteValue(Stream data, byte[] value)
        {
            data.Write(BitConverter.GetBytes(value.Length), 0, 4);
            data.Write(value, 0, value.Length);
        }

        private static byte[] ToBytes(object arg)
        {
            switch (arg)
            {
                case int i: return BitConverter.GetBytes(i);
                case uint u: return BitConverter.GetBytes(u);
                case long l: return BitConverter.GetBytes(l);
                case bool b: return BitConverter.GetBytes(b);
                case Guid g: return g.ToByteArray();
                case string s: return Encoding.Unicode.GetBytes(s);
                default: throw new ArgumentException("Cannot send a value of type " + arg?.GetType());
            }
        }

        /// <summary>Posts msg to the window found by class and/or title; false when there is no such window.</summary>
        public static bool SendCommandByWindowMessage(string className, string windowName, uint msg, uint wParam, int lParam)
        {
            IntPtr hwnd = FindWindow(className, windowName);
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }
            return PostMessage(hwnd, msg, (IntPtr)wParam, (IntPtr)lParam);
        }

        public static T BytesToStruct<T>(byte[] bytes) where T : struct
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
