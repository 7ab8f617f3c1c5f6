// Stand-in for the OEM's TsDotNetLib (not part of this project): the ids and records that the plug-ins share
// with the OEM services.
using System;
using System.Runtime.InteropServices;

namespace TsDotNetLib
{
    /// <summary>Actions of the QA service.</summary>
    public enum IPCAction
    {
        InvokePlugin = 12,
        LaunchProcess = 0x11
    }

    /// <summary>Message ids that a process started by the QA service reports with.</summary>
    public enum NotificatorMsgID
    {
        NID_SWITCHLOCK_CHANGE = 0x72
    }

    public enum RadioClass
    {
        WLAN = 1,
        CellularData = 2
    }

    public static class PInvoke
    {
        /// <summary>NDIS_PHYSICAL_MEDIUM values.</summary>
        public enum PhysicalMediumType : uint
        {
            NdisPhysicalMediumWirelessWan = 8,
            NdisPhysicalMediumNative802_11 = 9,
            NdisPhysicalMediumBluetooth = 10,
            NdisPhysicalMedium802_3 = 14
        }

        public enum RadioType
        {
            WLAN = 1
        }
    }

    public enum HostedNetworkStatus
    {
        hostednetwork_enable = 1
    }

    /// <summary>One network adapter as the admin agent reports it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEVICEINFO
    {
        public Guid devGuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string devName;
        public uint MediaType;
        public uint PhysicalMediumType;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsVirtual;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsInternetAvailable;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsShareEnalbe;
    }

    /// <summary>A key and its value, for list controls that show one and yield the other.</summary>
    public class KVWrapper<K, V>
    {
        public KVWrapper(K key, V value)
        {
            Key = key;
            Value = value;
        }

        public K Key { get; }

        public V Value { get; }
    }
}
