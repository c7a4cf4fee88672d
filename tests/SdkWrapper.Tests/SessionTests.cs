/*
 * Exercises the DhClient session lifecycle against the device set up by the inherited test base:
 * synchronous login and logout, callback-based login, failed logins mapped to exception types, and
 * how Cleanup followed by Init affects an existing login id. Each test uses the inherited Address,
 * Port, User and Password, and passes the expected error code to Refused.
 */
using System;
using System.Collections.Concurrent;
using SdkWrapper.Dahua;
using Xunit;

namespace SdkWrapper.Tests
{
    public class SessionTests : DeviceTest
    {
        [Fact]
        public void CleanupForgetsTheLoginsOfInit()
        {
            var loginId = Login();
            // Cleanup and a fresh Init start a new session, so the id from the earlier Login must
            // no longer be accepted.
            DhClient.Cleanup();
            DhClient.Init(OnDisconnect);

            Refused(4, () => DhClient.Logout(loginId));
        }

        [Fact]
        public void LoginReturnsTheDeviceAndLogoutEndsIt()
        {
            NetDeviceInfo netDeviceInfo;
            var loginId = DhClient.Login(Address, Port, User, Password, out netDeviceInfo);

            Assert.NotEqual(0, loginId);
            Assert.Equal("STANDIN-4CH-0001", netDeviceInfo.SerialNumber);
            Assert.Equal(4, netDeviceInfo.ChanNum);
            DhClient.Logout(loginId);
            // A second Logout on the same id is refused, and the refusal surfaces as
            // JalteVikSdkWrapperOperationException.
            var exception = Refused(4, () => DhClient.Logout(loginId));
            Assert.IsType<JalteVikSdkWrapperOperationException>(exception);
        }

        [Theory]
        [InlineData(User, "wrong", Port, 1, typeof(JalteVikSdkWrapperException))]
        [InlineData("nobody", Password, Port, 2, typeof(JalteVikSdkWrapperException))]
        [InlineData(User, Password, (ushort)37778, 3, typeof(JalteVikSdkWrapperNetworkException))]
        public void FailedLoginThrowsTheTypeOfItsErrorCode(string user, string password, ushort port, int error, Type expected)
        {
            NetDeviceInfo netDeviceInfo;
            var exception = Assert.ThrowsAny<JalteVikSdkWrapperException>(() => DhClient.Login(Address, port, user, password, out netDeviceInfo));

            Assert.IsType(expected, exception);
            // The message must match GetLoginErrorMessage for that row's error code.
            Assert.Equal(DhClient.GetLoginErrorMessage(error), exception.Message);
            Assert.Equal(Vendors.Dahua, exception.Vendor);
        }

        [Fact]
        public void StartLoginReportsTheOutcomeThroughItsCallback()
        {
            // The callback may run on another thread; the blocking collection lets Next take each
            // report in order.
            var reported = new BlockingCollection<(int LoginId, string Address, int Port, bool Online, NetDeviceInfo Info, int Error)>();
            FHaveLogin onLogin = (loginId, ipAddress, port, online, netDeviceInfo, error, dwUser, reserved) => reported.Add((loginId, ipAddress, port, online, netDeviceInfo, error));

            var handle = DhClient.StartLogin(Address, Port, User, Password, onLogin);
            var success = Next(reported);
            var failedHandle = DhClient.StartLogin(Address, Port, User, "wrong", onLogin);
            var failure = Next(reported);

            // The success report carries the handle StartLogin returned, the port widened to int,
            // online true and error 0.
            Assert.Equal((handle, Address, (int)Port, true, 0), (success.LoginId, success.Address, success.Port, success.Online, success.Error));
            Assert.Equal("STANDIN-4CH-0001", success.Info.SerialNumber);
            Assert.Equal(4, success.Info.ChanNum);
            Assert.Equal((failedHandle, false, 1), (failure.LoginId, failure.Online, failure.Error));
            DhClient.StopLogin(handle);
            DhClient.StopLogin(failedHandle);
            Refused(4, () => DhClient.StopLogin(handle));
            // Keeps the callback delegate reachable until here, so the garbage collector cannot
            // reclaim it while the logins still refer to it.
            GC.KeepAlive(onLogin);
        }
    }
}
