using System.Runtime.InteropServices;

namespace SdkWrapper.Dahua
{
    /// <summary>
    /// Device information returned by Login (53 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetDeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
        public string SerialNumber;
        public byte AlarmInPortNum;
        public byte AlarmOutPortNum;
        public byte DiskNum;
        public byte DvrType;
        public byte ChanNum;
    }

    /// <summary>
    /// A date and time as the device keeps it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetTime
    {
        public uint Year;
        public uint Month;
        public uint Day;
        public uint Hour;
        public uint Minute;
        public uint Second;
    }

    /// <summary>
    /// One record file. The vendor's 196 bytes are kept; the fields after EndTime are not declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 196)]
    public struct DhNetRecordFileInfo
    {
        public uint Channel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string FileName;
        /// <summary>
        /// File length in KB.
        /// </summary>
        public uint Size;
        public NetTime StartTime;
        public NetTime EndTime;
    }

    /// <summary>
    /// Which days of a month have recordings: Flag[0] is day 1, 1 means recorded. The vendor's
    /// 96 bytes are kept; the reserved tail is not declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 96)]
    public struct NetRecordStatus
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Flag;
    }

    /// <summary>
    /// A device found on the network, and the settings ModifyDevice writes to it. The fields end
    /// with the account; the vendor's tail differs by version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DeviceNetInfoEx
    {
        public int IpVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Ip;
        public int Port;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string SubMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Gateway;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string Mac;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceType;
        public byte ManuFactory;
        public byte Definition;
        [MarshalAs(UnmanagedType.U1)]
        public bool DhcpEnabled;
        public byte Reserved1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 88)]
        public byte[] VerifyData;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
        public string SerialNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DevSoftVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DetailType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Vendor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string DevName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string PassWord;
    }

    /// <summary>
    /// The device's channel counts, type and vendor. The native side fills no more than Size
    /// bytes, so the constructor sets Size to this class's native size; the fields end with the
    /// vendor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class DhProductionDefinition
    {
        public uint Size;
        public int VideoInChannel;
        public int VideoOutChannel;
        public int RemoteDecChannel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DevType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Vendor;

        public DhProductionDefinition()
        {
            Size = (uint)Marshal.SizeOf(typeof(DhProductionDefinition));
        }
    }
}
