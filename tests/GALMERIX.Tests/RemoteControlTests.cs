/*
 * Drives remote control against a connected device: it requests screen and status frames, sends
 * key presses and reads what the device prints to the debug console. Replies arrive as static
 * events, so each wait goes through DeviceStandIn.Await, which subscribes a handler, starts the
 * request, takes the first matching value and unsubscribes. The first test then checks that the
 * screen and status controls keep their event subscriptions after their window handles are made
 * again.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using BrineVex.DebugConsole;
using BrineVex.RemoteControl;
using Xunit;

namespace BrineVex.Tests
{
    public class RemoteControlTests
    {
        private static Tuple<GALMERIX_RemoteControl.EScreenResolution, GALMERIX_RemoteControl.SSymbol[]> NextScreen(Action start)
        {
            // The handler is kept in a variable so that the same delegate that was added can be
            // removed; a new lambda would not match it.
            Action<GALMERIX_RemoteControl.EScreenResolution, GALMERIX_RemoteControl.SSymbol[]> handler = null;
            return DeviceStandIn.Await<Tuple<GALMERIX_RemoteControl.EScreenResolution, GALMERIX_RemoteControl.SSymbol[]>>(
                h => GALMERIX_RemoteControl.EventScreenFrameArrived += handler = (r, s) => h(Tuple.Create(r, s)),
                h => GALMERIX_RemoteControl.EventScreenFrameArrived -= handler,
                start);
        }

        private static string Row(GALMERIX_RemoteControl.SSymbol[] symbols, int row)
        {
            // Rows are 16 symbols wide here, so row n is symbols 16n to 16n+15, with each Symbol
            // taken as a character.
            return new string(symbols.Skip(row * 16).Take(16).Select(symbol => (char)symbol.Symbol).ToArray());
        }

        [Fact]
        public void ScreenFollowsKeysAndStatusIsParsed()
        {
            using (DeviceStandIn device = new DeviceStandIn())
            {
                device.Connect();

                var screen = NextScreen(() => GALMERIX_RemoteControl.RequestScreenFrame(true));
                Assert.Equal(GALMERIX_RemoteControl.EScreenResolution.NORMAL, screen.Item1);
                // At NORMAL resolution a frame has 16 * 7 + 16 = 128 cells.
                Assert.Equal(16 * 7 + 16, screen.Item2.Length);
                Assert.Equal(" STAND-IN DEVICE", Row(screen.Item2, 0));
                // The title row comes out inverted, and the row after it does not.
                Assert.Equal(GALMERIX_RemoteControl.ESymbolFlags.Inverted, screen.Item2[0].SymbolFlags);
                Assert.Equal(GALMERIX_RemoteControl.ESymbolFlags.None, screen.Item2[16].SymbolFlags);

                // A request without force is answered when the screen next changes.
                GALMERIX_RemoteControl.RequestScreenFrame(false);
                // The keys 7, comma and 5 show as typed text on row 3, and row 5 shows the last
                // key.
                screen = NextScreen(() => GALMERIX_RemoteControl.SendKeyPresses(GALMERIX_RemoteControl.EKey.Seven, GALMERIX_RemoteControl.EKey.Comma, GALMERIX_RemoteControl.EKey.Five));
                Assert.StartsWith("7,5 ", Row(screen.Item2, 3));
                Assert.StartsWith("Key: 5 ", Row(screen.Item2, 5));

                var status = DeviceStandIn.Await<GALMERIX_RemoteControl.CStatus>(h => GALMERIX_RemoteControl.EventStatusFrameArrived += h, h => GALMERIX_RemoteControl.EventStatusFrameArrived -= h, () => GALMERIX_RemoteControl.RequestStatusFrame(true));
                Assert.Equal(GALMERIX_RemoteControl.CStatus.EInternetAvailability.Available, status.InternetAvailability);
                var ethernet = Assert.IsType<GALMERIX_RemoteControl.CStatus.CInternetProviderInfoEthernet>(status.CurrentInternetProviderInfo);
                Assert.True(ethernet.IsEthernetCableConnected);
                Assert.Equal(IPAddress.Loopback, ethernet.IPAddress);

                // The window's controls take frames that come before their handles exist, and
                // still get them after their handles are made again.
                UI_TerminalScreen terminal_screen = new UI_TerminalScreen();
                UI_RemoteControlStatuses statuses = new UI_RemoteControlStatuses();
                terminal_screen.SetScreen(screen.Item1, screen.Item2);
                statuses.SetStatus(status);
                Form host = Program.StartNewForm<Form>();
                // RecreateHandle is protected on Control, so it is called through reflection, on
                // the window's thread inside Invoke.
                MethodInfo recreate_handle = typeof(Control).GetMethod("RecreateHandle", BindingFlags.NonPublic | BindingFlags.Instance);
                host.Invoke((Action)(() =>
                {
                    host.Controls.Add(terminal_screen);
                    host.Controls.Add(statuses);
                    recreate_handle.Invoke(terminal_screen, null);
                    recreate_handle.Invoke(statuses, null);
                }));
                // Reads the static event's backing field and lists the objects whose handlers it
                // holds, showing that each control is still subscribed after its handle was made
                // again.
                Func<string, object[]> subscribers = event_name => ((Delegate)typeof(GALMERIX_RemoteControl).GetField(event_name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).GetInvocationList().Select(handler => handler.Target).ToArray();
                Assert.Contains(terminal_screen, subscribers("EventScreenFrameArrived"));
                Assert.Contains(statuses, subscribers("EventStatusFrameArrived"));
                // The window is closed on its own thread.
                host.Invoke((Action)host.Close);
            }
        }

        [Fact]
        public void DebugMessageInPartsArrivesAsLinesWithItsTaskColour()
        {
            using (DeviceStandIn device = new DeviceStandIn())
            {
                device.Connect();
                GALMERIX_RemoteControl.RequestScreenFrame(false);

                // The stand-in reports the keys in a message longer than one 32-byte part.
                Action<Color, string, string> handler = null;
                // Only a line starting with "keys:" is taken, so any other debug lines are passed
                // over.
                var line = DeviceStandIn.Await<Tuple<Color, string, string>>(
                    h => GALMERIX_DebugConsole.EventDebugMessageArrived += handler = (c, t, m) => h(Tuple.Create(c, t, m)),
                    h => GALMERIX_DebugConsole.EventDebugMessageArrived -= handler,
                    () => GALMERIX_RemoteControl.SendKeyPresses(Enumerable.Repeat(GALMERIX_RemoteControl.EKey.Nine, 20).ToArray()),
                    value => value.Item3.StartsWith("keys:"));

                // "keys:" followed by twenty " 9" pairs makes 45 characters, more than one 32-byte
                // part, so the parts must be joined into a single line.
                Assert.Equal("keys:" + string.Concat(Enumerable.Repeat(" 9", 20)), line.Item3);
                Assert.NotEqual(Color.Red, line.Item1);
                Assert.NotEqual(Color.Black, line.Item1);
            }
        }
    }
}
