/*
 * Shows whether the "dnschooser" Windows service is installed and running and which network
 * adapters point at it. In admin mode it lets the user install or uninstall the service, start or
 * stop it, change its start type, switch gateway binding and switch DNS per adapter. The
 * constructor reads the service state once and paints the controls. StartThread then runs a loop
 * that, every second, runs update_Service_Info_Once and UpdateUIStateInfo on the UI thread. These
 * two refresh the shared fields (ServiceInstalled, ServiceAutoStart, CryptProcRunning,
 * ServiceConfigs, NICitems) that the click handlers read. Closing hides the form to the tray;
 * exiting stops the loop and may restore adapter settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Linq;

namespace dnschooser_winclient
{
    // render the UI and also the initial service check
    public class ApplicationForm : Form
    {
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Snapshot of the service state, rewritten by update_Service_Info_Once on each refresh.
        /// StartStopService also sets CryptProcRunning as soon as it acts, so the controls change
        /// before the next poll.
        /// </summary>
        bool ServiceInstalled;
        bool ServiceAutoStart;
        bool CryptProcRunning;
        /// <summary>
        /// Set by update_service_parameters when any config key differs between the Parameters and
        /// ParametersLast registry keys. While the service runs, this turns the run indicator to
        /// the semi-ok colour.
        /// </summary>
        bool NeedRestartService = false;

        /// <summary>
        /// ItemCheck acts only while this flag is set, and it clears the flag. So SetItemChecked
        /// calls from UpdateCheckListBox change no adapter unless a click on the list came first.
        /// </summary>
        bool NICitemsboxClicked = false;

        /// <summary>
        /// Rebuilt on each refresh from the service Parameters key. Only keys whose value read back
        /// non-null are added, so a missing key means "not set".
        /// </summary>
        Dictionary<string, string> ServiceConfigs = new Dictionary<string, string>();

        /// <summary>
        /// Keyed by the same string that appears as the item text in cklistNICs; lookups from the
        /// list go through that text. It is replaced on each refresh after the previous map is
        /// released, and stays null until the constructor's first refresh.
        /// </summary>
        Dictionary<string, NetworkListItem> NICitems;

        public enum TestState { TS_UNKNOWN, TS_NOT_OK, TS_SEMI_OK, TS_OK};

        /// <summary>
        /// UpdateUIStateInfo maps these to label colours. TS_UNKNOWN matches no branch, so the
        /// label keeps its designer colour.
        /// </summary>
        TestState LocalTestState = TestState.TS_UNKNOWN;
        TestState GlobalTestState = TestState.TS_UNKNOWN;

        public Color COLOR_OK = Color.Green;
        public Color COLOR_SEMI_OK = Color.Yellow;
        public Color COLOR_NOT_OK = Color.Red;

        /// <summary>
        /// Background loop started by StartThread and aborted in form_closing.
        /// </summary>
        Thread ServiceCheck;

        /// <summary>
        /// True while the exit confirmation box is open. form_closing cancels any other close
        /// request that arrives meanwhile.
        /// </summary>
        bool showingDialog;

        #region CONSTRUCTOR

        public ApplicationForm()
        {

            // We use the WM_USER message and the WTS (Windows Terminal Services) API to communicate with our "Service Controller" application.
            // When our GUI application receives a WM_USER message, then we know we have to show our GUI and we do so

            // let this process receive a WM_USER message from our "Service Controller" application 
            Program.NativeMethods.ChangeWindowMessageFilter(Program.WM_USER, Program.NativeMethods.MSGFLT_ADD);
            // Lets WM_FORCE_EXIT through the message filter as well, so WndProc can act on it.
            Program.NativeMethods.ChangeWindowMessageFilter(Program.WM_FORCE_EXIT, Program.NativeMethods.MSGFLT_ADD);
            // listen for WTS session messages (which includes login, logout, etc)
            Program.NativeMethods.WTSRegisterSessionNotification(this.Handle, Program.NativeMethods.NOTIFY_FOR_THIS_SESSION);

            InitializeComponent();

            // Appends a mode tag chosen by Program.IsInAdminMode to the designer title.
            this.Text = this.Text + "[" + (Program.IsInAdminMode?"管理":"查看") + "模式]";

            FileVersionInfo MyFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // Replaces the %ver% placeholder in the about text with the product version of the
            // running executable.
            aboutText.Text = aboutText.Text.Replace("%ver%", MyFileVersionInfo.ProductVersion);

            // Clears the list so that UpdateCheckListBox builds it only from NICitems.
            cklistNICs.Items.Clear();

            // Must run before UpdateUIStateInfo, which walks NICitems; that map is null until this
            // first refresh fills it.
            update_Service_Info_Once();
            UpdateUIStateInfo();
        }

        /// <summary>
        /// Call only after construction. The loop sleeps until the window handle exists and then
        /// refreshes once a second.
        /// </summary>
        public void StartThread()
        {
            // we have to delay this until after the CTOR has ran because if we start the thread inside the CTOR, well... shit happens
            ServiceCheck = new Thread(new ThreadStart(this.update_Service_Info));
            ServiceCheck.Start();
        }
        #endregion

        /// <summary>
        /// Repaints every indicator and button from the shared fields, in this order: service
        /// parameters, install state, run state, test colours, the auto-management box, then the
        /// adapter list. In admin mode with auto-management on, it also keeps the adapter that
        /// carries the best-interface address in step with the service. If the service is running,
        /// that adapter is activated. If the service is stopped but the adapter still points at
        /// dnschooser, the service is started.
        /// </summary>
        void UpdateUIStateInfo()
        {
            // check service installation/running status
            update_service_parameters();
            if (ServiceInstalled)
            {
                dnschooserInstallState.BackColor = COLOR_OK;
                buttonInstall.Text = "卸载";
                startstop_button.Enabled = true;
                chkServiceAutoStart.Enabled = true;
                gatewayCheckbox.Enabled = true;
                chkAutoMan.Enabled = true;
            }
            else
            {
                dnschooserInstallState.BackColor = COLOR_NOT_OK;
                buttonInstall.Text = "安装";
                startstop_button.Enabled = false;
                chkServiceAutoStart.Enabled = false;
                // The assignment that follows the if/else sets this again from ServiceAutoStart.
                // That field is always false when the service is missing, so both agree.
                chkServiceAutoStart.Checked = false;
                gatewayCheckbox.Enabled = false;
                chkAutoMan.Enabled = false;
            }
            chkServiceAutoStart.Checked = ServiceAutoStart;
            gatewayCheckbox.Checked = IsServiceAsGateway();

            if (CryptProcRunning)
            {
                // Running with unapplied parameter changes shows the semi-ok colour; running with
                // none shows ok.
                dnschooserRunState.BackColor = NeedRestartService ? COLOR_SEMI_OK : COLOR_OK;
                startstop_button.Text = "停止";
                cklistNICs.Enabled = true;
            }
            else
            {
                dnschooserRunState.BackColor = COLOR_NOT_OK;
                startstop_button.Text = "启动";
                cklistNICs.Enabled = false;
            }

            // DNS test result
            if(LocalTestState == TestState.TS_NOT_OK)
            {
                dnsLocalState.BackColor = COLOR_NOT_OK;
            } else if (LocalTestState == TestState.TS_SEMI_OK)
            {
                dnsLocalState.BackColor = COLOR_SEMI_OK;
            } else if (LocalTestState == TestState.TS_OK)
            {
                dnsLocalState.BackColor = COLOR_OK;
            }

            if (GlobalTestState == TestState.TS_NOT_OK)
            {
                dnsGlobalState.BackColor = COLOR_NOT_OK;
            } else if (GlobalTestState == TestState.TS_SEMI_OK)
            {
                dnsGlobalState.BackColor = COLOR_SEMI_OK;
            } else if (GlobalTestState == TestState.TS_OK)
            {
                dnsGlobalState.BackColor = COLOR_OK;
            }

            // auto nic
            chkAutoMan.Checked = IsAutoManNICs();
            if(CryptProcRunning)
            {
                // Manual ticking is allowed only while the service runs and auto-management is
                // off. When the service is stopped, the list stays disabled from the branch above.
                cklistNICs.Enabled = !chkAutoMan.Checked;
            }

            // check listbox
            UpdateCheckListBox();

            // Reads the registry flag again instead of the check box, though both were just
            // synchronised. It runs on every one-second refresh.
            if (IsAutoManNICs()&& Program.IsInAdminMode)
            {
                // do auto active if needed
                string ip = IPHelper.getBestInterfaceIP();
                foreach (KeyValuePair<string, NetworkListItem> pair in NICitems)
                {
                    // Only the adapter matching the best-interface address is touched. The others
                    // keep whatever state the user gave them.
                    if(pair.Value.IsDefaultNIC(ip))
                    {
                        if(CryptProcRunning)
                        {
                            pair.Value.ActiveDNSChooser();
                        } else
                        {
                            if (pair.Value.IsDNSChooserActive())  // disable
                            {
                                // StartStopService returns at once when the service is not
                                // installed. If dnschooser.exe is missing, it shows its not-found
                                // message box on this path.
                                StartStopService(true);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Works in two passes over the list. First it adds or re-checks each NICitems key. Then it
        /// removes items whose text is no longer a key. Example: NICitems {A, B} and list {A, C}: A
        /// is re-checked, B is added, and C is removed.
        /// </summary>
        void UpdateCheckListBox()
        {
            foreach (KeyValuePair<string, NetworkListItem> pair in NICitems)
            {

                int index = cklistNICs.Items.IndexOf(pair.Key);

                if(index == -1)  // not added yet, add.
                {
                    cklistNICs.Items.Add(pair.Key, pair.Value.IsDNSChooserActive());
                } else
                {
                    cklistNICs.SetItemChecked(index, pair.Value.IsDNSChooserActive());
                }

            }

            // remove old items.
            object[] items = new object[cklistNICs.Items.Count];
            // Copies the items out first, because removing from Items while enumerating it would
            // throw.
            cklistNICs.Items.CopyTo(items, 0);
            foreach (object obj in items)
            {
                if(!NICitems.ContainsKey(obj.ToString()))
                {
                    cklistNICs.Items.Remove(obj.ToString());
                }
            }
        }


        bool IsServiceAsGateway()
        {
            string ip;
            if(ServiceConfigs.TryGetValue("LocalAddress", out ip))
            {
                if(ip == "0.0.0.0")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On by default. Only a nonzero DisableAutoManNICs value under the current user's key
        /// turns it off; 0 keeps it on.
        /// </summary>
        bool IsAutoManNICs()  // auto (de)activate nics
        {
            if (Program.RegistryReadInt(Registry.CurrentUser, "Software\\Examplesoft\\DNSChooserClient", "DisableAutoManNICs") != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true without doing anything when the service is not installed. Starting also
        /// requires dnschooser.exe next to this program. A pending state counts as already heading
        /// the right way, so Start or Stop is not called again.
        /// </summary>
        bool StartStopService(bool start)
        {
            bool success = true;
            if (!ServiceInstalled)
            {
                return true;
            }

            if(start)  // check for dnschooser
            {
                if(!checkFileExistsAndAlert("dnschooser.exe"))
                {
                    return false;
                }
            }

            ServiceController service = new ServiceController("dnschooser");
            try
            {
                if (start)
                {
                    // start the service if it's not running
                    if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
                    {
                        service.Start();
                    }
                    // Set even while the service is still StartPending. The next poll replaces it
                    // with the real Running status.
                    CryptProcRunning = true;
                }
                else
                {
                    // for some strange reason, stopping will cause adapters fail to reset, so do restore first
                    NetworkManager.RestoreAllNICconfig();
                    // stop the service if it is not stopped 
                    if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                    }
                    CryptProcRunning = false;
                }
            } catch(InvalidOperationException)
            {
                success = false;
            }

            service.Dispose();

            return success;
        }


        /// <summary>
        /// Builds the path by appending the short name to the application base directory. If the
        /// file is absent, it shows a message box and returns false.
        /// </summary>
        bool checkFileExistsAndAlert(string shortFileName)
        {
            String binFile = AppDomain.CurrentDomain.BaseDirectory + shortFileName;
            if (!File.Exists(binFile))
            {
                MessageBox.Show(binFile + "没有找到，它应该与本程序在相同目录下！", "文件没有找到");
                return false;
            }
            return true;
        }

            // invoke dnschooser, create and configure the dnschooser service. Requires admin privileges
            public bool InstallUninstallService(bool install)
        {
            // Stops the service first; that path also restores all adapter configs. If the stop
            // fails, nothing is installed or removed.
            if(!StartStopService(false))  // stop the service
            {
                return false;
            }

            if (!checkFileExistsAndAlert("dnschooser.exe"))
            {
                return false;
            }
            
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\dnschooser.exe";
            startInfo.UseShellExecute = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            if (install)
            {
                if (!checkFileExistsAndAlert("dnschooser.conf"))
                {
                    return false;
                }
                // Installing also needs dnschooser.conf next to the program; uninstalling does
                // not.
                startInfo.Arguments = "--install-with-config-file2 dnschooser.conf";
            }
            else
            {
                startInfo.Arguments = "--uninstall";
            }
            try
            {
                Process process = Process.Start(startInfo);
                // Waits for the tool to finish, so the next refresh sees the new install state.
                process.WaitForExit();
                process.Dispose();
            }
            catch(Exception ex)
            {
                // Any failure to launch the tool is shown to the user and reported as false.
                MessageBox.Show(ex.Message);
                return false;
            }

            return true;
        }



        /// <summary>
        /// Probes the service by reading its display name, then fills ServiceAutoStart and
        /// CryptProcRunning. Only Automatic counts as auto start; only Running counts as running,
        /// so a pending state reads as not running. It then swaps NICitems for a fresh adapter map.
        /// </summary>
        public void update_Service_Info_Once()
        {
            // check if our "dnschooser" service is installed/running
            bool dnschooserSrvInstalled = false;
            ServiceController s = new ServiceController("dnschooser");
            try
            {
                // reading the display name throws when the service is not installed
                string displayName = s.DisplayName;
                dnschooserSrvInstalled = true;
            }
            catch (InvalidOperationException)
            {
                // not installed
            }
            ServiceInstalled = dnschooserSrvInstalled;

            if (dnschooserSrvInstalled)
            {
                this.ServiceAutoStart = s.StartType == ServiceStartMode.Automatic;
                this.CryptProcRunning = s.Status == ServiceControllerStatus.Running;
            }
            else
            {
                this.ServiceAutoStart = false;
                this.CryptProcRunning = false;
            }
            s.Dispose();  // release

            // The previous adapter items are released before the new map replaces them.
            NetworkManager.ReleaseNICs(NICitems);
            NICitems = NetworkManager.GetNICs();
        }

        void update_service_parameters()
        {
            ServiceConfigs.Clear();
            NeedRestartService = false;
            foreach (string key in Program.SERVICE_CONFIG_KEYS)
            {
                string value = Program.RegistryReadString(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\dnschooser\\Parameters", key);
                string last_value = Program.RegistryReadString(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\dnschooser\\ParametersLast", key);
                if (value != last_value)
                {
                    NeedRestartService = true;
                }

                // Non-null values are still stored even when they differ from ParametersLast, so
                // the gateway box reflects the pending setting.
                if (value != null)
                {
                    ServiceConfigs.Add(key, value);
                }
            }
        }



        void update_Service_Info()
        {
            // thread worker to update the service info
            // NOTE: cannot call this method within the CTOR (need it running after UI appears, to be able to check for UAC), or all hell will break loose
            while (true)
            {
                // if the form isn't visible, just sleep
                if (!this.IsHandleCreated)
                {
                    // Polls every 100 ms until the window handle exists, because Invoke needs one.
                    Thread.Sleep(100);
                }
                else
                {
                    // Invoke blocks until the UI pass ends, so UI refreshes never overlap. The
                    // state is read on the UI thread too, so the adapters are never replaced
                    // while a UI handler uses them.
                    
                    // update the UI from another thread.
                    Invoke(new MethodInvoker(() => {
                        update_Service_Info_Once();
                        UpdateUIStateInfo();
                        GC.Collect(); // sometimes it will hang the gui without this?
                    }));

                    // sleep for a bit
                    // NOTE: on some machines, a longer wait (500+) will cause an exception when closing the application, this is because we abort this thread while under the wait in this while loop...
                    Thread.Sleep(1000);
                }
            }
        }

        // application GUI
        #region DESIGNER CODE
        private Button startstop_button;
        private System.ComponentModel.IContainer components;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip notifyIconContextMenu;
        private ToolStripMenuItem notifyIconContextOpen;
        private ToolStripMenuItem notifyIconContextExit;
        private TabControl tabControl1;
        private TabPage tabNICs;
        private Button buttonInstall;
        private ToolTip serviceTooltip;
        private TabPage tabAbout;
        private RichTextBox aboutText;
        private CheckBox gatewayCheckbox;
        private Label label2;
        private Label label4;
        private Label dnschooserInstallState;
        private Label dnschooserRunState;
        private Label label5;
        private Label label7;
        private Label dnsLocalState;
        private Label dnsGlobalState;
        private CheckBox chkServiceAutoStart;
        private GroupBox groupBox1;
        private CheckedListBox cklistNICs;
        private CheckBox chkAutoMan;
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout. The service auto-start, gateway and auto-management boxes have
        /// AutoCheck off, so their click handlers decide when the tick changes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ApplicationForm));
            this.startstop_button = new System.Windows.Forms.Button();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyIconContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.notifyIconContextOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyIconContextExit = new System.Windows.Forms.ToolStripMenuItem();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabNICs = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.gatewayCheckbox = new System.Windows.Forms.CheckBox();
            this.cklistNICs = new System.Windows.Forms.CheckedListBox();
            this.chkAutoMan = new System.Windows.Forms.CheckBox();
            this.chkServiceAutoStart = new System.Windows.Forms.CheckBox();
            this.dnschooserRunState = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.dnschooserInstallState = new System.Windows.Forms.Label();
            this.buttonInstall = new System.Windows.Forms.Button();
            this.tabAbout = new System.Windows.Forms.TabPage();
            this.aboutText = new System.Windows.Forms.RichTextBox();
            this.serviceTooltip = new System.Windows.Forms.ToolTip(this.components);
            this.label7 = new System.Windows.Forms.Label();
            this.dnsGlobalState = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.dnsLocalState = new System.Windows.Forms.Label();
            this.notifyIconContextMenu.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabNICs.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tabAbout.SuspendLayout();
            this.SuspendLayout();
            // 
            // startstop_button
            // 
            this.startstop_button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.startstop_button.Location = new System.Drawing.Point(326, 39);
            this.startstop_button.Name = "startstop_button";
            this.startstop_button.Size = new System.Drawing.Size(75, 23);
            this.startstop_button.TabIndex = 3;
            this.startstop_button.Text = "启动";
            this.startstop_button.UseVisualStyleBackColor = true;
            this.startstop_button.Click += new System.EventHandler(this.startstop_button_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.notifyIconContextMenu;
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "DNSChooser Client";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // notifyIconContextMenu
            // 
            this.notifyIconContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.notifyIconContextOpen,
            this.notifyIconContextExit});
            this.notifyIconContextMenu.Name = "notifyIconContextMenu";
            this.notifyIconContextMenu.Size = new System.Drawing.Size(109, 48);
            // 
            // notifyIconContextOpen
            // 
            this.notifyIconContextOpen.Name = "notifyIconContextOpen";
            this.notifyIconContextOpen.Size = new System.Drawing.Size(108, 22);
            this.notifyIconContextOpen.Text = "Open";
            this.notifyIconContextOpen.Click += new System.EventHandler(this.notifyIcon_Open);
            // 
            // notifyIconContextExit
            // 
            this.notifyIconContextExit.Name = "notifyIconContextExit";
            this.notifyIconContextExit.Size = new System.Drawing.Size(108, 22);
            this.notifyIconContextExit.Text = "Exit";
            this.notifyIconContextExit.Click += new System.EventHandler(this.notifyIcon_Exit);
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabNICs);
            this.tabControl1.Controls.Add(this.tabAbout);
            this.tabControl1.Location = new System.Drawing.Point(12, 12);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(415, 252);
            this.tabControl1.TabIndex = 14;
            // 
            // tabNICs
            // 
            this.tabNICs.Controls.Add(this.groupBox1);
            this.tabNICs.Controls.Add(this.cklistNICs);
            this.tabNICs.Controls.Add(this.chkAutoMan);
            this.tabNICs.Controls.Add(this.chkServiceAutoStart);
            this.tabNICs.Controls.Add(this.dnschooserRunState);
            this.tabNICs.Controls.Add(this.label5);
            this.tabNICs.Controls.Add(this.label4);
            this.tabNICs.Controls.Add(this.dnschooserInstallState);
            this.tabNICs.Controls.Add(this.buttonInstall);
            this.tabNICs.Controls.Add(this.startstop_button);
            this.tabNICs.Location = new System.Drawing.Point(4, 22);
            this.tabNICs.Name = "tabNICs";
            this.tabNICs.Padding = new System.Windows.Forms.Padding(3);
            this.tabNICs.Size = new System.Drawing.Size(407, 226);
            this.tabNICs.TabIndex = 0;
            this.tabNICs.Text = "状态管理";
            this.tabNICs.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.gatewayCheckbox);
            this.groupBox1.Location = new System.Drawing.Point(6, 68);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(395, 57);
            this.groupBox1.TabIndex = 26;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "DNSChooser选项";
            // 
            // gatewayCheckbox
            // 
            this.gatewayCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.gatewayCheckbox.AutoCheck = false;
            this.gatewayCheckbox.AutoSize = true;
            this.gatewayCheckbox.Location = new System.Drawing.Point(6, 24);
            this.gatewayCheckbox.Name = "gatewayCheckbox";
            this.gatewayCheckbox.Size = new System.Drawing.Size(74, 17);
            this.gatewayCheckbox.TabIndex = 16;
            this.gatewayCheckbox.Text = "当成网关";
            this.serviceTooltip.SetToolTip(this.gatewayCheckbox, "当成网关即将服务绑定到0.0.0.0，能给本局域网的其它设备提供DNS服务，不推荐！");
            this.gatewayCheckbox.UseVisualStyleBackColor = true;
            this.gatewayCheckbox.Click += new System.EventHandler(this.gatewayCheckbox_Click);
            // 
            // cklistNICs
            // 
            this.cklistNICs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cklistNICs.Enabled = false;
            this.cklistNICs.FormattingEnabled = true;
            this.cklistNICs.Location = new System.Drawing.Point(6, 158);
            this.cklistNICs.Name = "cklistNICs";
            this.cklistNICs.Size = new System.Drawing.Size(395, 64);
            this.cklistNICs.TabIndex = 25;
            this.cklistNICs.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.cklistNICs_ItemCheck);
            this.cklistNICs.Click += new System.EventHandler(this.cklistNICs_Click);
            // 
            // chkAutoMan
            // 
            this.chkAutoMan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.chkAutoMan.AutoCheck = false;
            this.chkAutoMan.AutoSize = true;
            this.chkAutoMan.Checked = true;
            this.chkAutoMan.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkAutoMan.Location = new System.Drawing.Point(9, 135);
            this.chkAutoMan.Name = "chkAutoMan";
            this.chkAutoMan.Size = new System.Drawing.Size(98, 17);
            this.chkAutoMan.TabIndex = 24;
            this.chkAutoMan.Text = "设备自动启用";
            this.serviceTooltip.SetToolTip(this.chkAutoMan, "自动启用在服务运行时，检测到设备DNS不正确时，自动设置");
            this.chkAutoMan.UseVisualStyleBackColor = true;
            this.chkAutoMan.Click += new System.EventHandler(this.chkAutoMan_Click);
            // 
            // chkServiceAutoStart
            // 
            this.chkServiceAutoStart.AutoCheck = false;
            this.chkServiceAutoStart.AutoSize = true;
            this.chkServiceAutoStart.Location = new System.Drawing.Point(187, 14);
            this.chkServiceAutoStart.Name = "chkServiceAutoStart";
            this.chkServiceAutoStart.Size = new System.Drawing.Size(98, 17);
            this.chkServiceAutoStart.TabIndex = 23;
            this.chkServiceAutoStart.Text = "服务自动启动";
            this.chkServiceAutoStart.UseVisualStyleBackColor = true;
            this.chkServiceAutoStart.Click += new System.EventHandler(this.chkServiceAutoStart_Click);
            // 
            // dnschooserRunState
            // 
            this.dnschooserRunState.AutoSize = true;
            this.dnschooserRunState.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.dnschooserRunState.Location = new System.Drawing.Point(6, 44);
            this.dnschooserRunState.Name = "dnschooserRunState";
            this.dnschooserRunState.Size = new System.Drawing.Size(13, 13);
            this.dnschooserRunState.TabIndex = 19;
            this.dnschooserRunState.Text = "  ";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(25, 44);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(141, 13);
            this.label5.TabIndex = 19;
            this.label5.Text = "DNSChooser服务运行状态";
            this.serviceTooltip.SetToolTip(this.label5, "绿色运行，红色未运行，黄色表示选项已改，需要重启才能生效");
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(25, 15);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(141, 13);
            this.label4.TabIndex = 19;
            this.label4.Text = "DNSChooser服务安装状态";
            this.serviceTooltip.SetToolTip(this.label4, "绿色安装，红色未安装");
            // 
            // dnschooserInstallState
            // 
            this.dnschooserInstallState.AutoSize = true;
            this.dnschooserInstallState.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.dnschooserInstallState.Location = new System.Drawing.Point(6, 15);
            this.dnschooserInstallState.Name = "dnschooserInstallState";
            this.dnschooserInstallState.Size = new System.Drawing.Size(13, 13);
            this.dnschooserInstallState.TabIndex = 19;
            this.dnschooserInstallState.Text = "  ";
            // 
            // buttonInstall
            // 
            this.buttonInstall.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonInstall.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonInstall.Location = new System.Drawing.Point(326, 10);
            this.buttonInstall.Name = "buttonInstall";
            this.buttonInstall.Size = new System.Drawing.Size(75, 23);
            this.buttonInstall.TabIndex = 15;
            this.buttonInstall.Text = "安装";
            this.buttonInstall.UseVisualStyleBackColor = true;
            this.buttonInstall.Click += new System.EventHandler(this.buttonInstall_Click);
            this.buttonInstall.MouseHover += new System.EventHandler(this.buttonInstall_MouseHover);
            // 
            // tabAbout
            // 
            this.tabAbout.Controls.Add(this.aboutText);
            this.tabAbout.Location = new System.Drawing.Point(4, 22);
            this.tabAbout.Name = "tabAbout";
            this.tabAbout.Padding = new System.Windows.Forms.Padding(3);
            this.tabAbout.Size = new System.Drawing.Size(407, 226);
            this.tabAbout.TabIndex = 3;
            this.tabAbout.Text = "关于";
            this.tabAbout.UseVisualStyleBackColor = true;
            // 
            // aboutText
            // 
            this.aboutText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.aboutText.BackColor = System.Drawing.SystemColors.Window;
            this.aboutText.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.aboutText.Location = new System.Drawing.Point(4, 7);
            this.aboutText.Name = "aboutText";
            this.aboutText.ReadOnly = true;
            this.aboutText.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.aboutText.Size = new System.Drawing.Size(400, 216);
            this.aboutText.TabIndex = 0;
            this.aboutText.Text = "DNSChooser v%ver% Windows客户端.\nCopyright (c) 2018 by examplesoft.\n\n此软件使用了如下软件，在此表示感谢：\ndnscrypt-proxy\ndn" +
    "scrypt-winclient\nldns\nAutoUpdater.Net\nGoogleAnalyticsTracker";
            // 
            // label7
            // 
            this.label7.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(41, 276);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(49, 13);
            this.label7.TabIndex = 19;
            this.label7.Text = "local.test";
            this.serviceTooltip.SetToolTip(this.label7, "绿色表示dnschooser本地运行正常，红色不正常");
            this.label7.Visible = false;
            // 
            // dnsGlobalState
            // 
            this.dnsGlobalState.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.dnsGlobalState.AutoSize = true;
            this.dnsGlobalState.Location = new System.Drawing.Point(146, 276);
            this.dnsGlobalState.Name = "dnsGlobalState";
            this.dnsGlobalState.Size = new System.Drawing.Size(101, 13);
            this.dnsGlobalState.TabIndex = 21;
            this.dnsGlobalState.Text = "test.examplesoft.example";
            this.serviceTooltip.SetToolTip(this.dnsGlobalState, "绿色表示dnschooser完全正常，黃色表示DNS功能正常，但不是dnschooser提供的DNS服务，红色表示本机DNS完全不工作（但并不一定表示dnschooser工作不正常，有可能是网" +
        "络问题）");
            this.dnsGlobalState.Visible = false;
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.label2.Location = new System.Drawing.Point(127, 276);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(13, 13);
            this.label2.TabIndex = 18;
            this.label2.Text = "  ";
            this.label2.Visible = false;
            // 
            // dnsLocalState
            // 
            this.dnsLocalState.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.dnsLocalState.AutoSize = true;
            this.dnsLocalState.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.dnsLocalState.Location = new System.Drawing.Point(22, 276);
            this.dnsLocalState.Name = "dnsLocalState";
            this.dnsLocalState.Size = new System.Drawing.Size(13, 13);
            this.dnsLocalState.TabIndex = 20;
            this.dnsLocalState.Text = "  ";
            this.dnsLocalState.Visible = false;
            // 
            // ApplicationForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(439, 299);
            this.Controls.Add(this.dnsGlobalState);
            this.Controls.Add(this.dnsLocalState);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "ApplicationForm";
            this.Text = "DNSChooser客户端";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.form_closing);
            this.Load += new System.EventHandler(this.ApplicationForm_Load);
            this.Resize += new System.EventHandler(this.form_resized);
            this.notifyIconContextMenu.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabNICs.ResumeLayout(false);
            this.tabNICs.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tabAbout.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region BUTTON METHODS
        /// <summary>
        /// Every service action first calls Program.EnterAdminMode and stops if it returns false.
        /// The choice between start and stop uses the last polled CryptProcRunning, not a fresh
        /// status read.
        /// </summary>
        void startstop_button_Click(Object sender, EventArgs e)
        {
            if (!Program.EnterAdminMode(null))
                return;

            if (CryptProcRunning)
            {
                StartStopService(false);
            } else
            {
                StartStopService(true);
            }
        }

        void buttonInstall_Click(object sender, EventArgs e)
        {
            if (!Program.EnterAdminMode(null))
                return;
            // Installs when the service is missing and uninstalls when it is present, based on the
            // last refresh.
            InstallUninstallService(!ServiceInstalled);
        }

        void chkServiceAutoStart_Click(Object sender, EventArgs e)
        {
            if (!Program.EnterAdminMode(null))
                return;
            // AutoCheck is off, so Checked still holds the old state here. Checked means the
            // service is automatic now and is being set to Manual (demand start); otherwise it is
            // set to Automatic. The box is flipped only after the registry write, so a cancelled
            // dialog leaves it as it was.
            if (chkServiceAutoStart.Checked)
            {
                // The default button is Cancel, so pressing Enter leaves the start type unchanged.
                DialogResult result = MessageBox.Show("不自动启动服务会导致您下次重启计算机后DNS Chooser不运行，无法使用DNS Chooser服务，为保证一致性，在退出此客户端时会自动重置DNS设置，且此重置操作不保证成功！", "注意", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2);
                if (result != DialogResult.OK)
                    return;
                Program.RegistryWriteInt(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\dnschooser", "Start", (int)ServiceStartMode.Manual);
                ServiceAutoStart = false;
            } else
            {
                Program.RegistryWriteInt(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\dnschooser", "Start", (int)ServiceStartMode.Automatic);
                ServiceAutoStart = true;
            }
            chkServiceAutoStart.Checked = !chkServiceAutoStart.Checked;
        }

        void gatewayCheckbox_Click(Object sender, EventArgs e)
        {
            if (!Program.EnterAdminMode(null))
                return;
            if (!gatewayCheckbox.Checked)
            {
                DialogResult result = MessageBox.Show("打开网关模式可能会需要您自己设置相应的防火墙规则（UDP:53）才能生效！", "注意", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2);
                if (result != DialogResult.OK)
                    return;
            }
            Program.RegistryWriteString(Registry.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\dnschooser\\Parameters", "LocalAddress", !gatewayCheckbox.Checked? "0.0.0.0": null);
            gatewayCheckbox.Checked = !gatewayCheckbox.Checked;
        }

        /// <summary>
        /// Needs no admin mode because the flag lives under the current user's key. It writes 0
        /// when enabled and 1 when disabled; IsAutoManNICs reads it on the next refresh.
        /// </summary>
        void chkAutoMan_Click(Object sender, EventArgs e)
        {
            chkAutoMan.Checked = !chkAutoMan.Checked;
            Program.RegistryWriteInt(Registry.CurrentUser, "Software\\Examplesoft\\DNSChooserClient", "DisableAutoManNICs", chkAutoMan.Checked ? 0 : 1);
        }

        #endregion

        void cklistNICs_Click(object sender, EventArgs e)
        {
            NICitemsboxClicked = true;
        }

        /// <summary>
        /// e.CurrentValue is the state before the click. An item that was not checked is activated,
        /// and a checked item is deactivated. Admin mode is required only when auto-management is
        /// off.
        /// </summary>
        void cklistNICs_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Ignored when no item is selected.
            if (cklistNICs.SelectedIndex == -1)
                return;
            if (!NICitemsboxClicked)
                return;
            NICitemsboxClicked = false;
            if (!chkAutoMan.Checked)
            {
                if (!Program.EnterAdminMode(null))
                    return;
            }
            NetworkListItem item;
            // The item text is the NICitems key. If a refresh just removed that adapter, the
            // lookup fails and nothing changes.
            if (NICitems.TryGetValue(cklistNICs.Items[e.Index].ToString(), out item))
            {
                if (e.CurrentValue != CheckState.Checked)
                {
                    item.ActiveDNSChooser();
                } else
                {
                    item.DeactiveDNSChooser();
                }
            }
        }

        void ShowAsNotifyIcon()
        {
            // ShowInTaskbar goes first: changed on a hidden form, it shows the form again under Mono.
            ShowInTaskbar = false;
            // Hides the window; the tray icon becomes the only way back.
            this.Hide();
            notifyIcon.Visible = false;
            // Toggling Visible off and on removes the icon from the notification area and adds it
            // again.
            notifyIcon.Visible = true;
        }

        /// <summary>
        /// Shows the form, restores it from the minimized state and puts it back on the taskbar.
        /// </summary>
        void ShowAsNormal()
        {
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
        }

        #region GUI EVENTS
        /// <summary>
        /// A Windows shutdown skips the prompts and goes straight to cleanup. Program.closeType 0
        /// (title-bar close) cancels the close and hides to the tray. Value 1 (tray Exit) asks for
        /// confirmation when the client is in admin mode with auto-management on and the service is
        /// running. Cancelling that box resets closeType to 0.
        /// </summary>
        void form_closing(Object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.WindowsShutDown)
            {
                if(showingDialog)
                {
                    e.Cancel = true;
                    return;
                }
                if(Program.closeType == 0)  // normal close title
                {
                    e.Cancel = true;
                    ShowAsNotifyIcon();
                    Program.closeType = 0;
                    return;
                } else // exit 
                {
                    if(Program.closeType == 1 && Program.IsInAdminMode && IsAutoManNICs() && CryptProcRunning) // check if auto nic changing is on, and gui mode
                    {
                        showingDialog = true;
                        DialogResult result = MessageBox.Show("关闭客户端会导致设备不能自动启用！", "注意", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                        if (result != DialogResult.OK)
                        {
                            e.Cancel = true;
                            showingDialog = false;
                            Program.closeType = 0;
                            return;
                        }
                    }
                }
            }

            // kill the ServiceCheck thread (if it's running)
            if (ServiceCheck != null) ServiceCheck.Abort();
            // When the service is not set to start automatically, exiting in admin mode restores
            // all adapter configs. This matches the warning shown when auto start is turned off.
            if (!ServiceAutoStart)
            {
                // restore nics if not auto start
                if (Program.IsInAdminMode)
                {
                    NetworkManager.RestoreAllNICconfig();
                }
            }
        }


        void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowAsNormal();
        }

        void notifyIcon_Open(object sender, EventArgs e)
        {
            ShowAsNormal();
        }

        /// <summary>
        /// Minimizing sends the form to the tray instead of the taskbar.
        /// </summary>
        void form_resized(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                ShowAsNotifyIcon();
            }
        }

        /// <summary>
        /// Marks the close as a tray exit, so form_closing lets it go ahead instead of hiding.
        /// </summary>
        void notifyIcon_Exit(object sender, EventArgs e)
        {
            Program.closeType = 1;
            Close();
        }


        /// <summary>
        /// Tooltip text follows the last polled install state: an uninstall hint when installed, an
        /// install hint otherwise.
        /// </summary>
        void buttonInstall_MouseHover(object sender, EventArgs e)
        {
            // having problems with this tooltip showing up for buttons that are disabled
            if (ServiceInstalled)
            {
                serviceTooltip.Show("将DNSChooser Windows服务卸载", (Control)sender);
            } else
            {
                serviceTooltip.Show("将DNSChooser安装为Windows服务", (Control)sender);
            }
                
        }

        // detect WM_USER messages (and WTS session changes) from our main function
        protected override void WndProc(ref Message m)
        {
            // WM_USER message
            if (m.Msg == Program.WM_USER)
            {
                ShowAsNormal();
            }
            else if (m.Msg == Program.WM_USER + Program.GUIMSG_HIDE)
            {
                ShowAsNotifyIcon();
            }
            else if (m.Msg == Program.WM_FORCE_EXIT)
            {
                Program.ForceExit();
            }
            else if (m.Msg == Program.WM_WTSSESSION_CHANGE)
            {
                // For session-change code 5, the form is shown and then hidden again, leaving it
                // in the tray.
                if (m.WParam.ToInt32() == 5)
                {
                    ShowAsNormal();
                    ShowAsNotifyIcon();
                }
            }

            // Every message, handled above or not, is still passed to the base window procedure.
            base.WndProc(ref m);
        }
        #endregion

        /// <summary>
        /// Starts the update check with the URL from the AutoUpdateUrl app setting. The updater's
        /// exit event forces the client to exit.
        /// </summary>
        void ApplicationForm_Load(object sender, EventArgs e)
        {
            AutoUpdaterDotNET.AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;
            AutoUpdaterDotNET.AutoUpdater.OpenDownloadPage = true;
            AutoUpdaterDotNET.AutoUpdater.Start(System.Configuration.ConfigurationManager.AppSettings["AutoUpdateUrl"]);

            // When the service starts the client, it goes straight to the tray.
            // Deferred until the window is shown, since a hide inside Load is undone by the show.
            if(Program.autoStartByService)
            {
                this.BeginInvoke(new MethodInvoker(this.ShowAsNotifyIcon));
            }
        }

        void AutoUpdater_ApplicationExitEvent()
        {
            Program.ForceExit();
        }
    }
}
