using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaxtonBridge.Tests
{
    // Drives the program as a user would: its own start, its window's controls, and the Net2 stand-in's file.
    static class Ui
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string PortCfg = Path.Combine(Dir, "port.cfg");
        public static readonly string[] Login = { "127.0.0.1", "user", "password" };

        // frmMain keeps its files beside the program that runs it, here the test host: point it at the tests' folder.
        static Ui()
        {
            typeof(frmMain).GetField("currentDirectory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Dir);
            frmMain.IP_UserCfgPath = Path.Combine(Dir, "ip_user.cfg");
        }

        // The stand-in's sample data, and neither port.cfg nor ip_user.cfg.
        public static void Reset()
        {
            File.WriteAllLines(Path.Combine(Dir, "net2server.txt"), new[] { "operator|1|user|password", "door|1001|Front door", "door|1002|Back door" });
            File.Delete(PortCfg);
            File.Delete(frmMain.IP_UserCfgPath);
        }

        public static void AppendToServer(string line)
        {
            File.AppendAllText(Path.Combine(Dir, "net2server.txt"), line + "\n");
        }

        public static frmMain Start(params string[] args)
        {
            frmMain form = Program.CreateMainForm(args);
            form.Show();
            Pump(300);
            return form;
        }

        // Closing frmMain ends the program (Application.Exit); the quit it posts is taken here, not by the next dialog.
        public static void Close(Form form)
        {
            form.Close();
            Pump(100);
        }

        public static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        public static ListViewItem Door(Form form, string name)
        {
            foreach (ListViewItem item in Control<ListView>(form, "lstDoors").Items)
            {
                if (item.Text == name)
                {
                    return item;
                }
            }
            return null;
        }

        // Calls the protected On... method that a click or a key of the user's raises.
        public static void Raise(object target, string method, object args)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new[] { args });
        }

        public static bool WaitFor(Func<bool> done, int milliseconds = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public static void Pump(int milliseconds)
        {
            WaitFor(() => false, milliseconds);
        }

        // Does what opens a modal dialog and answers the first new window: its accept button, else closing it.
        public static Form Dialog(Action action)
        {
            List<Form> before = new List<Form>();
            foreach (Form form in Application.OpenForms)
            {
                before.Add(form);
            }
            Form dialog = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 300;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (!before.Contains(form) && form.Visible)
                    {
                        timer.Stop();
                        dialog = form;
                        DialogBounds = form.Bounds;
                        if (form.AcceptButton != null)
                        {
                            form.AcceptButton.PerformClick();
                        }
                        else
                        {
                            form.Close();
                        }
                        return;
                    }
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            return dialog;
        }

        public static System.Drawing.Rectangle DialogBounds;

        // What the bridge sends until `until` has come, or until it closes the connection; the window works meanwhile.
        public static string Read(TcpClient client, string until)
        {
            StringBuilder text = new StringBuilder();
            byte[] buffer = new byte[4096];
            bool closed = false;
            WaitFor(delegate
            {
                while (!closed && client.Client.Poll(0, SelectMode.SelectRead))
                {
                    int count = client.GetStream().Read(buffer, 0, buffer.Length);
                    closed = count == 0;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, count));
                }
                return closed || (until != null && text.ToString().Contains(until));
            }, 10000);
            return text.ToString();
        }
    }
}
