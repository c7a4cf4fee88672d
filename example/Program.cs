/*
 * Drives the static client through one session: Init registers a disconnect callback, Login yields
 * the id that every later call takes, and the channel names, the day's record search and the
 * download follow in that order. Cleanup runs in finally on every path, including the early return
 * of exit code 1 after a failed login; a full run returns 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using SdkWrapper;
using SdkWrapper.Dahua;

// Logs into a device, prints its serial number and channel names, lists channel 0's recordings on
// one day and downloads the first of them into the current folder.
// Usage: dotnet run --project example -- <address> <port> <user> <password> <yyyy-MM-dd>
var day = DateTime.ParseExact(args[4], "yyyy-MM-dd", CultureInfo.InvariantCulture);
// Held in a local so that GC.KeepAlive in finally keeps the delegate given to native code
// reachable until after Cleanup.
FDisConnect onDisconnect = (loginId, ipAddress, port, dwUser) => Console.WriteLine($"Disconnected from {ipAddress}:{port}");
DhClient.Init(onDisconnect);
try
{
    NetDeviceInfo netDeviceInfo;
    int loginId;
    try
    {
        loginId = DhClient.Login(args[0], ushort.Parse(args[1]), args[2], args[3], out netDeviceInfo);
    }
    catch (JalteVikSdkWrapperException exception)
    {
        Console.Error.WriteLine($"Login failed: {exception.Message}");
        return 1;
    }
    Console.WriteLine($"Serial number: {netDeviceInfo.SerialNumber}");

    // Room for 16 names of 32 bytes each; name n starts at byte n * 32, so channel 2 starts at
    // byte 64.
    var names = new byte[16 * 32];
    int count;
    DhClient.QueryChannelName(loginId, names, out count);
    for (var channel = 0; channel < count; channel++)
    {
        // Each slot is NUL-padded ASCII, and Split('\0')[0] keeps the text before the first NUL,
        // so "Channel 2\0\0..." prints as "Channel 2".
        Console.WriteLine($"Channel {channel}: {Encoding.ASCII.GetString(names, channel * 32, 32).Split('\0')[0]}");
    }

    // Searches channel 0 for any record type, from midnight of the day to midnight of the next.
    var findFileId = DhClient.FindFile(loginId, 0, RecordFileTypes.All, IntPtr.Zero, ToNetTime(day), ToNetTime(day.AddDays(1)));
    var files = new List<DhNetRecordFileInfo>();
    DhNetRecordFileInfo file;
    while (DhClient.FindNextFile(findFileId, out file))
    {
        files.Add(file);
        Console.WriteLine($"Recording {file.FileName}, {file.StartTime.Hour:00}:{file.StartTime.Minute:00}-{file.EndTime.Hour:00}:{file.EndTime.Minute:00}, {file.Size} KB");
    }
    // FindNextFile has returned false after the last result, and FindClose then releases the
    // search handle.
    DhClient.FindClose(findFileId);

    if (files.Count > 0)
    {
        // Keeps only the name part of the device's path, so the download lands in the current
        // folder.
        var path = Path.GetFileName(files[0].FileName);
        using (var finished = new ManualResetEventSlim())
        {
            FDownloadPosCallBack onPosition = (handle, totalSize, downloadSize, userData) =>
            {
                // A downloadSize of uint.MaxValue ends the download and releases the Wait below,
                // which blocks the main thread until then.
                if (downloadSize == uint.MaxValue)
                {
                    finished.Set();
                }
            };
            var download = DhClient.DownloadByRecordFile(loginId, files[0], path, onPosition);
            finished.Wait();
            DhClient.StopDownload(download);
            // Keeps the progress delegate reachable until after StopDownload.
            GC.KeepAlive(onPosition);
        }
        Console.WriteLine($"Downloaded {path} ({new FileInfo(path).Length} bytes)");
    }

    DhClient.Logout(loginId);
    return 0;
}
finally
{
    DhClient.Cleanup();
    GC.KeepAlive(onDisconnect);
}

// Sets only the date fields, leaving hour, minute and second at 0, which is midnight.
static NetTime ToNetTime(DateTime time) => new NetTime { Year = (uint)time.Year, Month = (uint)time.Month, Day = (uint)time.Day };
