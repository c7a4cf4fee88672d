/*
 * Tests alarm delivery. The constructor registers one message callback that copies each alarm's
 * buffer and queues it with its command, login and address, and the tests read that queue through
 * the base class's bounded Next and Drain. Listening runs per login between StartListenEx and
 * StopListen, and a PTZ move is expected to set motion for the moved channel only.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SdkWrapper.Dahua;
using Xunit;

namespace SdkWrapper.Tests
{
    public class AlarmTests : DeviceTest
    {
        private readonly BlockingCollection<(int Command, int LoginId, byte[] Motion, string Address, int Port)> _alarms = new BlockingCollection<(int, int, byte[], string, int)>();
        /// <summary>
        /// Held in a field so that the delegate handed to native code stays reachable for the whole
        /// test.
        /// </summary>
        private readonly FMessCallBack _onMessage;

        public AlarmTests()
        {
            _onMessage = (command, loginId, buffer, bufferLength, ipAddress, port, dwUser) =>
            {
                // Copies the bytes into a managed array, because the tests read them after the
                // callback has returned.
                var motion = new byte[bufferLength];
                Marshal.Copy(buffer, motion, 0, motion.Length);
                _alarms.Add((command, loginId, motion, ipAddress, port));
                return true;
            };
            DhClient.SetDvrMessCallBack(_onMessage);
        }

        /// <summary>
        /// The motion of an alarm raised after this call: one raised before may still be on its way.
        /// </summary>
        private byte[] NextMotion()
        {
            Drain(_alarms);
            Next(_alarms);
            return Next(_alarms).Motion;
        }

        [Fact]
        public void StartListenExDeliversMotionAlarmsUntilStopListen()
        {
            var loginId = Login();
            // 12345 is no login id, so the call is refused with code 4.
            Refused(4, () => DhClient.StartListenEx(12345));
            DhClient.StartListenEx(loginId);
            var alarm = Next(_alarms);

            Assert.Equal((0x2102, loginId, Address, (int)Port), (alarm.Command, alarm.LoginId, alarm.Address, alarm.Port));
            // With no PTZ move the motion is four zero bytes, one for each channel.
            Assert.Equal(new byte[4], alarm.Motion);
            DhClient.StopListen(loginId);
            Drain(_alarms);
            // After StopListen and a drain, no alarm may arrive within 300 ms.
            Assert.False(_alarms.TryTake(out _, 300));
        }

        [Fact]
        public void PtzMoveShowsAsMotionOnItsChannelOnly()
        {
            var loginId = Login();
            DhClient.StartListenEx(loginId);

            // Moving channel 2 with false sets only byte 2 of the motion; the same call with true
            // turns all four bytes back to 0.
            DhClient.DhPtzControlEx(loginId, 2, DhPtzCommands.Up, 0, 4, 0, false);
            Assert.Equal(new byte[] { 0, 0, 1, 0 }, NextMotion());
            DhClient.DhPtzControlEx(loginId, 2, DhPtzCommands.Up, 0, 4, 0, true);
            Assert.Equal(new byte[4], NextMotion());
            // Channel 4 lies past the four channels 0 to 3, so the call is refused with code 7.
            Refused(7, () => DhClient.DhPtzControlEx(loginId, 4, DhPtzCommands.Up, 0, 4, 0, false));
        }
    }
}
