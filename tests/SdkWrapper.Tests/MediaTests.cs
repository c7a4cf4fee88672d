/*
 * Tests live streaming, record search, downloads and playback on channel 1. Every data block
 * starts with an int32 frame number, and the tests use it to match the blocks that were delivered
 * against the bytes written to files and the positions that were reported. Callbacks are kept in
 * locals until the GC.KeepAlive calls at the end of each test, and stream handles are stopped
 * before those calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SdkWrapper.Dahua;
using Xunit;

namespace SdkWrapper.Tests
{
    /// <summary>
    /// The stand-in records channel 1 from 08:00, 09:00 and 13:00, for an hour each, on 2, 9 and
    /// 23 November 2026; a data block starts with its frame number.
    /// </summary>
    public class MediaTests : DeviceTest
    {
        /// <summary>
        /// Day and NextDay bound the search to the whole of 9 November, from midnight to midnight.
        /// </summary>
        private static readonly NetTime Day = new NetTime { Year = 2026, Month = 11, Day = 9 };
        private static readonly NetTime NextDay = new NetTime { Year = 2026, Month = 11, Day = 10 };

        /// <summary>
        /// Reads a search until FindNextFile returns false, then closes it, so the same id cannot
        /// be used again.
        /// </summary>
        private static List<DhNetRecordFileInfo> FindFiles(int findFileId)
        {
            var found = new List<DhNetRecordFileInfo>();
            DhNetRecordFileInfo dhNetRecordFileInfo;
            while (DhClient.FindNextFile(findFileId, out dhNetRecordFileInfo))
            {
                found.Add(dhNetRecordFileInfo);
            }
            DhClient.FindClose(findFileId);
            return found;
        }

        private static int PlayRate(int playbackId)
        {
            int fileFrameRate, playFrameRate;
            DhClient.GetFramePlayBack(playbackId, out fileFrameRate, out playFrameRate);
            // The recorded frame rate is 25 in every case; only the play rate changes.
            Assert.Equal(25, fileFrameRate);
            return playFrameRate;
        }

        [Fact]
        public void RealPlayStreamsBlocksThatSaveRealDataWrites()
        {
            var loginId = Login();
            var blocks = new BlockingCollection<byte[]>();
            FRealDataCallBack onData = (playId, dataType, buffer, bufferSize, dwUser) =>
            {
                var block = new byte[bufferSize];
                // Copies the block, because the buffer is valid only during the callback.
                Marshal.Copy(buffer, block, 0, block.Length);
                blocks.Add(block);
            };
            // Channel 4 does not exist, so the call is refused with code 5.
            Refused(5, () => DhClient.RealPlayEx(loginId, 4, IntPtr.Zero));
            var play = DhClient.RealPlayEx(loginId, 1, IntPtr.Zero);
            DhClient.SetRealDataCallBack(play, onData);
            // Waits for a first block so that the stream is running before saving starts.
            Next(blocks);

            var path = Path.GetTempFileName();
            DhClient.SaveRealData(play, path);
            var delivered = new List<byte[]> { Next(blocks), Next(blocks), Next(blocks) };
            DhClient.StopSaveRealData(play);
            var saved = File.ReadAllBytes(path);
            File.Delete(path);
            // Frame numbers of the first and last blocks saved; the last block is read 64 bytes
            // from the end, the block length this test assumes.
            var (first, last) = (BitConverter.ToInt32(saved, 0), BitConverter.ToInt32(saved, saved.Length - 64));
            delivered.AddRange(Drain(blocks));
            // Delivery can lag the file, so blocks are collected up to the first whose frame
            // number reaches last.
            delivered.AddRange(TakeUntil(blocks, block => BitConverter.ToInt32(block, 0) >= last));
            // The file must equal the delivered blocks with frame numbers first through last,
            // joined in order.
            Assert.Equal(saved, delivered.Where(block => BitConverter.ToInt32(block, 0) >= first && BitConverter.ToInt32(block, 0) <= last).SelectMany(block => block));
            Assert.Equal(1, saved[4]);

            DhClient.StopRealPlayEx(play);
            // The handle may be released after StopRealPlayEx returns, so the test polls for up to
            // Bound until StopSaveRealData fails with code 4.
            Assert.True(SpinWait.SpinUntil(() => Record.Exception(() => DhClient.StopSaveRealData(play)) is JalteVikSdkWrapperException { Code: 4 }, Bound));
            GC.KeepAlive(onData);
        }

        [Fact]
        public void FindFileQueryRecordFileAndQueryRecordStatusAgree()
        {
            var loginId = Login();
            var findFileId = DhClient.FindFile(loginId, 1, RecordFileTypes.All, IntPtr.Zero, Day, NextDay);
            var found = FindFiles(findFileId);
            Assert.Equal(new uint[] { 8, 9, 13 }, found.Select(file => file.StartTime.Hour));
            // Each file is on channel 1, on day 9, and ends one hour after it starts, for example
            // 8:00 to 9:00.
            Assert.All(found, file => Assert.Equal((1u, 9u, file.StartTime.Hour + 1), (file.Channel, file.StartTime.Day, file.EndTime.Hour)));
            // FindClose has ended the search, so reusing its id throws the operation exception.
            Assert.Throws<JalteVikSdkWrapperOperationException>(() => FindFiles(findFileId));

            var size = Marshal.SizeOf<DhNetRecordFileInfo>();
            // Room for 16 records of 196 bytes each; record i is read at offset i * size.
            var buffer = Marshal.AllocHGlobal(size * 16);
            var fileCount = 0;
            DhClient.QueryRecordFile(loginId, 1, RecordFileTypes.All, Day, NextDay, IntPtr.Zero, buffer, size * 16, ref fileCount);
            var queried = Enumerable.Range(0, fileCount).Select(i => Marshal.PtrToStructure<DhNetRecordFileInfo>(buffer + i * size)).ToList();
            Marshal.FreeHGlobal(buffer);
            Assert.Equal(found.Select(file => (file.FileName, file.Size)), queried.Select(file => (file.FileName, file.Size)));

            NetRecordStatus netRecordStatus;
            DhClient.QueryRecordStatus(loginId, 1, RecordFileTypes.All, new NetTime { Year = 2026, Month = 11, Day = 1 }, out netRecordStatus);
            // Flag index is day minus one, so indexes 1, 8 and 22 are days 2, 9 and 23.
            Assert.Equal(new[] { 1, 8, 22 }, Enumerable.Range(0, 32).Where(day => netRecordStatus.Flag[day] == 1));
        }

        [Fact]
        public void DownloadsWriteTheRecordingsAndReportTheirProgress()
        {
            var loginId = Login();
            var files = FindFiles(DhClient.FindFile(loginId, 1, RecordFileTypes.All, IntPtr.Zero, Day, NextDay));
            var progress = new BlockingCollection<uint>();
            FDownloadPosCallBack onPosition = (handle, totalSize, downloadSize, userData) => progress.Add(downloadSize);
            var path = Path.GetTempFileName();
            var download = DhClient.DownloadByRecordFile(loginId, files[0], path, onPosition);
            var reported = TakeUntil(progress, downloadSize => downloadSize == uint.MaxValue);
            DhClient.StopDownload(download);
            // The report just before the uint.MaxValue end marker equals the file size in KB, and
            // the file on disk holds size * 1024 bytes.
            Assert.Equal(files[0].Size, reported[reported.Count - 2]);
            Assert.Equal(files[0].Size * 1024, new FileInfo(path).Length);

            var indexes = new BlockingCollection<(int Index, uint Done)>();
            FTimeDownloadPosCallBack onTimePosition = (handle, totalSize, downloadSize, index, recordFileInfo, userData) => indexes.Add((index, downloadSize));
            // The by-time download writes all three recordings of the day to the same path,
            // reporting index 0, 1 and 2 in turn.
            var byTime = DhClient.DownloadByTime(loginId, 1, Day, NextDay, path, onTimePosition);
            var timeReported = TakeUntil(indexes, report => report.Done == uint.MaxValue);
            DhClient.StopDownload(byTime);
            Assert.Equal(new[] { 0, 1, 2 }, timeReported.Select(report => report.Index).Distinct());
            Assert.Equal(files.Sum(file => file.Size) * 1024, new FileInfo(path).Length);
            File.Delete(path);
            // 12345 is no download handle, so the call is refused with code 4.
            Refused(4, () => DhClient.StopDownload(12345));
            GC.KeepAlive(onPosition);
            GC.KeepAlive(onTimePosition);
        }

        [Fact]
        public void PlayBackDeliversFramesThatItsControlsSteer()
        {
            var loginId = Login();
            var frames = new BlockingCollection<int>();
            var positions = new BlockingCollection<uint>();
            FRealDataCallBack onData = (playbackId, dataType, buffer, bufferSize, dwUser) => frames.Add(Marshal.ReadInt32(buffer));
            FDownloadPosCallBack onPosition = (playbackId, totalSize, downloadSize, userData) => positions.Add(downloadSize);
            var byTime = DhClient.PlayBackByTimeEx(loginId, 1, new NetTime { Year = 2026, Month = 11, Day = 9, Hour = 8 }, new NetTime { Year = 2026, Month = 11, Day = 9, Hour = 9 }, IntPtr.Zero, onPosition, onData);
            // The first position reported equals the first frame number, so positions count
            // frames.
            Assert.Equal((uint)Next(frames), Next(positions));
            DhClient.StopPlayBack(byTime);
            // A stopped handle is gone, so a second stop is refused with code 4.
            Refused(4, () => DhClient.StopPlayBack(byTime));

            var file = FindFiles(DhClient.FindFile(loginId, 1, RecordFileTypes.All, IntPtr.Zero, Day, NextDay))[0];
            var play = DhClient.PlayBackByRecordFileEx(loginId, file, IntPtr.Zero, onPosition, onData);
            Next(frames);
            DhClient.PausePlayBack(play, true);
            // Clears the frames and positions that were already on their way when the pause began;
            // nothing more may arrive within 300 ms.
            Drain(frames);
            Drain(positions);
            Assert.False(frames.TryTake(out _, 300));
            Assert.Empty(positions);
            DhClient.PausePlayBack(play, false);
            Next(frames);

            DhClient.SeekPlayBack(play, 600, 0);
            Drain(positions);
            // At 25 frames a second, 600 seconds is position 15000; the range up to 610 seconds
            // allows for frames played before the read.
            Assert.InRange(Next(positions), 600u * 25, 610u * 25);
            DhClient.PlayBackControlDirection(play, true);
            Drain(positions);
            var (before, after) = (Next(positions), Next(positions));
            // Once playback runs backward, each later position is lower than the one before.
            Assert.True(after < before);

            DhClient.FastPlayBack(play);
            // Fast doubles the normal rate of 25 to 50; the two slows below halve it, 50 to 25 and
            // then 25 to 12.
            Assert.Equal(50, PlayRate(play));
            DhClient.SlowPlayBack(play);
            DhClient.SlowPlayBack(play);
            Assert.Equal(12, PlayRate(play));
            DhClient.NormalPlayBack(play);
            Assert.Equal(25, PlayRate(play));
            DhClient.SetFramePlayBack(play, 10);
            Assert.Equal(10, PlayRate(play));
            // 101 is above the accepted frame rates, so the call is refused with code 127.
            Refused(127, () => DhClient.SetFramePlayBack(play, 101));

            DhClient.StepPlayBack(play, false);
            // The first step leaves step mode on; draining then clears the frames that were still
            // in flight.
            Drain(frames);
            DhClient.StepPlayBack(play, false);
            // While step mode is on, each further step delivers exactly one frame.
            Assert.Single(Drain(frames));
            DhClient.StepPlayBack(play, true);
            // After StepPlayBack with true, frames arrive again without further steps.
            Next(frames);
            DhClient.StopPlayBack(play);
            GC.KeepAlive(onData);
            GC.KeepAlive(onPosition);
        }
    }
}
