/*
 * Starts the WinForms program: Main builds the main form from a login and runs its message loop
 * only when that succeeds. The login is taken from three command-line arguments. Failing that, it
 * comes from the first line of the file at frmMain.IP_UserCfgPath, decrypted and split on ':' into
 * server, user, password and an optional fourth field.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Paxton.Net2.OemClientLibrary;

namespace PaxtonBridge
{
    static class Program
    {
        // PaxtonBridge.exe [server user password]
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            frmMain form = CreateMainForm(args);
            if (form != null)
            {
                Application.Run(form);
            }
        }

        // Logs in with the arguments, else with the login that frmMain saved; null when there is neither or the server refuses it.
        internal static frmMain CreateMainForm(string[] args)
        {
            string[] login = args;
            bool runAsService = false;
            // Three or more arguments take precedence over the saved file, and extra arguments are
            // ignored. With arguments, runAsService stays false.
            if (login.Length < 3 && File.Exists(frmMain.IP_UserCfgPath))
            {
                // A line decrypting to "server:admin:secret:YES" gives four fields and
                // runAsService true. Without the fourth field, runAsService is false.
                login = new RijndaelCryptor().DecryptString(File.ReadAllLines(frmMain.IP_UserCfgPath)[0]).Split(':');
                runAsService = login.Length > 3 && login[3] == "YES";
            }
            // Also reached when the saved line splits into fewer than three fields.
            if (login.Length < 3)
            {
                MessageBox.Show("PaxtonBridge.exe server user password", "Usage");
                return null;
            }
            OemClient net2Client = new OemClient(login[0], frmMain.Paxton_Server_Port);
            frmMain form = new frmMain(net2Client);
            if (!form.AuthenticateUser(login[1], login[2]))
            {
                // On a refused login, both the client and the form are disposed and null is
                // returned, so Main never calls Application.Run.
                net2Client.Dispose();
                form.Dispose();
                MessageBox.Show("Login failed", "Login failed");
                return null;
            }
            form.Paxton_Server_IP = login[0];
            form.username = login[1];
            form.password = login[2];
            form.bRunAsServiceSetting = runAsService;
            return form;
        }
    }
}
