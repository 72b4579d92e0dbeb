/*
 * Builds the whole dialog in the constructor: a label filling the form with the attribute values
 * on separate lines, and an OK button docked below it. Because the button is the AcceptButton and
 * has DialogResult.OK, a click or Enter closes the dialog when it is shown with ShowDialog.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PaxtonBridge
{
    // The About dialog: the program's title, version, copyright and description from its assembly attributes.
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The assembly must carry each of the three attributes read here. GetCustomAttribute
            // returns null for a missing one, and reading its property then throws
            // NullReferenceException.
            string title = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute))).Title;
            Label labelInfo = new Label();
            labelInfo.Dock = DockStyle.Fill;
            labelInfo.Padding = new Padding(12);
            labelInfo.Text = title + "\n" +
                             "Version " + assembly.GetName().Version + "\n" +
                             ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))).Copyright + "\n\n" +
                             ((AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyDescriptionAttribute))).Description;
            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.Dock = DockStyle.Bottom;
            okButton.DialogResult = DialogResult.OK;
            // The button, added last, is laid out first and takes the bottom edge. The Fill label
            // then gets only the space above it.
            this.Controls.Add(labelInfo);
            this.Controls.Add(okButton);
            this.AcceptButton = okButton;
            this.ClientSize = new Size(340, 160);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.Text = "About " + title;
        }
    }
}
