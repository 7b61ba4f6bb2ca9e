/*
 * Each test instance makes the program connect to a loopback listener and keeps the accepted
 * socket, through which raw frames are sent and the program's requests are read back. The tests
 * cover CRC checking and resynchronising, the communication thread ending when the connection
 * breaks, and the length rules for screen and status frames. Those frames arrive as static events
 * awaited for up to one second, and a null result means the frame was dropped.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BrineVex.RemoteControl;
using BrineVex.Stream;
using Xunit;

namespace BrineVex.Tests
{
    /// <summary>
    /// The test itself plays the device here, so it can send frames the stand-in never would.
    /// </summary>
    public sealed class StreamRulesTests : IDisposable
    {
        /// <summary>
        /// The accepted socket, which is the device end of the program's connection.
        /// </summary>
        private readonly Socket _device;

        public StreamRulesTests()
        {
            _device = ConnectToTestDevice();
        }

        /// <summary>
        /// Connects the program to a socket of the test's own, which it returns.
        /// </summary>
        private static Socket ConnectToTestDevice()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the program to connect to.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            GALMERIX_Stream.ConnectTCPIP("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Socket device = listener.AcceptSocket();
            // Only one connection is needed, so the listener stops once it has been accepted.
            listener.Stop();
            Thread.Sleep(300);
            return device;
        }

        public void Dispose()
        {
            GALMERIX_Stream.Disconnect();
            _device.Close();
        }

        private void Send(GALMERIX_Stream.ECommand command, byte[] data, bool corrupt = false)
        {
            // Frames are built with the program's own CPackage on the ASYNC channel, marked
            // inbound as if from the device. Corrupting flips every bit of the last byte, which is
            // part of the CRC, so the program's check fails.
            byte[] buffer = new GALMERIX_Stream.CPackage(GALMERIX_Stream.EID.REQ, GALMERIX_Stream.EDirection.IN, command, data).GetPackageBuffer(GALMERIX_Stream.EChannel.ASYNC);
            if (corrupt)
                buffer[buffer.Length - 1] ^= 0xFF;
            _device.Send(buffer);
        }

        private byte[] ReceiveData()
        {
            byte[] header = new byte[3];
            _device.Receive(header);
            // The header is the first byte plus a little-endian length counting command and data,
            // and the rest also holds the two CRC bytes, so a length of 6 means 8 more bytes.
            byte[] rest = new byte[BitConverter.ToUInt16(header, 1) + 2];
            // Receive can return fewer bytes than asked for, so reading loops until the rest is
            // complete.
            for (int read = 0; read < rest.Length; )
                read += _device.Receive(rest, read, rest.Length - read, SocketFlags.None);
            // Drops the two command bytes in front and the two CRC bytes at the end, leaving the
            // data.
            return rest.Skip(2).Take(rest.Length - 4).ToArray();
        }

        [Fact]
        public void FrameWithBadCrcIsDroppedAndTheStreamResynchronises()
        {
            Func<bool, bool> ping = corrupt_first =>
            {
                bool result = false;
                // Ping blocks while it waits for its answer, so it runs on its own thread while
                // this thread answers as the device.
                Thread pinger = new Thread(() => result = GALMERIX_Stream.Ping());
                pinger.Start();
                // The ping's data is read here and sent back unchanged in the PONG.
                byte[] session = ReceiveData();
                if (corrupt_first)
                {
                    Send(GALMERIX_Stream.ECommand.ASYNCDC_PONG, session, corrupt: true);
                    Thread.Sleep(200);
                }
                // Without corrupt_first the only PONG is bad, so Ping returns false. With it, a
                // bad PONG is followed 200 ms later by a good one, which must still be found and
                // make Ping return true.
                Send(GALMERIX_Stream.ECommand.ASYNCDC_PONG, session, corrupt: !corrupt_first);
                pinger.Join();
                return result;
            };

            Assert.False(ping(false));
            Assert.True(ping(true));
        }

        [Fact]
        public void DeviceThatGoesAwayEndsTheCommunicationThread()
        {
            // The communication thread is read from a private static field, and read again after
            // the second connect.
            Func<Thread> communication_thread = () => (Thread)typeof(GALMERIX_Stream).GetField("_thread_communication", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            // The device closes the connection in the middle of a frame.
            Thread thread = communication_thread();
            // A header that claims 10 bytes with none following, then a close: the reader meets
            // the end of the stream inside a frame, and its thread must still end within 3
            // seconds.
            _device.Send(new byte[] { 0x00, 10, 0 });
            _device.Close();
            Assert.True(thread.Join(3000));
            Assert.False(GALMERIX_Stream.IsConnected);

            // A send fails after the device has reset the connection.
            Socket device = ConnectToTestDevice();
            thread = communication_thread();
            // Linger on with a zero timeout makes Close reset the connection instead of ending it
            // normally, so the program's next send fails.
            device.LingerState = new LingerOption(true, 0);
            device.Close();
            // Pings are sent every 100 ms, up to 10 times, until a send hits the reset and the
            // program marks itself disconnected.
            for (int i = 0; i < 10 && GALMERIX_Stream.IsConnected; i++)
            {
                Thread.Sleep(100);
                GALMERIX_Stream.ChannelAsync.SendPackage(new GALMERIX_Stream.CPackage(GALMERIX_Stream.EID.REQ, GALMERIX_Stream.EDirection.OUT, GALMERIX_Stream.ECommand.ASYNCDC_PING, new byte[4]), "test");
            }
            Assert.False(GALMERIX_Stream.IsConnected);
            Assert.True(thread.Join(3000));
        }

        private static byte[] ScreenFrame(GALMERIX_RemoteControl.EScreenResolution resolution, int cells, int bitmap_bytes, int extra_literals = 0)
        {
            // The frame is the resolution byte, then runs of 0x00, a count and 'A' of at most 256
            // cells each, then any extra literal 'B' cells, then bitmap bytes of 0x01.
            var data = new System.Collections.Generic.List<byte> { (byte)resolution };
            for (; cells > 0; cells -= 256)
                data.AddRange(new byte[] { 0x00, (byte)Math.Min(cells, 256), (byte)'A' });
            data.AddRange(Enumerable.Repeat((byte)'B', extra_literals));
            data.AddRange(Enumerable.Repeat((byte)0x01, bitmap_bytes));
            return data.ToArray();
        }

        /// <summary>
        /// Waits up to one second for a screen frame event; null means the program dropped the
        /// frame.
        /// </summary>
        private GALMERIX_RemoteControl.SSymbol[] ScreenOf(byte[] data)
        {
            GALMERIX_RemoteControl.SSymbol[] symbols = null;
            using (ManualResetEvent arrived = new ManualResetEvent(false))
            {
                Action<GALMERIX_RemoteControl.EScreenResolution, GALMERIX_RemoteControl.SSymbol[]> handler = (r, s) => { symbols = s; arrived.Set(); };
                GALMERIX_RemoteControl.EventScreenFrameArrived += handler;
                Send(GALMERIX_Stream.ECommand.ASYNCRC_SCREEN_FRAME, data);
                arrived.WaitOne(1000);
                GALMERIX_RemoteControl.EventScreenFrameArrived -= handler;
            }
            return symbols;
        }

        /// <summary>
        /// Bitmap sizes are one bit per cell, rounded up to whole bytes: 128 cells need 16 bytes,
        /// 106 cells need 14 bytes (112 bits), 512 cells need 64 and 2048 cells need 256.
        /// </summary>
        [Theory]
        [InlineData(GALMERIX_RemoteControl.EScreenResolution.HYBRID, 15 * 6 + 16, 2 * 7)]
        [InlineData(GALMERIX_RemoteControl.EScreenResolution.NORMAL, 16 * 7 + 16, 2 * 8)]
        [InlineData(GALMERIX_RemoteControl.EScreenResolution.DOUBLE, 32 * 15 + 32, 4 * 16)]
        [InlineData(GALMERIX_RemoteControl.EScreenResolution.QUADDAMAGE, 64 * 31 + 64, 8 * 32)]
        public void ScreenFrameOfEachResolutionHasItsSize(GALMERIX_RemoteControl.EScreenResolution resolution, int cells, int bitmap_bytes)
        {
            var symbols = ScreenOf(ScreenFrame(resolution, cells, bitmap_bytes));

            Assert.Equal(cells, symbols.Length);
            // Every bitmap byte is 0x01, and cell 0 comes out inverted while cell 1 does not, so
            // the first byte's lowest bit belongs to the first cell.
            Assert.Equal(GALMERIX_RemoteControl.ESymbolFlags.Inverted, symbols[0].SymbolFlags);
            Assert.Equal(GALMERIX_RemoteControl.ESymbolFlags.None, symbols[1].SymbolFlags);
        }

        [Fact]
        public void ScreenFrameTooShortOrTooLongIsDropped()
        {
            // 127 cells is one fewer than NORMAL's 128, and 128 cells plus one literal is one
            // more, so both are dropped along with a bare three-byte frame.
            Assert.Null(ScreenOf(ScreenFrame(GALMERIX_RemoteControl.EScreenResolution.NORMAL, 127, 16)));
            Assert.Null(ScreenOf(ScreenFrame(GALMERIX_RemoteControl.EScreenResolution.NORMAL, 128, 16, extra_literals: 1)));
            Assert.Null(ScreenOf(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void StatusFrameOfTheWrongLengthIsDropped()
        {
            Func<byte[], GALMERIX_RemoteControl.CStatus> status_of = data =>
            {
                GALMERIX_RemoteControl.CStatus status = null;
                using (ManualResetEvent arrived = new ManualResetEvent(false))
                {
                    Action<GALMERIX_RemoteControl.CStatus> handler = s => { status = s; arrived.Set(); };
                    GALMERIX_RemoteControl.EventStatusFrameArrived += handler;
                    Send(GALMERIX_Stream.ECommand.ASYNCRC_STATUS_FRAME, data);
                    arrived.WaitOne(1000);
                    GALMERIX_RemoteControl.EventStatusFrameArrived -= handler;
                }
                return status;
            };
            // An eight-byte status frame that parses as modem information; with one byte more or
            // one byte fewer it is dropped.
            byte[] modem = { 1, 2, 4, 1, 2, 0, 1, 5 };

            Assert.Null(status_of(modem.Concat(new byte[] { 0 }).ToArray()));
            Assert.Null(status_of(modem.Take(7).ToArray()));
            // Only the exact length yields a status, here a modem with NetworkRegState Registered
            // and QSQ 5.
            var info = Assert.IsType<GALMERIX_RemoteControl.CStatus.CInternetProviderInfoModem>(status_of(modem).CurrentInternetProviderInfo);
            Assert.Equal(GALMERIX_RemoteControl.CStatus.CInternetProviderInfoModem.ENetworkRegState.Registered, info.NetworkRegState);
            Assert.Equal(5, info.QSQ);
        }
    }
}
