using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using tcpServer;
using System.ServiceProcess;
using System.Security.Principal;
using Paxton.Net2.OemClientLibrary;
using Microsoft.Win32;
using System.Threading;
using CenterDlg;

namespace PaxtonBridge
{
    public class frmMain : Form
    {
        /// <summary>
        /// Texts shown in the status column (subitem 3); displayStatus compares against them before
        /// writing so an unchanged cell is not redrawn.
        /// </summary>
        private const string ServerPortStart = "Running";
        private const string ServerPortStop = "Stopped";
        private const string cConnected = "Connected";
        private const string cConnecting = "Connecting";
        /// <summary>
        /// The leading spaces matter: btn_StartConnect_Click and timer3_Tick compare the button's
        /// Text with these constants exactly, and the designer sets the same "  Start" text.
        /// </summary>
        private const string sButtonStart = "  Start";
        private const string sButtonStop = "  Stop";
        /// <summary>
        /// Static, so it is set before the instance field initializers below build PortCfgPath from
        /// it.
        /// </summary>
        private static string currentDirectory = Application.StartupPath;
        private string Paxton_Bridge_IP = "localhost";
        /// <summary>
        /// One entry per checked door: Item1 is the listener, Item2 its TCP port, Item3 the Net2
        /// door address and Item4 the door name. GetAvailableDoorsList rebuilds it on every Start;
        /// after Stop the entries stay with closed listeners, so displayStatus and
        /// sendMessageToTCPClient still iterate them.
        /// </summary>
        private List <Tuple<TcpServer, int, int, string>> list_tcpServer = new List<Tuple<TcpServer, int, int, string>>();
        /// <summary>
        /// Milliseconds of silence before a keep-alive; timer3 ticks every 1000 ms, so an idle
        /// listener gets one between 5 and about 6 seconds after its last send.
        /// </summary>
        private const int iKeepAliveInterval = 5000;
        /// <summary>
        /// Each line is "address:port:selected", written by SavePortInfo and read by
        /// LoadPortByDoorAddress and LoadPreCheckedDoor.
        /// </summary>
        private string PortCfgPath = currentDirectory + "\\port.cfg";
        /// <summary>
        /// Credentials used by MonitorPaxtonServerReconnectStatus to authenticate again and by
        /// SaveAutoLoginInfo.
        /// </summary>
        public string username = "user";
        public string password = "password";
        /// <summary>
        /// frmMain_Load copies this into the address label once, so a later change is not shown
        /// there.
        /// </summary>
        public string Paxton_Server_IP = "localhost";
        public static int Paxton_Server_Port = 8025;
        /// <summary>
        /// Holds a single encrypted line written by SaveAutoLoginInfo; each write replaces the
        /// file.
        /// </summary>
        public static string IP_UserCfgPath = currentDirectory + "\\ip_user.cfg";
        /// <summary>
        /// Used both as the Windows service name for ServiceHelper and as the subkey under
        /// HKLM\SOFTWARE that WriteExePathForLoaderService writes.
        /// </summary>
        private const string serviceName = "PaxtonBridgeLoaderService";

        private OemClient _net2Client;

        /// <summary>
        /// Shadow Enabled values: event handlers set these instead of touching the controls, and
        /// timer1_Tick copies each one onto its control when they differ.
        /// </summary>
        private bool btn_StartConnectEnabled = true;
        private bool lstDoorsEnabled = true;
        private bool btn_RefreshListEnabled = true;
        private bool btnSelectAllDoorEnabled = true;
        private bool btnUnSelectAllDoorEnabled = true;
        /// <summary>
        /// Set by the reconnect handler after a successful authentication and consumed once by
        /// timer1_Tick.
        /// </summary>
        private bool bReconnectPaxtonServer = false;
        /// <summary>
        /// Records whether the bridge was running when the server connection was lost, so
        /// timer1_Tick restarts it after reconnecting.
        /// </summary>
        private bool bIsStartBeforePaxtonServerDisconnected = false;
        /// <summary>
        /// True while timer1_Tick performs reconnect work; a tick that sees it set returns at once.
        /// </summary>
        private bool bReconnectStarting = false;

        // PaxtonStatus {cConnecting, cConnected}
        private string PaxtonStatus = cConnected;
        /// <summary>
        /// Wanted text of the start button; timer1_Tick applies it and swaps the icon to match.
        /// </summary>
        private string StartButton = sButtonStart;
        /// <summary>
        /// Header currently marked with a "&gt; " or "&lt; " prefix; sortColumn strips two
        /// characters from it whenever a new sort is applied.
        /// </summary>
        private ColumnHeader SortingColumn = null;
        /// <summary>
        /// Drives the dot animation in timer2_Tick and cycles through 0 to 6.
        /// </summary>
        private int cConnectingCount = 0;
        /// <summary>
        /// Copied into checkBox1 on load and, when true, makes frmMain_Shown start the bridge from
        /// port.cfg and minimise to the tray.
        /// </summary>
        public bool bRunAsServiceSetting = false;

        /// <summary>
        /// Takes an OemClient created by the caller; the form never connects it itself but disposes
        /// it in frmMain_FormClosed.
        /// </summary>
        public frmMain(OemClient net2Client)
        {
            InitializeComponent();
            // The icon is loaded here because the designer code does not set it;
            // lstDoors_DrawSubItem draws it in every Port cell.
            updownIcon = global::PaxtonBridge.Properties.Resources.updownIcon;
            _net2Client = net2Client;
        }

        /// <summary>
        /// Releases the designer container, which owns the three timers and the tray icon.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout. Points that matter elsewhere: numericUpDownPort is hidden and limited
        /// to 1024–65534 because it serves as the in-place editor for the Port column; lstDoors is
        /// OwnerDraw, so its DrawSubItem and DrawColumnHeader handlers must draw every cell; timer2
        /// ticks every 500 ms, timer3 every 1000 ms, and timer1 keeps the Forms default interval.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.btnClose = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.numericUpDownPort = new System.Windows.Forms.NumericUpDown();
            this.label_PaxtonServerConnection = new System.Windows.Forms.Label();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.label_bridge_IP = new System.Windows.Forms.Label();
            this.label_PaxtonServer_IP = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label_PaxtonServerConnectionStatus = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.lstDoors = new ListViewEx.ListViewEx();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.btnAbout = new System.Windows.Forms.Button();
            this.btn_RefreshList = new System.Windows.Forms.Button();
            this.btn_StartConnect = new System.Windows.Forms.Button();
            this.btnUnSelectAllDoor = new System.Windows.Forms.Button();
            this.btnSelectAllDoor = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.timer3 = new System.Windows.Forms.Timer(this.components);
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.RunCheckBoxWorker = new System.ComponentModel.BackgroundWorker();
            this.MinimisationWorker = new System.ComponentModel.BackgroundWorker();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.Location = new System.Drawing.Point(405, 425);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 21);
            this.btnClose.TabIndex = 22;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // numericUpDownPort
            // 
            this.numericUpDownPort.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numericUpDownPort.Location = new System.Drawing.Point(257, 137);
            this.numericUpDownPort.Maximum = new decimal(new int[] {
            65534,
            0,
            0,
            0});
            this.numericUpDownPort.Minimum = new decimal(new int[] {
            1024,
            0,
            0,
            0});
            this.numericUpDownPort.Name = "numericUpDownPort";
            this.numericUpDownPort.Size = new System.Drawing.Size(80, 22);
            this.numericUpDownPort.TabIndex = 38;
            this.numericUpDownPort.Value = new decimal(new int[] {
            1024,
            0,
            0,
            0});
            this.numericUpDownPort.Visible = false;
            // 
            // label_PaxtonServerConnection
            // 
            this.label_PaxtonServerConnection.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label_PaxtonServerConnection.AutoSize = true;
            this.label_PaxtonServerConnection.Font = new System.Drawing.Font("PMingLiU", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_PaxtonServerConnection.Location = new System.Drawing.Point(21, 405);
            this.label_PaxtonServerConnection.Name = "label_PaxtonServerConnection";
            this.label_PaxtonServerConnection.Size = new System.Drawing.Size(145, 12);
            this.label_PaxtonServerConnection.TabIndex = 39;
            this.label_PaxtonServerConnection.Text = "Server connection status:";
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "Brivedor Bridge_TCP Server_Paxton";
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            // 
            // label_bridge_IP
            // 
            this.label_bridge_IP.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label_bridge_IP.AutoSize = true;
            this.label_bridge_IP.Location = new System.Drawing.Point(21, 21);
            this.label_bridge_IP.Name = "label_bridge_IP";
            this.label_bridge_IP.Size = new System.Drawing.Size(96, 12);
            this.label_bridge_IP.TabIndex = 42;
            this.label_bridge_IP.Text = "Bridge IP Address: ";
            // 
            // label_PaxtonServer_IP
            // 
            this.label_PaxtonServer_IP.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label_PaxtonServer_IP.AutoSize = true;
            this.label_PaxtonServer_IP.Location = new System.Drawing.Point(21, 43);
            this.label_PaxtonServer_IP.Name = "label_PaxtonServer_IP";
            this.label_PaxtonServer_IP.Size = new System.Drawing.Size(111, 12);
            this.label_PaxtonServer_IP.TabIndex = 43;
            this.label_PaxtonServer_IP.Text = "Paxton server Address:";
            // 
            // label4
            // 
            this.label4.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(21, 63);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(63, 12);
            this.label4.TabIndex = 44;
            this.label4.Text = "Channel list:";
            // 
            // label_PaxtonServerConnectionStatus
            // 
            this.label_PaxtonServerConnectionStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label_PaxtonServerConnectionStatus.AutoSize = true;
            this.label_PaxtonServerConnectionStatus.Font = new System.Drawing.Font("PMingLiU", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.label_PaxtonServerConnectionStatus.Location = new System.Drawing.Point(209, 405);
            this.label_PaxtonServerConnectionStatus.Name = "label_PaxtonServerConnectionStatus";
            this.label_PaxtonServerConnectionStatus.Size = new System.Drawing.Size(55, 12);
            this.label_PaxtonServerConnectionStatus.TabIndex = 45;
            this.label_PaxtonServerConnectionStatus.Text = "Connected";
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.Location = new System.Drawing.Point(35, 600);
            this.button1.Margin = new System.Windows.Forms.Padding(4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(39, 32);
            this.button1.TabIndex = 46;
            this.button1.Text = "Close";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // timer2
            // 
            this.timer2.Interval = 500;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // lstDoors
            // 
            this.lstDoors.AllowColumnReorder = true;
            this.lstDoors.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstDoors.CheckBoxes = true;
            this.lstDoors.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.lstDoors.DoubleClickActivation = false;
            this.lstDoors.Font = new System.Drawing.Font("PMingLiU", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(136)));
            this.lstDoors.FullRowSelect = true;
            this.lstDoors.GridLines = true;
            this.lstDoors.Location = new System.Drawing.Point(23, 119);
            this.lstDoors.Name = "lstDoors";
            this.lstDoors.OwnerDraw = true;
            this.lstDoors.Size = new System.Drawing.Size(457, 272);
            this.lstDoors.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lstDoors.TabIndex = 35;
            this.lstDoors.UseCompatibleStateImageBehavior = false;
            this.lstDoors.View = System.Windows.Forms.View.Details;
            this.lstDoors.SubItemClicked += new ListViewEx.SubItemEventHandler(this.lstDoors_SubItemClicked);
            this.lstDoors.SubItemEndEditing += new ListViewEx.SubItemEndEditingEventHandler(this.lstDoors_SubItemEndEditing);
            this.lstDoors.ColumnClick += new ColumnClickEventHandler(this.lstDoors_ColumnClick);
            this.lstDoors.DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(this.lstDoors_DrawColumnHeader);
            this.lstDoors.DrawSubItem += new DrawListViewSubItemEventHandler(this.lstDoors_DrawSubItem);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Door name";
            this.columnHeader1.Width = 130;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Serial number";
            this.columnHeader2.Width = 120;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Port";
            this.columnHeader3.Width = 70;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "TCP Server Status";
            this.columnHeader4.Width = 110;
            // 
            // btnAbout
            // 
            this.btnAbout.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAbout.AutoSize = true;
            this.btnAbout.BackColor = System.Drawing.SystemColors.Control;
            this.btnAbout.BackgroundImage = global::PaxtonBridge.Properties.Resources.icon25_i_enable;
            this.btnAbout.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnAbout.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.btnAbout.FlatAppearance.BorderSize = 0;
            this.btnAbout.FlatAppearance.MouseOverBackColor = System.Drawing.Color.LightGray;
            this.btnAbout.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAbout.Location = new System.Drawing.Point(21, 429);
            this.btnAbout.Name = "btnAbout";
            this.btnAbout.Size = new System.Drawing.Size(35, 33);
            this.btnAbout.TabIndex = 46;
            this.btnAbout.UseVisualStyleBackColor = false;
            this.btnAbout.Click += new System.EventHandler(this.btnAbout_Click);
            // 
            // btn_RefreshList
            // 
            this.btn_RefreshList.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btn_RefreshList.AutoSize = true;
            this.btn_RefreshList.Image = global::PaxtonBridge.Properties.Resources.icon20_refresh_enable;
            this.btn_RefreshList.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_RefreshList.Location = new System.Drawing.Point(232, 85);
            this.btn_RefreshList.Name = "btn_RefreshList";
            this.btn_RefreshList.Size = new System.Drawing.Size(100, 26);
            this.btn_RefreshList.TabIndex = 41;
            this.btn_RefreshList.Text = "  Refresh";
            this.btn_RefreshList.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btn_RefreshList.UseVisualStyleBackColor = true;
            this.btn_RefreshList.Click += new System.EventHandler(this.btn_RefreshList_Click);
            // 
            // btn_StartConnect
            // 
            this.btn_StartConnect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btn_StartConnect.AutoSize = true;
            this.btn_StartConnect.Image = global::PaxtonBridge.Properties.Resources.icon20_strat_enable;
            this.btn_StartConnect.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_StartConnect.Location = new System.Drawing.Point(337, 85);
            this.btn_StartConnect.Name = "btn_StartConnect";
            this.btn_StartConnect.Size = new System.Drawing.Size(100, 26);
            this.btn_StartConnect.TabIndex = 40;
            this.btn_StartConnect.Text = "  Start";
            this.btn_StartConnect.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btn_StartConnect.UseVisualStyleBackColor = true;
            this.btn_StartConnect.Click += new System.EventHandler(this.btn_StartConnect_Click);
            // 
            // btnUnSelectAllDoor
            // 
            this.btnUnSelectAllDoor.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnUnSelectAllDoor.AutoSize = true;
            this.btnUnSelectAllDoor.Image = global::PaxtonBridge.Properties.Resources.icon20_DelAll_enable;
            this.btnUnSelectAllDoor.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnUnSelectAllDoor.Location = new System.Drawing.Point(127, 85);
            this.btnUnSelectAllDoor.Name = "btnUnSelectAllDoor";
            this.btnUnSelectAllDoor.Size = new System.Drawing.Size(100, 26);
            this.btnUnSelectAllDoor.TabIndex = 37;
            this.btnUnSelectAllDoor.Text = "  Deselect All";
            this.btnUnSelectAllDoor.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnUnSelectAllDoor.UseVisualStyleBackColor = true;
            this.btnUnSelectAllDoor.Click += new System.EventHandler(this.btnUnSelectAllDoor_Click);
            // 
            // btnSelectAllDoor
            // 
            this.btnSelectAllDoor.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSelectAllDoor.AutoSize = true;
            this.btnSelectAllDoor.Image = global::PaxtonBridge.Properties.Resources.icon20_SelectAll_enable;
            this.btnSelectAllDoor.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSelectAllDoor.Location = new System.Drawing.Point(21, 85);
            this.btnSelectAllDoor.Name = "btnSelectAllDoor";
            this.btnSelectAllDoor.Size = new System.Drawing.Size(100, 26);
            this.btnSelectAllDoor.TabIndex = 1;
            this.btnSelectAllDoor.Text = "  Select All";
            this.btnSelectAllDoor.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnSelectAllDoor.UseVisualStyleBackColor = true;
            this.btnSelectAllDoor.Click += new System.EventHandler(this.btnSelectAllDoor_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImage = global::PaxtonBridge.Properties.Resources.icon25_connected_enable;
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pictureBox1.Location = new System.Drawing.Point(170, 394);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(2);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(38, 28);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 47;
            this.pictureBox1.TabStop = false;
            // 
            // timer3
            // 
            this.timer3.Interval = 1000;
            this.timer3.Tick += new System.EventHandler(this.timer3_Tick);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(60, 437);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(203, 16);
            this.checkBox1.TabIndex = 48;
            this.checkBox1.Text = "Run Paxton bridge as windows service";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.Click += new System.EventHandler(this.checkBox1_Click);
            // 
            // RunCheckBoxWorker
            // 
            this.RunCheckBoxWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.RunCheckBoxWorker_DoWork);
            this.RunCheckBoxWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.RunCheckBoxWorker_RunWorkerCompleted);
            // 
            // MinimisationWorker
            // 
            this.MinimisationWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.MinimisationWorker_DoWork);
            this.MinimisationWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.MinimisationWorker_RunWorkerCompleted);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(494, 478);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.btnAbout);
            this.Controls.Add(this.label_PaxtonServerConnectionStatus);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label_PaxtonServer_IP);
            this.Controls.Add(this.label_bridge_IP);
            this.Controls.Add(this.btn_RefreshList);
            this.Controls.Add(this.btn_StartConnect);
            this.Controls.Add(this.label_PaxtonServerConnection);
            this.Controls.Add(this.numericUpDownPort);
            this.Controls.Add(this.btnUnSelectAllDoor);
            this.Controls.Add(this.btnSelectAllDoor);
            this.Controls.Add(this.lstDoors);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Brivedor Bridge_TCP Server_Paxton";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmMain_FormClosed);
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.Shown += new System.EventHandler(this.frmMain_Shown);
            this.SizeChanged += new System.EventHandler(this.frmMain_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// Columns by index: 0 door name, 1 door address as eight digits, 2 TCP port, 3 listener
        /// status; the code reads cells by these indexes.
        /// </summary>
        private ListViewEx.ListViewEx lstDoors;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button btnSelectAllDoor;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.Button btnUnSelectAllDoor;
        private System.Windows.Forms.NumericUpDown numericUpDownPort;
        private System.Windows.Forms.Label label_PaxtonServerConnection;
        private System.Windows.Forms.Button btn_StartConnect;
        private System.Windows.Forms.Button btn_RefreshList;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        /// <summary>
        /// Drawn at the right edge of each Port cell to mark it as editable.
        /// </summary>
        private System.Drawing.Icon updownIcon;
        private System.Windows.Forms.Label label_bridge_IP;
        private System.Windows.Forms.Label label_PaxtonServer_IP;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label_PaxtonServerConnectionStatus;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button btnAbout;
        /// <summary>
        /// Shows the connected or disconnected icon; timer2_Tick and displayStatus swap it.
        /// </summary>
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.Timer timer3;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.ComponentModel.BackgroundWorker RunCheckBoxWorker;
        private System.ComponentModel.BackgroundWorker MinimisationWorker;

        #endregion

        /// <summary>
        /// Closes every listener and stops monitoring its door before disposing the client, because
        /// StopMonitoringAcu needs the live client. Last, the login settings are saved with the
        /// checkbox's current state.
        /// </summary>
        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            foreach (Tuple<TcpServer, int, int, string> current in list_tcpServer)
            {
                current.Item1.Close();
                _net2Client.StopMonitoringAcu(current.Item3);
            }
            if (_net2Client != null)
            {
                _net2Client.Dispose();
                _net2Client = null;
            }
            Logger.log("Program colsed");
            base.Dispose();
            if (Application.AllowQuit)
                Application.Exit();
            this.SaveAutoLoginInfo(this.Paxton_Server_IP, this.username, this.password, this.checkBox1.Checked);
        }

        /// <summary>
        /// LoadAllDoorsList runs first and calls the client directly, so the client passed to the
        /// constructor must already be connected. The disconnect and reconnect handlers are
        /// attached here, once per form. Setting Checked from code does not raise Click, so this
        /// does not start the service worker.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            LoadAllDoorsList();
            this.Paxton_Bridge_IP = LocalIPAddress();
            label_bridge_IP.Text = label_bridge_IP.Text + " " + this.Paxton_Bridge_IP;
            label_PaxtonServer_IP.Text = label_PaxtonServer_IP.Text + " " + this.Paxton_Server_IP;
            timer1.Enabled = true;
            timer2.Enabled = true;
            _net2Client.Net2ServerDisconnected += new OemClient.Net2ServerDisconnectedHandler(MonitorPaxtonServerDisconnectStatus);
            _net2Client.Net2ServerReconnected += new OemClient.Net2ServerReconnectedHandler(MonitorPaxtonServerReconnectStatus);
            checkBox1.Checked = this.bRunAsServiceSetting;
        }

        /// <summary>
        /// Stops the UI polling timers so no tick touches controls while the form closes; timer3 is
        /// stopped only by Stop.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            timer1.Enabled = false;
            timer2.Enabled = false;
        }

        /// <summary>
        /// In service mode the bridge starts in auto mode, with checked doors taken from port.cfg.
        /// Minimising waits on a worker until a shell process exists.
        /// </summary>
        private void frmMain_Shown(object sender, EventArgs e)
        {
            if (this.bRunAsServiceSetting)
            {
                Start(false);
                this.MinimisationWorker.RunWorkerAsync();
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Only changes check marks; Start reads them later.
        /// </summary>
        private void btnSelectAllDoor_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem current in this.lstDoors.Items)
            {
                current.Checked = true;
            }
        }

        private void btnUnSelectAllDoor_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem current in this.lstDoors.Items)
            {
                current.Checked = false;
            }
        }

        /// <summary>
        /// The status column (index 3) is not sortable.
        /// </summary>
        private void lstDoors_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == 0 || e.Column == 1 || e.Column == 2)
            {
                this.sortColumn(sender, e);
            }
        }

        /// <summary>
        /// Only the Port column (subitem 2) is editable, using the hidden NumericUpDown as the
        /// editor over the clicked cell.
        /// </summary>
        private void lstDoors_SubItemClicked(object sender, ListViewEx.SubItemEventArgs e)
        {
            if (e.SubItem == 2)
            {
                this.lstDoors.StartEditing(this.numericUpDownPort, e.Item, e.SubItem);
            }
        }

        /// <summary>
        /// With OwnerDraw on, every column except Port falls back to default drawing. For Port, a
        /// square icon the height of the row is drawn 20 px from the right edge: a cell at x=250,
        /// width 70, height 17 gets its icon at x=300, 17×17, and then the text.
        /// </summary>
        private void lstDoors_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            if (e.Header != this.columnHeader3)
            {
                e.DrawDefault = true;
                return;
            }
            Rectangle bounds = e.Bounds;
            Rectangle rectangle = new Rectangle(bounds.X + (e.Bounds.Width - 20), e.Bounds.Y, e.Bounds.Height, e.Bounds.Height);
            e.Graphics.DrawIcon(this.updownIcon, rectangle);
            e.DrawText();
        }

        /// <summary>
        /// OwnerDraw also covers headers, so they must opt back into default drawing to be seen.
        /// </summary>
        private void lstDoors_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// The new text is written into the cell before validating because
        /// CheckIfDuplicatePort(index) reads the cells. An empty value, a port used by another row
        /// or a port that fails the bind test restores the old text in both the cell and the
        /// editor's DisplayText. Otherwise port.cfg is rewritten at once, with the current check
        /// marks.
        /// </summary>
        private void lstDoors_SubItemEndEditing(object sender, ListViewEx.SubItemEndEditingEventArgs e)
        {
            if (e.SubItem == 2)
            {
                string oldPort = e.Item.SubItems[2].Text;
                e.Item.SubItems[2].Text = e.DisplayText;
                if ("" == e.Item.SubItems[2].Text || CheckIfDuplicatePort(e.Item.Index) || !this.CheckIfPortAvailable(Convert.ToInt32(e.Item.SubItems[2].Text), true))
                {
                    e.DisplayText = oldPort;
                    e.Item.SubItems[2].Text = oldPort;
                    return;
                }
                this.SavePortInfo();
            }
        }

        /// <summary>
        /// The choice rests on the button's Text, which timer1_Tick updates from StartButton.
        /// </summary>
        private void btn_StartConnect_Click(object sender, EventArgs e)
        {
            if (btn_StartConnect.Text == sButtonStart)
            {
                Start(true);
            }
            else
            {
                Stop(true);
            }
        }

        private void btn_RefreshList_Click(object sender, EventArgs e)
        {
            this.LoadAllDoorsList();
        }

        /// <summary>
        /// Runs on the UI thread, so it is the one place where reconnect work and control updates
        /// happen.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The flags are read and changed under the lock so that a reconnect request is taken
            // over exactly once: bReconnectPaxtonServer is cleared as bReconnectStarting is set.
            lock (this)
            {
                if (bReconnectStarting) {
                    return;
                    }
                if (bReconnectPaxtonServer) {
                    bReconnectStarting = true;
                    bReconnectPaxtonServer = false;
                }
                else {
                    bReconnectStarting = false;
                }
            }

            // Reloading the list clears every check mark. Start(false) restores them from
            // port.cfg's selected flags, which SavePortInfo wrote at the last Start, and reopens
            // the listeners; if the bridge was idle, only the controls are re-enabled.
            if (bReconnectStarting) {
                try {
                    LoadAllDoorsList();
                    if (bIsStartBeforePaxtonServerDisconnected)
                    {
                        Start(false);
                    }
                    else
                    {
                        btn_StartConnectEnabled = true;
                        lstDoorsEnabled = true;
                        btn_RefreshListEnabled = true;
                        btnSelectAllDoorEnabled = true;
                        btnUnSelectAllDoorEnabled = true;
                    }
                }
                finally {
                    // Cleared in finally so that an exception during reload or restart does not
                    // block later reconnects.
                    bReconnectStarting = false;
                }
            }

            // redraw controls
            if (btn_StartConnect.Enabled != btn_StartConnectEnabled) { 
                // Each control is written only when it differs from its shadow flag, so a tick
                // with no change causes no redraw.
                btn_StartConnect.Enabled = btn_StartConnectEnabled; 
            }
            if(lstDoors.Enabled != lstDoorsEnabled) { 
                lstDoors.Enabled = lstDoorsEnabled; 
            }
            if (btn_RefreshList.Enabled != btn_RefreshListEnabled) { 
                btn_RefreshList.Enabled = btn_RefreshListEnabled; 
            }
            if (btnSelectAllDoor.Enabled != btnSelectAllDoorEnabled) { 
                btnSelectAllDoor.Enabled = btnSelectAllDoorEnabled; 
            }
            if (btnUnSelectAllDoor.Enabled != btnUnSelectAllDoorEnabled) { 
                btnUnSelectAllDoor.Enabled = btnUnSelectAllDoorEnabled; 
            }

            // Refreshes the status column and the connection label on every tick.
            displayStatus();
            // Text and icon change together, and only when StartButton differs from what is shown.
            if (btn_StartConnect.Text != StartButton) {
                btn_StartConnect.Text = StartButton;
                if (btn_StartConnect.Text == sButtonStart) {
                    btn_StartConnect.Image = global::PaxtonBridge.Properties.Resources.icon20_strat_enable;
                } else {
                    btn_StartConnect.Image = global::PaxtonBridge.Properties.Resources.icon20_stop_enable;
                }
                btn_StartConnect.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            }

            // The start button is disabled only while the server connection is lost, so the list
            // is greyed for that time.
            if (!btn_StartConnect.Enabled)
            {
                // not connected yet
                if(lstDoors.ForeColor != System.Drawing.Color.Gray)
                    lstDoors.ForeColor = System.Drawing.Color.Gray;
            }
            else
            {
                // connected = enabled
                if (lstDoors.ForeColor != System.Drawing.Color.Black)
                    lstDoors.ForeColor = System.Drawing.Color.Black;
            }
        }

        /// <summary>
        /// While connecting, shows 0 to 6 trailing dots: with cConnectingCount at 3 the label reads
        /// "Connecting..." and the count becomes 4; after 6 dots the count returns to 0. The colour
        /// and icon change only on the first tick in this state, and displayStatus restores them
        /// when the status returns to connected.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            if (this.PaxtonStatus == cConnecting) {
                int number = 0;
                string text = cConnecting;
                number = this.cConnectingCount % 7;
                for (int i = 0; i < number; i++)
                {
                    text += ".";
                }
                this.cConnectingCount++;
                if (this.cConnectingCount % 7 == 0)
                {
                    this.cConnectingCount = 0;
                }
                label_PaxtonServerConnectionStatus.Text = text;
                if (label_PaxtonServerConnectionStatus.ForeColor != System.Drawing.Color.Red)
                {
                    label_PaxtonServerConnectionStatus.ForeColor = System.Drawing.Color.Red;
                    pictureBox1.BackgroundImage = global::PaxtonBridge.Properties.Resources.icon25_disconnect_enable;
                }
            }
            else {
                this.cConnectingCount = 0;
            }
        }

        /// <summary>
        /// Runs only while the bridge is started. The comparison with DateTime.UtcNow needs
        /// LastSendTime to hold a UTC time.
        /// </summary>
        private void timer3_Tick(object sender, EventArgs e)
        {
            if (btn_StartConnect.Text == sButtonStop) 
            {
                foreach (Tuple<TcpServer, int, int, string> current in list_tcpServer) {
                    if (current.Item1.IsOpen) {
                        if (current.Item1.LastSendTime.AddMilliseconds(iKeepAliveInterval) < DateTime.UtcNow) {
                            string message = "**keep-alive**";
                            current.Item1.Send(message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the connection as lost. If the bridge was running, clients are told before
        /// Stop(false) closes the listeners, and Stop(false) also disables the controls; otherwise
        /// the controls are disabled here directly.
        /// </summary>
        private void MonitorPaxtonServerDisconnectStatus(object sender, Net2OemDisconnectedEventArgs e)
        {
            this.PaxtonStatus = cConnecting;
            Logger.log("Connection lost : Paxton server (" + this.Paxton_Server_IP + ")" + "\n");
            if (btn_StartConnect.Text == sButtonStop) 
            {
                bIsStartBeforePaxtonServerDisconnected = true;
                // Clients therefore receive this block and then the "Bridge stop" block that Stop
                // sends.
                string message = "-start-\n" + "Connection lost : Paxton server (" + this.Paxton_Server_IP + ")" + "\n-end-\n";
                this.sendMessageToTCPClient(message);
                Stop(false);
            }
            else
            {
                bIsStartBeforePaxtonServerDisconnected = false;
                btn_StartConnectEnabled = false;
                lstDoorsEnabled = false;
                btn_RefreshListEnabled = false;
                btnSelectAllDoorEnabled = false;
                btnUnSelectAllDoorEnabled = false;
            }
        }

        /// <summary>
        /// Ignored unless a disconnect was seen first. A failed authentication leaves the status as
        /// connecting, so nothing restarts until another reconnect event succeeds.
        /// </summary>
        private void MonitorPaxtonServerReconnectStatus(object sender, Net2OemReconnectedEventArgs e)
        {
            if (this.PaxtonStatus == cConnected) {
                return;
            }
            if (AuthenticateUser(this.username, this.password)) {
                Logger.log("Reconnected : Paxton server (" + this.Paxton_Server_IP + ")" + "\n");
                this.PaxtonStatus = cConnected;
                bReconnectPaxtonServer = true;
            }
            else {
                bReconnectPaxtonServer = false;
                this.PaxtonStatus = cConnecting; 
            }
        }

        /// <summary>
        /// Sends the event to the first open listener whose door address matches and stops there;
        /// events for doors without an open listener are dropped. Month and day are not
        /// zero-padded, and TimeOfDay prints as a TimeSpan. Any exception, including one from Send,
        /// is logged with the door address.
        /// </summary>
        private void MonitorPaxtonServerAcuStatus(object sender, IEventView e)
        {
            try {
                foreach (Tuple<TcpServer, int, int, string> t in list_tcpServer)
                {
                    if (t.Item3 == e.Address && t.Item1.IsOpen)
                    {
                        string message = "-start-\n" +
                            "Time : " + e.EventDateTime.Year + "/" + e.EventDateTime.Month + "/" + e.EventDateTime.Day + " " + e.EventDateTime.TimeOfDay + "\n" +
                            "DoorAddr : " + e.Address + "\n" +
                            "User : " + e.Username + "\n" +
                            "CardNumber : " + e.CardNumber + "\n" +
                            "EventTypeID : " + e.EventType + "\n" +
                            "EventType : " + e.EventTypeDescription + "\n" +
                            "EventSubTypeID : " + e.EventSubType + "\n" +
                            "EventSubType : " + e.EventSubDescription + "\n" +
                            "-end-\n";
                        t.Item1.Send(message);
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.log("MonitorPaxtonServerAcuStatus fail, " + e.Address.ToString() + ", " + exception.Message);
            }
        }

        /// <summary>
        /// Finds the listener by port only to get its door name for the log. The address is split
        /// at ':' and its first part is logged; with fewer than two parts nothing is logged.
        /// </summary>
        private void tcpServer_ConnectionDisconnect(int port, string addr)
        {
            try
            {
                foreach (Tuple<TcpServer, int, int, string> t in list_tcpServer)
                {
                    if (t.Item2 == port)
                    {
                        string[] tmp = addr.Split(':');
                        if (tmp.Length < 2)
                            break;
                        Logger.log("Client(" + tmp[0] + ") disconnect with " + t.Item4);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log("tcpServer_ConnectionDisconnect catch : " + ex.Message);
            }
        }

        /// <summary>
        /// Greets through the listener that accepted the connection, then logs the client's host
        /// taken from its remote endpoint text.
        /// </summary>
        private void tcpServer_OnConnect(TcpServerConnection connection)
        {
            try
            {
                foreach (Tuple<TcpServer, int, int, string> t in list_tcpServer)
                {
                    if (t.Item2 == connection.GetServerPort)
                    {
                        string message = "-start-\n" +
                            "Connected : Paxton Bridge IP(" + Paxton_Bridge_IP + ")" + "\n" +
                            "-end-\n";
                        t.Item1.Send(message);

                        string addr = connection.Socket.Client.RemoteEndPoint.ToString();
                        string[] tmp = addr.Split(':');
                        if (tmp.Length < 2)
                            break;
                        Logger.log("Client(" + tmp[0] + ") connected to " + t.Item4);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log("tcpServer_OnConnect catch : " + ex.Message);
            }
        }

        /// <summary>
        /// Each listener is closed before Port is assigned and it is opened again, so a retry
        /// starts from a closed state. In manual mode the first failure shows a message and returns
        /// false without trying the remaining listeners; in auto mode failures are only logged and
        /// the method returns true.
        /// </summary>
        private bool openTcpPort(bool bManual)
        {
            foreach (Tuple<TcpServer, int, int, string> t in list_tcpServer)
            {
                bool bOpenPortResult = true;
                string strAutoSetting = "Manual";
                if (!bManual)
                    strAutoSetting = "Auto";
                try
                {
                    t.Item1.Close();
                    t.Item1.Port = t.Item2;
                    t.Item1.Open();
                }
                catch (Exception ex)
                {
                    Logger.log("openTcpPort: " + t.Item2.ToString() + " fail " + ex.Message + " " + strAutoSetting);
                    bOpenPortResult = false;
                }

                if (bManual && bOpenPortResult == false)
                {
                    using (new CenterDlg.CenterDlg(this))
                    {
                        MessageBox.Show("Can't use port " + t.Item2.ToString() +
                                        " , please change another port for " + t.Item4 + ".",
                                        "Start fail",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error,
                                        MessageBoxDefaultButton.Button1);
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches rows to listeners by door address, parsing the eight-digit cell, so "00001234"
        /// matches address 1234. Unchecked rows always show Stopped, and a checked row with no
        /// listener keeps its current text.
        /// </summary>
        private void displayStatus()
        {
            foreach (ListViewItem current in this.lstDoors.Items)
            {
                if (current.Checked)
                {
                    foreach (Tuple<TcpServer, int, int, string> current2 in list_tcpServer)
                    {
                        if (Convert.ToInt32(current.SubItems[1].Text) == current2.Item3)
                        {
                            // door is connected
                            if (current2.Item1.IsOpen)
                            {
                                if (current.SubItems[3].Text != ServerPortStart) {
                                    current.SubItems[3].Text = ServerPortStart;
                                }
                            }
                            // door is not connected
                            else
                            {
                                if (current.SubItems[3].Text != ServerPortStop)
                                {
                                    current.SubItems[3].Text = ServerPortStop;
                                }
                            }
                            break;
                        }
                    }
                }
                else
                {
                    if (current.SubItems[3].Text != ServerPortStop)
                    {
                        current.SubItems[3].Text = ServerPortStop;
                    }
                }
            }

            
            // Restores the normal label, colour and icon once, after timer2_Tick has switched them
            // for a lost connection.
            if (this.PaxtonStatus == cConnected && this.label_PaxtonServerConnectionStatus.Text != cConnected)
            {
                label_PaxtonServerConnectionStatus.Text = cConnected;
                if(this.label_PaxtonServerConnectionStatus.ForeColor != System.Drawing.Color.Black)
                    this.label_PaxtonServerConnectionStatus.ForeColor = System.Drawing.Color.Black;
                this.pictureBox1.BackgroundImage = global::PaxtonBridge.Properties.Resources.icon25_connected_enable;
            }
        }

        /// <summary>
        /// Binds a throwaway TcpServer on the port through testPort; any exception counts as "in
        /// use", is logged, and is reported to the user only when bPopOutMessage is true.
        /// </summary>
        private bool CheckIfPortAvailable(int port, bool bPopOutMessage)
        {
            bool bResult = true;
            TcpServer tcpServer = new TcpServer();
            tcpServer.IdleTime = 50;
            tcpServer.IsOpen = false;
            tcpServer.Port = port;
            tcpServer.VerifyConnectionInterval = 100;
            try
            {
                tcpServer.testPort();
            }
            catch (Exception ex)
            {
                bResult = false;
                Logger.log("CheckIfPortAvailable " + port.ToString() + " fail " + ex.Message);
            }

            if (bResult == false)
            {
                if (bPopOutMessage)
                {
                    using (new CenterDlg.CenterDlg(this))
                    {
                        MessageBox.Show("Port " + port.ToString() + " is in use, please select another port.",
                                "Port invalid",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1);
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// A null door set leaves the list empty. Doors without a valid port in port.cfg get the
        /// next port that passes the bind test, counting up from 6640: if 6640 is busy and 6641 is
        /// free, the door gets 6641 and the next search starts at 6642. Ports taken from port.cfg
        /// are not compared with these; CheckIfDuplicatePort does that on a manual Start. New rows
        /// start unchecked and Stopped.
        /// </summary>
        private void LoadAllDoorsList()
        {
            this.lstDoors.Items.Clear();
            IDoors iDoors = _net2Client.ViewDoors();
            if (iDoors != null)
            {
                int portBase = 6640;
                foreach (IDoorView iDoorView in iDoors.DoorsList())
                {
                    int port = 0;
                    int iCfgPort = -1;
                    string name = iDoorView.Name;
                    int address = iDoorView.Address;
                    iCfgPort = LoadPortByDoorAddress(address);
                    if (iCfgPort < 0)
                    {
                        while (CheckIfPortAvailable(portBase, false) == false)
                        {
                            portBase++;
                            if (portBase >= 65535)
                            {
                                Logger.log("LoadAllDoorsList Port(" + portBase.ToString() + ") >= 65535");
                                // Leaves the list with only the doors added so far.
                                return;
                            }
                        }
                        port = portBase;
                        portBase++;
                    }
                    else
                    {
                        port = iCfgPort;
                    }

                    ListViewItem listViewItem = new ListViewItem(name);
                    listViewItem.SubItems.Add(address.ToString("D8"));
                    listViewItem.SubItems.Add(port.ToString());
                    listViewItem.SubItems.Add(ServerPortStop);
                    this.lstDoors.Items.Add(listViewItem);
                }
                return;
            }
        }

        /// <summary>
        /// The first line whose address matches decides the result: its port if it lies in
        /// 1024–65534, otherwise -1. Lines with fewer than two fields are skipped, but a line whose
        /// first or second field is not a number ends the search with -1.
        /// </summary>
        private int LoadPortByDoorAddress(int addr)
        {
            if (File.Exists(this.PortCfgPath))
            {
                using (StreamReader streamReader = new StreamReader(this.PortCfgPath))
                {
                    while (streamReader.Peek() >= 0)
                    {
                        string[] fields = streamReader.ReadLine().Split(':');
                        if (fields.Length >= 2)
                        {
                            try
                            {
                                if (addr == Convert.ToInt32(fields[0]))
                                {
                                    int port = Convert.ToInt32(fields[1]);
                                    if (port >= 1024 && port <= 65534)
                                    {
                                        return port;
                                    }
                                    return -1;
                                }
                            }
                            catch (Exception)
                            {
                                return -1;
                            }
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// True only for the first matching line having three fields, a port in 1024–65534 and a
        /// selected flag of 1. These conversions are outside any try, so a malformed line throws to
        /// the caller.
        /// </summary>
        private bool LoadPreCheckedDoor(int addr)
        {
            if (File.Exists(this.PortCfgPath))
            {
                using (StreamReader streamReader = new StreamReader(this.PortCfgPath))
                {
                    while (streamReader.Peek() >= 0)
                    {
                        string[] fields = streamReader.ReadLine().Split(':');
                        if (fields.Length >= 3 && addr == Convert.ToInt32(fields[0]))
                        {
                            int port = Convert.ToInt32(fields[1]);
                            if (port >= 1024 && port <= 65534)
                            {
                                int selected = Convert.ToInt32(fields[2]);
                                if (selected == 1)
                                {
                                    return true;
                                }
                                return false;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up the operator id for the name in the operators dictionary (first match) and
        /// authenticates that id; an unknown name or a null operator list gives false.
        /// </summary>
        internal bool AuthenticateUser(string userName, string password)
        {
            var operators = _net2Client.GetListOfOperators();
            if (operators == null)
            {
                return false;
            }

            var operatorNames = operators.UsersDictionary();
            foreach (int key in operatorNames.Keys)
            {
                if (operatorNames[key] == userName)
                {
                    return _net2Client.AuthenticateUser(key, password) != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first IPv4 address of this host's DNS entry, or an empty string if there is
        /// none.
        /// </summary>
        private string LocalIPAddress()
        {
            IPHostEntry host;
            string localIP = "";
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                    break;
                }
            }
            return localIP;
        }

        /// <summary>
        /// The active header carries "&gt; " for ascending or "&lt; " for descending. Clicking
        /// "Port" gives "&gt; Port" ascending; clicking it again gives "&lt; Port"; clicking "Door
        /// name" next turns Port back into "Port" and marks "&gt; Door name". Substring(2) assumes
        /// the old header still carries the two-character prefix added here.
        /// </summary>
        private void sortColumn(object sender, ColumnClickEventArgs e)
        {
            ColumnHeader columnHeader = ((ListView)sender).Columns[e.Column];
            SortOrder order;
            if (SortingColumn == null)
            {
                order = SortOrder.Ascending;
            }
            else
            {
                if (columnHeader == SortingColumn)
                {
                    if (SortingColumn.Text.StartsWith("> "))
                    {
                        order = SortOrder.Descending;
                    }
                    else
                    {
                        order = SortOrder.Ascending;
                    }
                }
                else
                {
                    order = SortOrder.Ascending;
                }
                SortingColumn.Text = SortingColumn.Text.Substring(2);
            }
            SortingColumn = columnHeader;
            if (order == SortOrder.Ascending)
            {
                SortingColumn.Text = "> " + SortingColumn.Text;
            }
            else
            {
                SortingColumn.Text = "< " + SortingColumn.Text;
            }
            ((ListView)sender).ListViewItemSorter = new ListViewEx.ListViewComparer(e.Column, order);
            ((ListView)sender).Sort();
        }

        /// <summary>
        /// Controls are enabled first so that every early return leaves them usable. Only a manual
        /// start checks for duplicate ports and an empty selection; an auto start instead marks
        /// doors from port.cfg and then relies on the empty-list check below.
        /// </summary>
        private void Start(bool manual)
        {
            string mode = "manual";
            if (!manual)
            {
                mode = "auto";
            }
            btn_StartConnectEnabled = true;
            lstDoorsEnabled = true;
            btn_RefreshListEnabled = true;
            btnSelectAllDoorEnabled = true;
            btnUnSelectAllDoorEnabled = true;
            if (manual)
            {
                if (CheckIfDuplicatePort())
                {
                    return;
                }
                if (CheckIfNoDeviceChecked())
                {
                    using (new CenterDlg.CenterDlg(this))
                    {
                        MessageBox.Show("No device selected", "No device selected", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }
                    return;
                }
            }
            bool loadFromConfig = false;
            if (!manual)
            {
                loadFromConfig = true;
            }
            GetAvailableDoorsList(loadFromConfig);
            if (list_tcpServer.Count <= 0)
            {
                using (new CenterDlg.CenterDlg(this))
                {
                    MessageBox.Show("No device selected", "No device selected", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
                return;
            }
            // On failure every listener is closed again, including any that did open.
            if (!this.openTcpPort(manual))
            {
                foreach (Tuple<TcpServer, int, int, string> current in this.list_tcpServer)
                {
                    current.Item1.Close();
                }
                return;
            }
            this.timer3.Start();
            foreach (Tuple<TcpServer, int, int, string> current in this.list_tcpServer)
            {
                // A door that cannot be monitored is only logged; its listener stays open.
                if (!this._net2Client.MonitorAcu(current.Item3))
                {
                    Logger.log("MonitorAcu Fail. Can't monitor door : " + current.Item3);
                }
            }
            // Saves the ports and check marks that a later Start(false) will use to select doors.
            this.SavePortInfo();
            Logger.log("Bridge start : " + this.label_bridge_IP.Text + " " + mode + "\n");
            // Added on each successful Start and removed in Stop, so the handler is attached once
            // while running.
            this._net2Client.Net2AccessEvent += new OemClient.Net2AcuEventHandler(this.MonitorPaxtonServerAcuStatus);
            StartButton = sButtonStop;
            lstDoorsEnabled = false;
            btn_RefreshListEnabled = false;
            btnSelectAllDoorEnabled = false;
            btnUnSelectAllDoorEnabled = false;
        }

        /// <summary>
        /// Clients are told before the listeners close, so the message can still be sent. A manual
        /// stop re-enables the controls; an automatic one (after a lost connection) disables them
        /// until timer1_Tick handles the reconnect.
        /// </summary>
        private void Stop(bool manual)
        {
            string mode = "manual";
            if (!manual)
            {
                mode = "auto";
            }
            string message = "-start-\n" +
                             "Bridge stop : " + this.label_bridge_IP.Text + "\n" +
                             "-end-\n";
            this.sendMessageToTCPClient(message);
            Logger.log("Bridge stop : " + this.label_bridge_IP.Text + " " + mode + "\n");
            this.timer3.Stop();
            foreach (Tuple<TcpServer, int, int, string> current in this.list_tcpServer)
            {
                if (!this._net2Client.StopMonitoringAcu(current.Item3))
                {
                    Logger.log("can't stop monitoring door " + current.Item3);
                }
                current.Item1.Close();
            }
            // Removing a newly created delegate for the same method and target detaches the one
            // added in Start.
            this._net2Client.Net2AccessEvent -= new OemClient.Net2AcuEventHandler(this.MonitorPaxtonServerAcuStatus);
            StartButton = sButtonStart;
            if (!manual)
            {
                btn_StartConnectEnabled = false;
                lstDoorsEnabled = false;
                btn_RefreshListEnabled = false;
                btnSelectAllDoorEnabled = false;
                btnUnSelectAllDoorEnabled = false;
                return;
            }
            btn_StartConnectEnabled = true;
            lstDoorsEnabled = true;
            btn_RefreshListEnabled = true;
            btnSelectAllDoorEnabled = true;
            btnUnSelectAllDoorEnabled = true;
        }

        /// <summary>
        /// In auto mode doors marked selected in port.cfg are checked, but no check mark is
        /// removed. Each listener gets its encoding from the form's resources and Port -1, which
        /// openTcpPort replaces. Connection handlers are attached after the list is complete.
        /// </summary>
        private void GetAvailableDoorsList(bool loadFromConfig)
        {
            this.list_tcpServer.Clear();
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(frmMain));
            foreach (ListViewItem current in this.lstDoors.Items)
            {
                if (loadFromConfig)
                {
                    int addr = Convert.ToInt32(current.SubItems[1].Text);
                    if (this.LoadPreCheckedDoor(addr))
                    {
                        current.Checked = true;
                    }
                }
                if (current.Checked)
                {
                    TcpServer tcpServer = new TcpServer();
                    tcpServer.Encoding = ((Encoding)componentResourceManager.GetObject("PaxtonBridge.Encoding"));
                    tcpServer.IdleTime = 50;
                    tcpServer.IsOpen = false;
                    tcpServer.MaxCallbackThreads = 100;
                    tcpServer.MaxSendAttempts = 3;
                    tcpServer.Port = -1;
                    tcpServer.VerifyConnectionInterval = 100;
                    tcpServer.SendInterval = 200u;
                    int port = Convert.ToInt32(current.SubItems[2].Text);
                    int addr = Convert.ToInt32(current.SubItems[1].Text);
                    this.list_tcpServer.Add(new Tuple<TcpServer, int, int, string>(tcpServer, port, addr, current.SubItems[0].Text));
                }
            }
            foreach (Tuple<TcpServer, int, int, string> current in this.list_tcpServer)
            {
                current.Item1.OnConnect += new tcpServerConnectionChanged(this.tcpServer_OnConnect);
                current.Item1.OnDisconnect += new tcpServerConnectionDisConnected(this.tcpServer_ConnectionDisconnect);
            }
        }

        /// <summary>
        /// Compares every pair of rows, checked or not: with three rows it tests (0,1), (0,2) and
        /// (1,2). Only the first clash is shown, and it returns true.
        /// </summary>
        private bool CheckIfDuplicatePort()
        {
            int count = this.lstDoors.Items.Count;
            if (count >= 2)
            {
                for (int i = 0; i < count - 1; i++)
                {
                    for (int j = i + 1; j < count; j++)
                    {
                        if (Convert.ToInt32(this.lstDoors.Items[i].SubItems[2].Text) == Convert.ToInt32(this.lstDoors.Items[j].SubItems[2].Text))
                        {
                            using (new CenterDlg.CenterDlg(this))
                            {
                                MessageBox.Show("Port of " + this.lstDoors.Items[i].SubItems[0].Text + " is the same with " + this.lstDoors.Items[j].SubItems[0].Text, "Port duplicated", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares one row against all others. An index outside the list, or fewer than two rows,
        /// gives false.
        /// </summary>
        private bool CheckIfDuplicatePort(int lstDoorIndex)
        {
            int count = this.lstDoors.Items.Count;
            if (count >= 2 && lstDoorIndex < count)
            {
                for (int i = 0; i < count; i++)
                {
                    if (i != lstDoorIndex && Convert.ToInt32(this.lstDoors.Items[i].SubItems[2].Text) == Convert.ToInt32(this.lstDoors.Items[lstDoorIndex].SubItems[2].Text))
                    {
                        using (new CenterDlg.CenterDlg(this))
                        {
                            MessageBox.Show("Port of " + this.lstDoors.Items[lstDoorIndex].SubItems[0].Text + " is the same with " + this.lstDoors.Items[i].SubItems[0].Text, "Port duplicated", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An empty list also counts as having nothing checked.
        /// </summary>
        private bool CheckIfNoDeviceChecked()
        {
            foreach (ListViewItem current in this.lstDoors.Items)
            {
                if (current.Checked)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes one line for every row, such as "00001234:6640:1", replacing the file. The
        /// readers parse the address with Convert.ToInt32, which accepts the leading zeros.
        /// </summary>
        private void SavePortInfo()
        {
            List<string> list = new List<string>();
            foreach (ListViewItem current in this.lstDoors.Items)
            {
                string selected = "0";
                if (current.Checked)
                {
                    selected = "1";
                }
                list.Add(current.SubItems[1].Text + ":" + current.SubItems[2].Text + ":" + selected);
            }
            File.WriteAllLines(this.PortCfgPath, list);
        }

        /// <summary>
        /// Sends to every open listener; a failure on one is logged and the rest still receive the
        /// message.
        /// </summary>
        private void sendMessageToTCPClient(string message)
        {
            foreach (Tuple<TcpServer, int, int, string> current in list_tcpServer)
            {
                if (current.Item1.IsOpen)
                {
                    try
                    {
                        current.Item1.Send(message);
                    }
                    catch (Exception ex)
                    {
                        Logger.log("sendMessageToTCPClient fail : (" + message + ") " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds "address:user:password:YES" (or NO) from the Paxton_Server_IP and username
        /// fields, the passWord argument and the flag, encrypts it with RijndaelCryptor and writes
        /// it as the file's only line. Errors are logged, not thrown.
        /// </summary>
        private void SaveAutoLoginInfo(string serverIP, string userName, string passWord, bool bRunAsService)
        {
            RijndaelCryptor rc = new RijndaelCryptor();
            List<string> infoList_saved = new List<string>();
            string strSavedInfo = this.Paxton_Server_IP + ":" + this.username;
            string strRunAsService = bRunAsService ? "YES" : "NO";
            strSavedInfo = strSavedInfo + ":" + passWord + ":" + strRunAsService;
            try
            {
                infoList_saved.Add(rc.EncryptString(strSavedInfo));
                File.WriteAllLines(IP_UserCfgPath, infoList_saved);
            }
            catch (Exception ex)
            {
                Logger.log("Login Info Encrypt Error!! Exception: " + ex.Message);
            }


        }

        /// <summary>
        /// Click is raised after the check state toggles, so Checked already holds the wanted
        /// setting. The checkbox and Close button stay disabled until the worker completes, which
        /// also prevents a second RunWorkerAsync while the worker is busy.
        /// </summary>
        private void checkBox1_Click(object sender, EventArgs e)
        {
            CheckBox senderCheckbox = sender as CheckBox;

            string cDisableString = "Run Paxton bridge as windows service(Now Setting)";

            // disable ui and start thread
            senderCheckbox.Enabled = false;
            this.btnClose.Enabled = false;
            senderCheckbox.Text = cDisableString;

            this.RunCheckBoxWorker.RunWorkerAsync(senderCheckbox.Checked);
        }

        /// <summary>
        /// Reverses frmMain_SizeChanged: shows the form and hides the tray icon.
        /// </summary>
        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;
            notifyIcon1.Visible = false;
        }

        /// <summary>
        /// Minimising hides the form from the taskbar and leaves only the tray icon.
        /// </summary>
        private void frmMain_SizeChanged(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
                this.notifyIcon1.Visible = true;
            }
        }

        /// <summary>
        /// Passing through Normal makes the Minimized assignment a real state change, which raises
        /// SizeChanged and so hides the form to the tray.
        /// </summary>
        private void MinimizeToSystemTray()
        {
            this.WindowState = FormWindowState.Normal;
            this.WindowState = FormWindowState.Minimized;
        }

        // worker actions
        private void RunCheckBoxWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread. Enabling writes the executable path to the registry and
            // disabling writes an empty string. StartService and StopService log their own errors,
            // so only registry or save failures reach e.Error.
            bool state = (bool)e.Argument;
            string strExecutePath = String.Empty;

            if (state) // If true start window service
            {
                strExecutePath = Application.ExecutablePath;
                StartService();
            }
            else
            {
                StopService();
            }

            WriteExePathForLoaderService(strExecutePath);
            SaveAutoLoginInfo(this.Paxton_Server_IP, this.username, this.password, state);
            e.Result = state;
        }

        /// <summary>
        /// Runs on the UI thread. After an error, the inverse of the current check state is used:
        /// if the user had just checked the box and the worker threw, the box is unchecked again. A
        /// successful enable minimises to the tray.
        /// </summary>
        private void RunCheckBoxWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // get result; a failed worker leaves the setting as it was
            bool bresult = e.Error == null ? (bool)e.Result : !checkBox1.Checked;

            string strTextString = "Run Paxton bridge as windows service";

            // minimze to systray and check checkbox if service running
            if (bresult)
            {
                checkBox1.CheckState = System.Windows.Forms.CheckState.Checked;
                MinimizeToSystemTray();
            }
            else
            {
                checkBox1.CheckState = System.Windows.Forms.CheckState.Unchecked;
            }

            checkBox1.Text = strTextString;
            checkBox1.Enabled = true;
            btnClose.Enabled = true;
        }

        /// <summary>
        /// Creates HKLM\SOFTWARE\PaxtonBridgeLoaderService if needed, then reopens it for writing
        /// and stores the path under the value "PaxtonBridge". This needs write access to HKLM;
        /// otherwise the worker finishes with an error.
        /// </summary>
        private void WriteExePathForLoaderService(string path)
        {
            RegistryKey software = Registry.LocalMachine.OpenSubKey("SOFTWARE", true);
            software.CreateSubKey(serviceName).Close();
            string strName = "PaxtonBridge";
            RegistryKey sub = software.OpenSubKey(serviceName, true);
            sub.SetValue(strName, path);
            software.Close();
            sub.Close();
        }


        // wait until the explorer process is running
        private void MinimisationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Polls once a second with no time limit until a process named "explorer" exists;
            // completion then minimises to the tray.
            while (IsExplorerProcessExist() == false)
            {
                Thread.Sleep(1000);
            }
        }

        private void MinimisationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            MinimizeToSystemTray();
        }


        /// <summary>
        /// Sets the service to start automatically before starting it now; any failure is logged
        /// and swallowed.
        /// </summary>
        private void StartService()
        {
            try
            {
                ServiceHelper.SetServiceStartMode(serviceName, ServiceHelper.StartMode.Automatic);

                ServiceHelper.SetServiceCurrentStatus(serviceName, ServiceHelper.Operator.Start);
            }
            catch (Exception e)
            {
                Logger.log("Fail to set start service!! Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Sets the service back to manual start before stopping it; any failure is logged and
        /// swallowed.
        /// </summary>
        private void StopService()
        {
            try
            {
                ServiceHelper.SetServiceStartMode(serviceName, ServiceHelper.StartMode.Manual);

                ServiceHelper.SetServiceCurrentStatus(serviceName, ServiceHelper.Operator.Stop);
            }
            catch (Exception e)
            {
                Logger.log("Fail to set stop service!! Exception: " + e.Message);
            }
        }

        private bool IsExplorerProcessExist()
        {
            Process[] processes = Process.GetProcessesByName("explorer");
            return processes.Length != 0;
        }

        /// <summary>
        /// Shows the about box modally, with CenterDlg in scope while it is open.
        /// </summary>
        private void btnAbout_Click(object sender, EventArgs e)
        {
            using ( CenterDlg.CenterDlg cd = new CenterDlg.CenterDlg( this ) )
            {
                Form f = new AboutBox();
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowDialog();
            }
        }
    }
}
