/*
 * Starts a Python device process for a test, gives it its own temporary root folder, and connects
 * the program's stream to it through the same settings a user sets. A test creates one, lays out
 * files under Root with PathOf, calls Connect, and disposes it to disconnect and kill the process.
 * Await turns an event fired on another thread into a value, with a timeout. The assembly
 * attribute runs tests one at a time, because the stream and the settings are static state they
 * all share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrineVex.Stream;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrineVex.Tests
{
    /// <summary>
    /// Runs stubs/device/device.py on a free port (or a pty link) with a fresh root folder.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        public static readonly string RepositoryRoot = FindRepositoryRoot();
        /// <summary>
        /// A new GUID-named folder for each instance keeps tests from seeing each other's files;
        /// the serial link path is derived from it too.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
        public int Port { get; }
        public string SerialLink { get; }
        private readonly Process _process;

        public DeviceStandIn(bool serial = false)
        {
            string arguments;
            if (serial)
            {
                SerialLink = Root + ".tty";
                arguments = "--serial \"" + SerialLink + "\"";
            }
            else
            {
                // Port 0 lets the system choose a free port, which is read back and released so
                // the child process can bind it.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                arguments = "--port " + Port;
            }
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepositoryRoot, "stubs", "device", "device.py") + "\" --root \"" + Root + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            // The stand-in prints one line once it listens.
            _process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Points the settings at the stand-in and connects through them, as the program does.
        /// </summary>
        public void Connect()
        {
            // A non-null SerialLink means the serial constructor ran; the link path itself goes
            // into DeviceConnectUsing in place of the TCP/IP choice.
            if (SerialLink != null)
                GALMERIX_Settings.DeviceConnectUsing = SerialLink;
            else
            {
                GALMERIX_Settings.DeviceConnectUsing = GALMERIX_Settings.DeviceConnectUsing_TCPIP;
                // The port follows a colon; a bare address is refused, as ConnectionTests checks.
                GALMERIX_Settings.DeviceHostAddresses = new[] { "127.0.0.1:" + Port };
            }
            GALMERIX_Stream.ConnectFromSettings();
            // The communication thread drops what is waiting when it starts.
            Thread.Sleep(300);
        }

        public string PathOf(string relative)
        {
            // Backslashes become the host separator, so "0\\DIR" and "0/DIR" both land under Root,
            // e.g. as Root/0/DIR where the separator is '/'.
            return Path.Combine(Root, relative.Replace('\\', Path.DirectorySeparatorChar));
        }

        public void Dispose()
        {
            // The stream is disconnected before the process is killed, so it does not go on
            // talking to a process that has ended.
            GALMERIX_Stream.Disconnect();
            _process.Kill();
            _process.WaitForExit();
        }

        private static string FindRepositoryRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binary's folder until one holds a stubs folder; at the top
            // GetDirectoryName returns null and Path.Combine then throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        /// <summary>
        /// Waits for a value that an event hands over on another thread.
        /// </summary>
        public static T Await<T>(Action<Action<T>> subscribe, Action<Action<T>> unsubscribe, Action start, Func<T, bool> accept = null, int timeout_ms = 5000)
        {
            T result = default(T);
            using (ManualResetEvent arrived = new ManualResetEvent(false))
            {
                // Values the accept filter rejects are ignored and the wait goes on; an accepted
                // value is stored before the event is set.
                Action<T> handler = value => { if (accept == null || accept(value)) { result = value; arrived.Set(); } };
                // Subscribing before start means an event raised inside start itself is caught.
                subscribe(handler);
                try
                {
                    start();
                    // Fails the test after timeout_ms, 5000 by default, if no accepted value came.
                    Assert.True(arrived.WaitOne(timeout_ms), "the event did not come");
                }
                finally
                {
                    // Unsubscribing in finally keeps the handler off the static event even when
                    // start throws or the wait fails.
                    unsubscribe(handler);
                }
            }
            return result;
        }
    }
}
