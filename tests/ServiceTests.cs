using Microsoft.Win32;
using System;
using System.Drawing;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using Xunit;

namespace dnschooser_winclient.Tests
{
    public class ServiceTests : ClientTest
    {
        static string Parameter(string key, string name)
        {
            return Read(Registry.LocalMachine, ServiceKey + key, name);
        }

        [Fact]
        public void InstallAndUninstallShowInThePolledLights()
        {
            ApplicationForm form = OpenForm();
            form.StartThread();
            Label installLight = Find<Label>(form, "dnschooserInstallState");

            Click(form, "buttonInstall");
            Assert.Equal("DNSChooser", Parameter("", "DisplayName"));
            Assert.EndsWith("dnschooser.exe", Parameter("", "ImagePath"));
            Assert.Equal("2", Parameter("", "Start"));
            Assert.Equal("127.0.0.1", Parameter(@"\Parameters", "LocalAddress"));
            WaitFor(() => installLight.BackColor == Color.Green && Find<Button>(form, "buttonInstall").Text == "卸载");

            Click(form, "buttonInstall");
            Assert.Null(Registry.LocalMachine.OpenSubKey(ServiceKey));
            WaitFor(() => installLight.BackColor == Color.Red && Find<Button>(form, "buttonInstall").Text == "安装");
        }

        [Fact]
        public void InstallWithoutTheConfigFileAlertsAndChangesNothing()
        {
            string conf = AppDomain.CurrentDomain.BaseDirectory + "dnschooser.conf";
            File.Move(conf, conf + ".away");
            try
            {
                ApplicationForm form = OpenForm();
                var dialog = AnswerDialog(DialogResult.OK);
                Click(form, "buttonInstall");
                Assert.Contains("没有找到", Assert.Single(dialog));
                Assert.Null(Registry.LocalMachine.OpenSubKey(ServiceKey));
            }
            finally
            {
                File.Move(conf + ".away", conf);
            }
        }

        [Fact]
        public void StartAndStopRunTheServiceAndStopRestoresTheAdapters()
        {
            RunServiceExe("--install-with-config-file2 dnschooser.conf");
            NetworkListItem nic = NetworkManager.GetNICs().Values.First();
            ApplicationForm form = OpenForm();

            Click(form, "startstop_button");
            Assert.Equal(ServiceControllerStatus.Running, ServiceStatus());
            WaitFor(() => Parameter(@"\ParametersLast", "LocalAddress") == "127.0.0.1");
            Poll(form);
            Assert.Equal(Color.Green, Find<Label>(form, "dnschooserRunState").BackColor);
            Assert.Equal("停止", Find<Button>(form, "startstop_button").Text);

            nic.ActiveDNSChooser();
            Click(form, "startstop_button");
            Assert.Equal(ServiceControllerStatus.Stopped, ServiceStatus());
            Assert.NotEqual("127.0.0.1", NetworkManager.getDNSFromRegistry(nic.Name()));
            Poll(form);
            Assert.Equal(Color.Red, Find<Label>(form, "dnschooserRunState").BackColor);
            Assert.Equal("启动", Find<Button>(form, "startstop_button").Text);
        }

        [Fact]
        public void AutoStartIsTurnedOffOnlyAfterTheWarning()
        {
            RunServiceExe("--install-with-config-file2 dnschooser.conf");
            ApplicationForm form = OpenForm();
            CheckBox autoStart = Find<CheckBox>(form, "chkServiceAutoStart");
            Assert.True(autoStart.Checked);

            AnswerDialog(DialogResult.Cancel);
            Click(form, "chkServiceAutoStart");
            Assert.Equal("2", Parameter("", "Start"));
            Assert.True(autoStart.Checked);

            AnswerDialog(DialogResult.OK);
            Click(form, "chkServiceAutoStart");
            Assert.Equal("3", Parameter("", "Start"));
            Assert.False(autoStart.Checked);

            Click(form, "chkServiceAutoStart");
            Assert.Equal("2", Parameter("", "Start"));
            Assert.True(autoStart.Checked);
        }

        [Fact]
        public void GatewayModeNeedsARestartOfTheRunningService()
        {
            RunServiceExe("--install-with-config-file2 dnschooser.conf");
            ApplicationForm form = OpenForm();
            Click(form, "startstop_button");
            WaitFor(() => Parameter(@"\ParametersLast", "LocalAddress") == "127.0.0.1");
            Label runLight = Find<Label>(form, "dnschooserRunState");

            AnswerDialog(DialogResult.OK);
            Click(form, "gatewayCheckbox");
            Assert.Equal("0.0.0.0", Parameter(@"\Parameters", "LocalAddress"));
            Poll(form);
            Assert.True(Find<CheckBox>(form, "gatewayCheckbox").Checked);
            Assert.Equal(Color.Yellow, runLight.BackColor);

            Click(form, "startstop_button");
            Click(form, "startstop_button");
            WaitFor(() => Parameter(@"\ParametersLast", "LocalAddress") == "0.0.0.0");
            Poll(form);
            Assert.Equal(Color.Green, runLight.BackColor);

            Click(form, "gatewayCheckbox");
            Assert.Null(Parameter(@"\Parameters", "LocalAddress"));
            Assert.False(Find<CheckBox>(form, "gatewayCheckbox").Checked);
        }
    }
}
