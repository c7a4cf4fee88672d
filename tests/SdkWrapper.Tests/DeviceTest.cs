using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SdkWrapper.Dahua;
using Xunit;

// The stand-in is one device in one process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SdkWrapper.Tests
{
    /// <summary>
    /// Starts the library for one test and releases it afterwards. The address and account are
    /// the stand-in device's, in stubs/dhstub.c.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        protected const string Address = "127.0.0.1";
        protected const ushort Port = 37777;
        protected const string User = "admin";
        protected const string Password = "admin123";
        protected static readonly TimeSpan Bound = TimeSpan.FromSeconds(5);

        protected DeviceTest()
        {
            OnDisconnect = (loginId, ipAddress, port, dwUser) => Disconnected.Add((loginId, ipAddress, port));
            DhClient.Init(OnDisconnect);
        }

        protected FDisConnect OnDisconnect { get; }

        protected ConcurrentBag<(int LoginId, string Address, int Port)> Disconnected { get; } = new ConcurrentBag<(int, string, int)>();

        protected static int Login()
        {
            NetDeviceInfo netDeviceInfo;
            return DhClient.Login(Address, Port, User, Password, out netDeviceInfo);
        }

        protected static JalteVikSdkWrapperException Refused(int code, Action call)
        {
            var exception = Assert.ThrowsAny<JalteVikSdkWrapperException>(call);
            Assert.Equal(code, exception.Code);
            Assert.Equal(Vendors.Dahua, exception.Vendor);
            return exception;
        }

        /// <summary>
        /// The next item a callback added, waiting no longer than Bound.
        /// </summary>
        protected static T Next<T>(BlockingCollection<T> items)
        {
            T item;
            Assert.True(items.TryTake(out item, Bound), "no callback within the bound");
            return item;
        }

        /// <summary>
        /// The items callbacks add, up to and with the first that isLast picks.
        /// </summary>
        protected static List<T> TakeUntil<T>(BlockingCollection<T> items, Func<T, bool> isLast)
        {
            var taken = new List<T> { Next(items) };
            while (!isLast(taken[taken.Count - 1]))
            {
                taken.Add(Next(items));
            }
            return taken;
        }

        protected static List<T> Drain<T>(BlockingCollection<T> items)
        {
            var drained = new List<T>();
            T item;
            while (items.TryTake(out item))
            {
                drained.Add(item);
            }
            return drained;
        }

        public void Dispose()
        {
            DhClient.Cleanup();
        }
    }
}
