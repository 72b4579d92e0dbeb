/*
 * Runs the program through Program.CreateMainForm, with or without a login on the command line,
 * then checks the main window, its buttons, the tray icon and the files it saves. Every test ends
 * with Ui.Close, so the exit that the window posts is taken before the next test starts. The
 * service test chains two starts. The first start saves the login with the service flag, and the
 * second has no arguments and must bring up the bridge from the saved login.
 */
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PaxtonBridge.Tests
{
    public class StartTests
    {
        /// <summary>
        /// A fresh instance for each test, so every test starts from the same files.
        /// </summary>
        public StartTests()
        {
            Ui.Reset();
        }

        [Fact]
        public void LoginFromTheArgumentsOpensTheWindowAndClosingSavesIt()
        {
            frmMain form = Ui.Start(Ui.Login);
            Assert.True(form.Visible);
            // The label ends with the server address taken from the first argument.
            Assert.EndsWith(" 127.0.0.1", Ui.Control<Label>(form, "label_PaxtonServer_IP").Text);
            // Both doors from the sample server data are listed.
            Assert.Equal(2, Ui.Control<ListView>(form, "lstDoors").Items.Count);

            Ui.Close(form);
            // Closing saves the login encrypted as address, user, password and service flag, which
            // is NO when the checkbox was never ticked.
            Assert.Equal("127.0.0.1:user:password:NO", new RijndaelCryptor().DecryptString(File.ReadAllText(frmMain.IP_UserCfgPath).Trim()));
            Assert.Contains("Program colsed", File.ReadAllText(Path.Combine(Ui.Dir, "PaxtonBridge.log")));
        }

        [Fact]
        public void WrongPasswordOrNoLoginEndsTheStart()
        {
            // Both failures show a modal message and return null instead of a form: a wrong
            // password gives "Login failed" and no arguments gives "Usage".
            Assert.Equal("Login failed", Ui.Dialog(() => Assert.Null(Program.CreateMainForm(new[] { "127.0.0.1", "user", "wrong" }))).Text);
            Assert.Equal("Usage", Ui.Dialog(() => Assert.Null(Program.CreateMainForm(new string[0]))).Text);
            // No window is left open after either failure.
            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void ServiceCheckboxSavesTheLoginThatTheNextStartRunsTheBridgeWith()
        {
            // Front door's entry ends in 1 and Back door's in 0, which the second start shows as
            // Running and Stopped.
            File.WriteAllLines(Ui.PortCfg, new[] { "00001001:6640:1", "00001002:6641:0" });
            frmMain form = Ui.Start(Ui.Login);
            CheckBox checkBox = Ui.Control<CheckBox>(form, "checkBox1");

            // A file where Mono would keep the loader service's key: it can't be written, and the setting stays off.
            string keyFolder = "/etc/mono/registry/LocalMachine/software/paxtonbridgeloaderservice";
            // The key is removed first, so the blocking file alone decides the outcome of the
            // first click.
            Registry.LocalMachine.OpenSubKey("SOFTWARE", true).DeleteSubKeyTree("PaxtonBridgeLoaderService", false);
            File.WriteAllText(keyFolder, "");
            Ui.Raise(checkBox, "OnClick", System.EventArgs.Empty);
            // The result arrives asynchronously, and the checkbox and Close button being enabled
            // again marks that it has finished.
            bool answered = Ui.WaitFor(() => checkBox.Enabled && Ui.Control<Button>(form, "btnClose").Enabled);
            // The blocking file is removed before the asserts, so a failing assert leaves nothing
            // behind to block the second click.
            File.Delete(keyFolder);
            Assert.True(answered);
            Assert.False(checkBox.Checked);
            Assert.True(form.Visible);

            // Once the key can be written, the second click hides the window, stores the program
            // path under the loader key, and saves the login with YES.
            Ui.Raise(checkBox, "OnClick", System.EventArgs.Empty);
            Assert.True(Ui.WaitFor(() => checkBox.Enabled));

            Assert.False(form.Visible);
            Assert.Equal(Application.ExecutablePath, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PaxtonBridgeLoaderService").GetValue("PaxtonBridge"));
            Assert.Equal("127.0.0.1:user:password:YES", new RijndaelCryptor().DecryptString(File.ReadAllText(frmMain.IP_UserCfgPath).Trim()));
            Ui.Close(form);

            // With no arguments, the login comes from ip_user.cfg, and its YES flag makes the
            // start run the doors marked in port.cfg.
            form = Ui.Start();
            Assert.Equal("Running", Ui.Door(form, "Front door").SubItems[3].Text);
            Assert.Equal("Stopped", Ui.Door(form, "Back door").SubItems[3].Text);
            // Front door's bridge listens on 6640 and greets a new client with text ending in
            // -end-.
            using (TcpClient client = new TcpClient("127.0.0.1", 6640))
            {
                Assert.Contains("Connected : Paxton Bridge IP(", Ui.Read(client, "-end-"));
            }
            Ui.Close(form);
        }

        [Fact]
        public void AboutShowsTheProgramAndOkClosesIt()
        {
            frmMain form = Ui.Start(Ui.Login);
            // Ui.Dialog presses the About box's accept button, so the box is already hidden when
            // checked.
            Form about = Ui.Dialog(() => Ui.Control<Button>(form, "btnAbout").PerformClick());
            Assert.IsType<AboutBox>(about);
            // The version text must match frmMain's own assembly version.
            Assert.Contains("Version " + typeof(frmMain).Assembly.GetName().Version, about.Controls[0].Text);
            Assert.False(about.Visible);
            Ui.Close(form);
        }

        [Fact]
        public void DoorsGetPortsFrom6640OrFromPortCfgAndRefreshShowsNewDoors()
        {
            // Only Back door has a saved port, so Front door gets 6640.
            File.WriteAllLines(Ui.PortCfg, new[] { "00001002:7002:0" });
            frmMain form = Ui.Start(Ui.Login);
            Assert.Equal("6640", Ui.Door(form, "Front door").SubItems[2].Text);
            Assert.Equal("7002", Ui.Door(form, "Back door").SubItems[2].Text);

            // A door added to the server file appears only after Refresh, and it gets 6641 while
            // 6640 is Front door's.
            Ui.AppendToServer("door|1003|Side door");
            Ui.Control<Button>(form, "btn_RefreshList").PerformClick();
            // The second column shows the door number padded to eight digits.
            Assert.Equal("00001003", Ui.Door(form, "Side door").SubItems[1].Text);
            Assert.Equal("6641", Ui.Door(form, "Side door").SubItems[2].Text);
            Ui.Close(form);
        }

        [Fact]
        public void SelectAllTicksEveryDoorAndDeselectAllClearsThem()
        {
            frmMain form = Ui.Start(Ui.Login);
            ListView doors = Ui.Control<ListView>(form, "lstDoors");
            Ui.Control<Button>(form, "btnSelectAllDoor").PerformClick();
            // Both sample doors are ticked.
            Assert.Equal(2, doors.CheckedItems.Count);
            Ui.Control<Button>(form, "btnUnSelectAllDoor").PerformClick();
            Assert.Empty(doors.CheckedItems);
            Ui.Close(form);
        }

        [Fact]
        public void MinimisedWindowHidesInTheTrayAndTheIconBringsItBack()
        {
            frmMain form = Ui.Start(Ui.Login);
            // notifyIcon1 is private, so it is read by reflection.
            NotifyIcon icon = (NotifyIcon)typeof(frmMain).GetField("notifyIcon1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            form.WindowState = FormWindowState.Minimized;
            // Minimising hides the window asynchronously, so the test waits for that before
            // checking the tray icon.
            Assert.True(Ui.WaitFor(() => !form.Visible));
            Assert.True(icon.Visible);

            // Mono shows the window again, then reads the window manager's stale "minimised" and hides it again;
            // what frmMain asks for is that the window is back to normal and the icon gone.
            Ui.Raise(icon, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.True(Ui.WaitFor(() => form.WindowState == FormWindowState.Normal));
            Assert.False(icon.Visible);
            Ui.Close(form);
        }
    }
}
