/*
 * Checks the door list's Port column through the user's own gestures. A click on a Port cell opens
 * an editor box, and Enter commits the value. Each test then reads back the row, port.cfg and any
 * refusal message. Edits that should be refused run inside Ui.Dialog, which answers the modal
 * message that would otherwise block the test.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace PaxtonBridge.Tests
{
    public class DoorListTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the sample server
        /// data and no port.cfg or ip_user.cfg.
        /// </summary>
        public DoorListTests()
        {
            Ui.Reset();
        }

        // Clicks the door's Port cell, types the port into the box that opens there and presses Enter.
        private static void EditPort(frmMain form, string door, string port)
        {
            // SubItems[2] is the Port column, and the click lands in the middle of that cell so
            // the list's hit test picks the Port cell.
            Rectangle cell = Ui.Door(form, door).SubItems[2].Bounds;
            Ui.Raise(Ui.Control<ListView>(form, "lstDoors"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, cell.X + cell.Width / 2, cell.Y + cell.Height / 2, 0));
            NumericUpDown box = Ui.Control<NumericUpDown>(form, "numericUpDownPort");
            // The box must be open after the click and gone after Enter; a refusal message is
            // answered by Ui.Dialog before the last check runs.
            Assert.True(box.Visible);
            box.Text = port;
            Ui.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            Assert.False(box.Visible);
        }

        [Fact]
        public void EditedPortIsShownSavedAndKept()
        {
            frmMain form = Ui.Start(Ui.Login);
            EditPort(form, "Front door", "7005");
            Assert.Equal("7005", Ui.Door(form, "Front door").SubItems[2].Text);
            // The saved line holds the door number padded to eight digits, the port, then a flag:
            // 1001 becomes 00001001.
            Assert.Contains("00001001:7005:0", File.ReadAllLines(Ui.PortCfg));

            // Refresh rebuilds the rows, so the port still showing afterwards proves the edit is
            // kept.
            Ui.Control<Button>(form, "btn_RefreshList").PerformClick();
            Assert.Equal("7005", Ui.Door(form, "Front door").SubItems[2].Text);
            Ui.Close(form);
        }

        [Fact]
        public void DuplicateOrBusyPortIsRefusedCentredOnTheWindowAndTheOldPortComesBack()
        {
            frmMain form = Ui.Start(Ui.Login);
            // The window is moved to a known spot and given time to settle before the centring is
            // measured.
            form.Location = new Point(0, 0);
            Ui.Pump(300);
            // 6641 is already Back door's port, so the edit is refused.
            Form refusal = Ui.Dialog(() => EditPort(form, "Front door", "6641"));
            Assert.Equal("Port duplicated", refusal.Text);
            Point formCentre = new Point(form.Left + form.Width / 2, form.Top + form.Height / 2);
            Point dialogCentre = new Point(Ui.DialogBounds.Left + Ui.DialogBounds.Width / 2, Ui.DialogBounds.Top + Ui.DialogBounds.Height / 2);
            // The two centres may differ by up to 4 pixels in total across both axes.
            Assert.InRange(Math.Abs(formCentre.X - dialogCentre.X) + Math.Abs(formCentre.Y - dialogCentre.Y), 0, 4);
            Assert.Equal("6640", Ui.Door(form, "Front door").SubItems[2].Text);

            // Holding 7100 with a listener makes that port busy, and a busy port is refused under
            // a different title.
            TcpListener held = new TcpListener(IPAddress.Any, 7100);
            held.Start();
            Assert.Equal("Port invalid", Ui.Dialog(() => EditPort(form, "Front door", "7100")).Text);
            held.Stop();
            Assert.Equal("6640", Ui.Door(form, "Front door").SubItems[2].Text);
            // Neither edit was accepted, so port.cfg is never written.
            Assert.False(File.Exists(Ui.PortCfg));
            Ui.Close(form);
        }

        [Fact]
        public void PortHeaderSortsTheRowsAsNumbersUpThenDown()
        {
            // As numbers 10000 comes after 6640, but as text it comes before, so the order shows
            // that the sort is numeric.
            File.WriteAllLines(Ui.PortCfg, new[] { "00001001:10000:0" });
            frmMain form = Ui.Start(Ui.Login);
            ListView doors = Ui.Control<ListView>(form, "lstDoors");
            // The first click on the Port header sorts ascending and marks the header with "> ".
            Ui.Raise(doors, "OnColumnClick", new ColumnClickEventArgs(2));
            Assert.Equal("> Port", doors.Columns[2].Text);
            Assert.Equal(new[] { "6640", "10000" }, new[] { doors.Items[0].SubItems[2].Text, doors.Items[1].SubItems[2].Text });

            // A second click reverses the order and marks the header with "< ".
            Ui.Raise(doors, "OnColumnClick", new ColumnClickEventArgs(2));
            Assert.Equal("< Port", doors.Columns[2].Text);
            Assert.Equal(new[] { "10000", "6640" }, new[] { doors.Items[0].SubItems[2].Text, doors.Items[1].SubItems[2].Text });
            Ui.Close(form);
        }
    }
}
