using System;
using BrineVex.Stream;
using Xunit;

namespace BrineVex.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectsOverTcpFromSettingsPingsAndDisconnects()
        {
            using (DeviceStandIn device = new DeviceStandIn())
            {
                int statistics = 0;
                // Counted so the test can see that the I/O statistics event fired at least once by
                // the time Ping has returned.
                Action<ulong, ulong> on_statistics = (received, sent) => statistics++;
                GALMERIX_Stream.EventIOStatisticChanged += on_statistics;
                try
                {
                    // The handler is subscribed before Connect runs, so a change raised during the
                    // connect is caught; the value it hands over is true when connected.
                    bool connected = DeviceStandIn.Await<bool>(h => GALMERIX_Stream.EventConnectionChanged += h, h => GALMERIX_Stream.EventConnectionChanged -= h, device.Connect);
                    Assert.True(connected);
                    Assert.True(GALMERIX_Stream.IsConnected);
                    Assert.True(GALMERIX_Stream.Ping());
                    Assert.True(statistics > 0);

                    // Disconnect is awaited the same way and hands over false; Ping afterwards
                    // must throw, not return false.
                    bool still_connected = DeviceStandIn.Await<bool>(h => GALMERIX_Stream.EventConnectionChanged += h, h => GALMERIX_Stream.EventConnectionChanged -= h, GALMERIX_Stream.Disconnect);
                    Assert.False(still_connected);
                    Assert.Throws<GALMERIX_Stream.CConnectionNotEstablishedException>(() => GALMERIX_Stream.Ping());
                }
                finally
                {
                    // The event is static, so the handler is removed even when an assert fails;
                    // otherwise it would keep counting in later tests.
                    GALMERIX_Stream.EventIOStatisticChanged -= on_statistics;
                }
            }
        }

        [Fact]
        public void ConnectsOverTheSerialLine()
        {
            using (DeviceStandIn device = new DeviceStandIn(serial: true))
            {
                device.Connect();

                Assert.True(GALMERIX_Stream.Ping());
            }
        }

        [Fact]
        public void MalformedHostAddressIsRefused()
        {
            // The address has no ":port" after it, unlike the form Connect writes, and
            // ConnectFromSettings must throw without leaving a connection open.
            GALMERIX_Settings.DeviceConnectUsing = GALMERIX_Settings.DeviceConnectUsing_TCPIP;
            GALMERIX_Settings.DeviceHostAddresses = new[] { "127.0.0.1" };

            Assert.Throws<GALMERIX_Stream.CInvalidHostAddressException>(() => GALMERIX_Stream.ConnectFromSettings());
            Assert.False(GALMERIX_Stream.IsConnected);
        }
    }
}
