/*
 * xUnit tests that drive frmMain through its named controls and TCP clients on the loopback
 * address. They cover: forwarding door events to every connected client and shutting down on Stop;
 * skipping and refusing ports that another program already holds; and stopping and restarting
 * around a server outage. xUnit creates a new instance for each test, so the constructor's
 * Ui.Reset call runs before every test.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace PaxtonBridge.Tests
{
    public class BridgeTests
    {
        public BridgeTests()
        {
            Ui.Reset();
        }

        /// <summary>
        /// The start button's captions are compared with their two leading spaces, "  Start" and "
        /// Stop".
        /// </summary>
        private static void PressStart(frmMain form)
        {
            Ui.Control<Button>(form, "btn_StartConnect").PerformClick();
            Assert.True(Ui.WaitFor(() => Ui.Control<Button>(form, "btn_StartConnect").Text == "  Stop"));
        }

        [Fact]
        public void StartForwardsEachDoorsEventsToItsClientsAndStopClosesThem()
        {
            frmMain form = Ui.Start(Ui.Login);
            Ui.Control<Button>(form, "btnSelectAllDoor").PerformClick();
            PressStart(form);
            Assert.True(Ui.WaitFor(() => Ui.Door(form, "Back door").SubItems[3].Text == "Running"));

            using (TcpClient first = new TcpClient("127.0.0.1", 6640))
            using (TcpClient second = new TcpClient("127.0.0.1", 6640))
            {
                Assert.Contains("Connected : Paxton Bridge IP(", Ui.Read(first, "-end-"));
                Ui.Read(second, "-end-");
                // The 1002 event is appended before the 1001 one. The asserts below expect only
                // the 1001 event on both clients.
                Ui.AppendToServer("event|1002|Bob Roe|222|20|Access granted|0|Card");
                Ui.AppendToServer("event|1001|Ann Lee|12345678|20|Access granted|0|Card");
                foreach (TcpClient client in new[] { first, second })
                {
                    string block = Ui.Read(client, "Card\n-end-\n");
                    // The expected lines map the appended fields in order: address, user, card
                    // number, type id and type text. Each block must end with the sub-type text
                    // "Card" and "-end-".
                    Assert.Contains("DoorAddr : 1001\nUser : Ann Lee\nCardNumber : 12345678\nEventTypeID : 20\nEventType : Access granted\n", block);
                    Assert.DoesNotContain("Bob Roe", block);
                }
                // After the event, the first client is also expected to receive the
                // "**keep-alive**" text.
                Assert.Equal("**keep-alive**", Ui.Read(first, "**keep-alive**"));

                Ui.Control<Button>(form, "btn_StartConnect").PerformClick();
                // Clicking the same button again is Stop, and the first client must then receive
                // text containing "Bridge stop : ".
                Assert.Contains("Bridge stop : ", Ui.Read(first, null));
            }
            Assert.True(Ui.WaitFor(() => Ui.Door(form, "Front door").SubItems[3].Text == "Stopped"));
            // Starting a listener on 6640 throws unless Stop released the port, so this line is
            // part of the check.
            TcpListener free = new TcpListener(IPAddress.Any, 6640);
            free.Start();
            free.Stop();
            Ui.Close(form);
        }

        [Fact]
        public void PortsHeldByAnotherProgramAreSkippedAndRefusedAtStart()
        {
            TcpListener held = new TcpListener(IPAddress.Any, 6640);
            held.Start();
            frmMain form = Ui.Start(Ui.Login);
            // With 6640 already held, Front door is expected to show 6641 in its port column.
            Assert.Equal("6641", Ui.Door(form, "Front door").SubItems[2].Text);

            // Back door comes first in the list and opens; when Front door's port is refused it is let go again.
            TcpListener heldLater = new TcpListener(IPAddress.Any, 6641);
            heldLater.Start();
            Ui.Control<Button>(form, "btnSelectAllDoor").PerformClick();
            // Pressing Start is expected to bring up a dialog whose text is "Start fail".
            Assert.Equal("Start fail", Ui.Dialog(() => Ui.Control<Button>(form, "btn_StartConnect").PerformClick()).Text);
            Ui.Pump(300);
            Assert.Equal("  Start", Ui.Control<Button>(form, "btn_StartConnect").Text);
            // After the refused start, no door may be left running.
            Assert.Equal("Stopped", Ui.Door(form, "Back door").SubItems[3].Text);
            heldLater.Stop();
            // With 6641 free again, the same ports must start normally.
            PressStart(form);
            held.Stop();
            Ui.Close(form);
        }

        [Fact]
        public void BridgeStopsWhileTheServerIsAwayAndStartsAgainWhenItReturns()
        {
            frmMain form = Ui.Start(Ui.Login);
            Ui.Door(form, "Front door").Checked = true;
            PressStart(form);
            using (TcpClient client = new TcpClient("127.0.0.1", 6640))
            {
                Ui.Read(client, "-end-");
                Ui.AppendToServer("offline");
                string bye = Ui.Read(client, null);
                Assert.Contains("Connection lost : Paxton server (127.0.0.1)", bye);
                Assert.Contains("Bridge stop : ", bye);
            }
            Assert.True(Ui.WaitFor(() => Ui.Control<Label>(form, "label_PaxtonServerConnectionStatus").Text.StartsWith("Connecting")));
            Assert.True(Ui.WaitFor(() => Ui.Control<Button>(form, "btn_StartConnect").Text == "  Start"));

            // The "online" line is expected to bring the bridge back on its own, without pressing
            // Start.
            Ui.AppendToServer("online");
            Assert.True(Ui.WaitFor(() => Ui.Control<Button>(form, "btn_StartConnect").Text == "  Stop"));
            Assert.Equal("Connected", Ui.Control<Label>(form, "label_PaxtonServerConnectionStatus").Text);
            using (TcpClient client = new TcpClient("127.0.0.1", 6640))
            {
                // A new client on 6640 after the automatic restart gets the same greeting as
                // before.
                Assert.Contains("Connected : Paxton Bridge IP(", Ui.Read(client, "-end-"));
            }
            Ui.Close(form);
        }
    }
}
