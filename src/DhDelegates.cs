using System;

namespace SdkWrapper.Dahua
{
    /// <summary>
    /// Called when the library loses a login's connection, with that login and the address it had.
    /// </summary>
    public delegate void FDisConnect(int loginId, string ipAddress, int port, IntPtr dwUser);

    /// <summary>
    /// Reports the outcome of StartLogin: online is true and error 0 when the login succeeded.
    /// </summary>
    public delegate void FHaveLogin(int loginId, string ipAddress, int port, bool online, NetDeviceInfo netDeviceInfo, int error, IntPtr dwUser, IntPtr reserved);

    /// <summary>
    /// Reports one device found by StartSearchDevices.
    /// </summary>
    public delegate void FSearchDevices(DeviceNetInfoEx deviceNetInfoEx, IntPtr userData);

    /// <summary>
    /// Hands over one block of stream data, live or played back; buffer is valid only during the
    /// call.
    /// </summary>
    public delegate void FRealDataCallBack(int playId, uint dataType, IntPtr buffer, uint bufferSize, IntPtr dwUser);

    /// <summary>
    /// Reports download or playback progress; a downloadSize of uint.MaxValue (-1) ends a download.
    /// </summary>
    public delegate void FDownloadPosCallBack(int handle, uint totalSize, uint downloadSize, IntPtr userData);

    /// <summary>
    /// Reports DownloadByTime progress with the index and record info of the file being written.
    /// </summary>
    public delegate void FTimeDownloadPosCallBack(int handle, uint totalSize, uint downloadSize, int index, DhNetRecordFileInfo recordFileInfo, IntPtr userData);

    /// <summary>
    /// Receives an alarm message from a listening login.
    /// </summary>
    public delegate bool FMessCallBack(int command, int loginId, IntPtr buffer, uint bufferLength, string ipAddress, int port, IntPtr dwUser);
}
