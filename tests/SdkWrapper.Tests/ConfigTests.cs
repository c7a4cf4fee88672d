/*
 * Tests discovery, network changes and configuration against one device. Search runs a device
 * search until its callback delivers one device. The helpers read channel names through
 * QueryChannelName and write them through SetNewDevConfig. Each test that changes the device
 * restores it in finally, so tests that run later find the original address and names.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using SdkWrapper.Dahua;
using Xunit;

namespace SdkWrapper.Tests
{
    public class ConfigTests : DeviceTest
    {
        private static DeviceNetInfoEx Search()
        {
            var found = new BlockingCollection<DeviceNetInfoEx>();
            // Search callbacks can arrive on another thread, so they are queued and Next waits for
            // the first of them for up to Bound.
            FSearchDevices onDevice = (deviceNetInfoEx, userData) => found.Add(deviceNetInfoEx);
            var searchHandle = DhClient.StartSearchDevices(onDevice);
            var device = Next(found);
            DhClient.StopSearchDevices(searchHandle);
            // Keeps the search callback reachable until StopSearchDevices has run.
            GC.KeepAlive(onDevice);
            return device;
        }

        private static string ChannelName(int loginId, int channel)
        {
            var names = new byte[16 * 32];
            int count;
            DhClient.QueryChannelName(loginId, names, out count);
            // Slot n of the 32-byte name table, cut at the first NUL; channel 1 reads "Channel 2".
            return Encoding.ASCII.GetString(names, channel * 32, 32).Split('\0')[0];
        }

        private static void SetChannelTitle(int loginId, int channel, StringBuilder json)
        {
            // The call writes error and restart, but these helpers ignore both values.
            int error = 0, restart = 0;
            DhClient.SetNewDevConfig(loginId, "ChannelTitle", channel, json, ref error, ref restart);
        }

        [Fact]
        public void SearchFindsTheDeviceAndModifyDeviceMovesIt()
        {
            var device = Search();
            Assert.Equal((Address, (int)Port, "02:00:00:00:37:77", "STANDIN-4CH-0001"), (device.Ip, device.Port, device.Mac, device.SerialNo));
            var loginId = Login();
            int error = 0;
            // ModifyDevice takes the account from the struct, so the wrong password makes the call
            // fail with code 7.
            device.UserName = User;
            device.PassWord = "wrong";
            Refused(7, () => DhClient.ModifyDevice(device, 1000, ref error));

            device.PassWord = Password;
            // Saves the original network settings so that finally can put them back.
            var (ip, mask, gateway) = (device.Ip, device.SubMask, device.Gateway);
            (device.Ip, device.SubMask, device.Gateway) = ("127.0.0.2", "255.255.0.0", "127.0.0.3");
            try
            {
                DhClient.ModifyDevice(device, 1000, ref error);
                // Moving the device drops the open login, and the disconnect callback reports that
                // login with its old address and port.
                Assert.Equal(new[] { (loginId, Address, (int)Port) }, Disconnected);
                NetDeviceInfo netDeviceInfo;
                // A nonzero id means that a login at the new address succeeded.
                Assert.NotEqual(0, DhClient.Login("127.0.0.2", Port, User, Password, out netDeviceInfo));
                var moved = Search();
                Assert.Equal(("127.0.0.2", "255.255.0.0", "127.0.0.3"), (moved.Ip, moved.SubMask, moved.Gateway));
            }
            finally
            {
                (device.Ip, device.SubMask, device.Gateway) = (ip, mask, gateway);
                // Restores the address even when an assertion fails, so that later tests can reach
                // the device at Address again.
                DhClient.ModifyDevice(device, 1000, ref error);
            }
        }

        [Fact]
        public void ProductionDefinitionAndSystemInfoDescribeTheDevice()
        {
            var loginId = Login();
            var definition = DhClient.QueryProductionDefinition(loginId);
            // Expects four video inputs and one video output.
            Assert.Equal((4, 1, "IPC-STANDIN", "StandIn"), (definition.VideoInChannel, definition.VideoOutChannel, definition.DevType, definition.Vendor));

            var buffer = Marshal.AllocHGlobal(16);
            // WatermarkConfig answers 4 bytes, so 4 is returned; a first byte of 1 means
            // watermarks are supported.
            Assert.Equal(4, DhClient.QuerySystemInfo(loginId, SystemAbilityTypes.WatermarkConfig, buffer, 16));
            Assert.Equal(1, Marshal.ReadByte(buffer));
            // Ability 18 is unknown to the device; the refusal comes as the operation exception
            // with code 7.
            var exception = Refused(7, () => DhClient.QuerySystemInfo(loginId, (SystemAbilityTypes)18, buffer, 16));
            Assert.IsType<JalteVikSdkWrapperOperationException>(exception);
            Marshal.FreeHGlobal(buffer);
        }

        [Fact]
        public void QueryChannelNameNeedsRoomForEveryName()
        {
            var loginId = Login();
            var names = new byte[16 * 32];
            int count;
            DhClient.QueryChannelName(loginId, names, out count);

            Assert.Equal(4, count);
            // Channel index 1 starts at byte 32, and its 9 bytes read "Channel 2".
            Assert.Equal("Channel 2", Encoding.ASCII.GetString(names, 32, 9));
            // A buffer of 3 * 32 bytes has no room for the fourth name, so the call is refused
            // with code 37.
            Refused(37, () => DhClient.QueryChannelName(loginId, new byte[3 * 32], out count));
        }

        [Fact]
        public void SetDevConfigSetsTheClockThatGetDevConfigReads()
        {
            var loginId = Login();
            // 24 bytes hold the six uint fields of a NetTime.
            var buffer = Marshal.AllocHGlobal(24);
            Marshal.StructureToPtr(new NetTime { Year = 2025, Month = 1, Day = 2, Hour = 3, Minute = 4, Second = 5 }, buffer, false);
            DhClient.SetDevConfig(loginId, DevConfigCommand.TimeConfig, -1, buffer, 24);
            // Zeroes the buffer so that the read below cannot pass on the bytes that were just
            // written.
            Marshal.StructureToPtr(new NetTime(), buffer, false);

            Assert.Equal(24u, DhClient.GetDevConfig(loginId, DevConfigCommand.TimeConfig, -1, buffer, 24));
            var clock = Marshal.PtrToStructure<NetTime>(buffer);
            var read = new DateTime((int)clock.Year, (int)clock.Month, (int)clock.Day, (int)clock.Hour, (int)clock.Minute, (int)clock.Second);
            // The device clock keeps running after the set, so the value read may be up to 5
            // seconds later.
            Assert.InRange(read - new DateTime(2025, 1, 2, 3, 4, 5), TimeSpan.Zero, TimeSpan.FromSeconds(5));
            Refused(7, () => DhClient.GetDevConfig(loginId, (DevConfigCommand)0x7777, -1, buffer, 24));
            Marshal.FreeHGlobal(buffer);
        }

        [Fact]
        public void SetNewDevConfigRenamesTheChannelThatGetNewDevConfigReads()
        {
            var loginId = Login();
            // A capacity of 512 gives the native call room to write the JSON text.
            var json = new StringBuilder(512);
            int error = 0;
            DhClient.GetNewDevConfig(loginId, "ChannelTitle", 1, json, ref error);
            Assert.Equal("{\"Name\":\"Channel 2\"}", json.ToString());

            try
            {
                // Renames channel index 1 from "Channel 2" to "Gate", and QueryChannelName must
                // then show the new name.
                SetChannelTitle(loginId, 1, new StringBuilder(json.ToString().Replace("Channel 2", "Gate"), 512));
                Assert.Equal("Gate", ChannelName(loginId, 1));
            }
            finally
            {
                // Writes back the original JSON even when the test fails.
                SetChannelTitle(loginId, 1, json);
            }
            Refused(7, () => DhClient.GetNewDevConfig(loginId, "NoSuchCommand", 1, json, ref error));
        }

        [Fact]
        public void ParseDataAndPacketDataConvertTheChannelTitle()
        {
            var loginId = Login();
            // 264 bytes are the size ParseData reports for ChannelTitle.
            var buffer = Marshal.AllocHGlobal(264);
            var packed = new StringBuilder(512);
            var length = 0;
            try
            {
                Assert.True(DhClient.ParseData("ChannelTitle", new StringBuilder("{\"Name\":\"Dock\"}", 512), buffer, 264, ref length));
                // ParseData writes 264 to length and to the first int32, and it puts the name as
                // an ANSI string at offset 8.
                Assert.Equal((264, 264, "Dock"), (length, Marshal.ReadInt32(buffer), Marshal.PtrToStringAnsi(buffer + 8)));

                // Writes "Yard" and its NUL, 5 bytes in all, over the name at offset 8.
                Marshal.Copy(Encoding.ASCII.GetBytes("Yard\0"), 0, buffer + 8, 5);
                // PacketData turns the edited struct back into JSON, which SetChannelTitle then
                // applies to channel 2.
                Assert.True(DhClient.PacketData("ChannelTitle", buffer, 264, packed));
                SetChannelTitle(loginId, 2, packed);
                Assert.Equal("Yard", ChannelName(loginId, 2));

                // An unknown command makes both conversions return false; they do not throw.
                Assert.False(DhClient.ParseData("NoSuchCommand", packed, buffer, 264, ref length));
                Assert.False(DhClient.PacketData("NoSuchCommand", buffer, 264, packed));
            }
            finally
            {
                // Puts channel 2's name back to "Channel 3", which is its value before the test.
                SetChannelTitle(loginId, 2, new StringBuilder("{\"Name\":\"Channel 3\"}", 512));
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
