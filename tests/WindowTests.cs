/*
 * These xUnit tests drive the client window and its helpers, reaching private fields and the
 * protected WndProc through reflection. They check the window title and about text, hiding to the
 * tray, the tray menu commands, the exit prompt while adapters are auto-managed, the update check
 * against a local HTTP listener, and the visitor and session ids in the usage report. Static
 * Program flags and registry values are shared between tests, so any test that changes a flag puts
 * it back in a finally block.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using GoogleAnalyticsTracker.Core;
using Xunit;

namespace dnschooser_winclient.Tests
{
    public class WindowTests : ClientTest
    {
        /// <summary>
        /// Reads a private instance field by name. A misspelled name makes GetField return null, so
        /// the call fails with a NullReferenceException instead of returning a default.
        /// </summary>
        static T Field<T>(ApplicationForm form, string name)
        {
            return (T)typeof(ApplicationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void StartOpensTheWindowWithItsModeAndVersion()
        {
            ApplicationForm form = OpenForm();

            // The expected title is built from Program.IsInAdminMode, so the assertion holds in
            // either mode.
            Assert.Equal("DNSChooser客户端[" + (Program.IsInAdminMode ? "管理" : "查看") + "模式]", form.Text);
            Assert.StartsWith("DNSChooser v1.0.0 Windows客户端", Find<RichTextBox>(form, "aboutText").Text);
        }

        [Fact]
        public void StartedByTheServiceTheWindowGoesStraightToTheTray()
        {
            // This is a static flag that every later test sees. The finally block resets it so
            // other tests get a visible window.
            Program.autoStartByService = true;
            try
            {
                ApplicationForm form = OpenForm();
                // Pumps pending window messages so that a hide queued during startup has run
                // before Visible is read.
                Application.DoEvents();
                Assert.False(form.Visible);
            }
            finally
            {
                Program.autoStartByService = false;
            }
        }

        [Fact]
        public void TheTitleBarCloseHidesToTheTrayAndOpenShowsAgain()
        {
            ApplicationForm form = OpenForm();

            // Close is expected to be intercepted: the form stays undisposed and only hides until
            // the tray's open item is clicked.
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);

            Field<ToolStripMenuItem>(form, "notifyIconContextOpen").PerformClick();
            Assert.True(form.Visible);
        }

        [Fact]
        public void WindowMessagesFromTheServiceHideAndShow()
        {
            ApplicationForm form = OpenForm();
            // WndProc is protected, so it is invoked directly with built messages. WM_USER plus
            // GUIMSG_HIDE should hide the form, and plain WM_USER should show it.
            MethodInfo wndProc = typeof(ApplicationForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

            wndProc.Invoke(form, new object[] { Message.Create(form.Handle, Program.WM_USER + Program.GUIMSG_HIDE, IntPtr.Zero, IntPtr.Zero) });
            Assert.False(form.Visible);
            wndProc.Invoke(form, new object[] { Message.Create(form.Handle, Program.WM_USER, IntPtr.Zero, IntPtr.Zero) });
            Assert.True(form.Visible);
        }

        [Fact]
        public void ExitAsksWhileAutoManagingAndRestoresTheAdaptersWithoutAutostart()
        {
            // DisableAutoManNICs set to 0 turns on auto-management. Start set to 3 is the Windows
            // demand-start value, so the service does not start by itself.
            Program.RegistryWriteInt(Registry.CurrentUser, ClientKey, "DisableAutoManNICs", 0);
            RunServiceExe("--install-with-config-file2 dnschooser.conf");
            Program.RegistryWriteInt(Registry.LocalMachine, ServiceKey, "Start", 3);
            ApplicationForm form = OpenForm();
            Click(form, "startstop_button");
            Poll(form);
            Assert.True(DefaultNIC().IsDNSChooserActive());

            // The first exit is cancelled, so closeType stays 0 and the form lives. The second is
            // confirmed, which closes the form and deactivates every adapter.
            AnswerDialog(DialogResult.Cancel);
            Field<ToolStripMenuItem>(form, "notifyIconContextExit").PerformClick();
            Assert.False(form.IsDisposed);
            Assert.Equal(0, Program.closeType);

            var question = AnswerDialog(DialogResult.OK);
            Field<ToolStripMenuItem>(form, "notifyIconContextExit").PerformClick();
            Assert.Contains("关闭客户端会导致设备不能自动启用！", Assert.Single(question));
            Assert.True(form.IsDisposed);
            Assert.DoesNotContain(NetworkManager.GetNICs().Values, nic => nic.IsDNSChooserActive());
        }

        [Fact]
        public void ANewerVersionAsksAndYesEndsTheProgram()
        {
            // The listener answers only the first request. Its version, 99.0.0, is above the shown
            // 1.0.0, so the form should see an update.
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:18457/");
                server.Start();
                server.BeginGetContext(result =>
                {
                    HttpListenerResponse response = server.EndGetContext(result).Response;
                    byte[] xml = Encoding.UTF8.GetBytes("<item><version>99.0.0</version><url>http://127.0.0.1:18457/download</url></item>");
                    response.OutputStream.Write(xml, 0, xml.Length);
                    response.Close();
                }, null);
                ApplicationForm form = OpenForm();
                var question = AnswerDialog(DialogResult.Yes);

                // Runs the message loop until the form closes; answering Yes ends the program, so
                // Run returns with the form disposed.
                Application.Run(form);

                Assert.Contains("99.0.0", Assert.Single(question));
                Assert.True(form.IsDisposed);
            }
        }

        /// <summary>
        /// The test expects the 5-character "short" to be replaced and the 17-character id to be
        /// kept, which matches the length-10 minimum asserted below.
        /// </summary>
        [Theory]
        [InlineData("short", false)]
        [InlineData("0123456789-stored", true)]
        public void TheUsageReportCarriesTheStoredVisitorAndTheMACSession(string stored, bool kept)
        {
            Program.RegistryWriteString(Registry.CurrentUser, @"Software\Gazebo\DNSChooserClient", "UserID", stored);
            TextWriter console = Console.Out;
            var hit = new StringWriter();
            // Redirects console output to capture the tracker's hit text; the finally block
            // restores the original writer.
            Console.SetOut(hit);
            try
            {
                new SimpleTracker(new DNSChooserAnalyticsSession()).TrackPageView("DNSChooser客户端", "/start");
            }
            finally
            {
                Console.SetOut(console);
            }

            string visitor = Program.RegistryReadString(Registry.CurrentUser, @"Software\Gazebo\DNSChooserClient", "UserID");
            Assert.Equal(kept, visitor == stored);
            Assert.True(visitor.Length >= 10);
            Assert.Contains("cid=" + Uri.EscapeDataString(visitor) + "&", hit.ToString());

            string mac = IPHelper.getFirstMAC();
            // PhysicalAddress.ToString prints uppercase hex without separators, so the dashes are
            // stripped before comparing.
            Assert.Contains(mac.Replace("-", ""), NetworkInterface.GetAllNetworkInterfaces().Select(nic => nic.GetPhysicalAddress().ToString()));
            Assert.Matches("^([0-9A-F]{2}-){5}[0-9A-F]{2}$", mac);
            // The session id is the lowercase hex MD5 of the dashed MAC text in UTF-8: 16 hash
            // bytes become 32 characters.
            string session = string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(mac)).Select(b => b.ToString("x2")));
            Assert.Contains("sid=" + session + "&", hit.ToString());
        }
    }
}
