using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using Xunit;

namespace dnschooser_winclient.Tests
{
    public class AdapterTests : ClientTest
    {
        const string CoworkKey = ServiceKey + @"\cowork";

        static void SetAdapter(string name, string nameServer, int dhcp)
        {
            Program.RegistryWriteString(Registry.LocalMachine, InterfacesKey + name, "NameServer", nameServer);
            Program.RegistryWriteInt(Registry.LocalMachine, InterfacesKey + name, "EnableDHCP", dhcp);
        }

        static void Ip(string args)
        {
            using (Process ip = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false }))
                ip.WaitForExit();
        }

        [Fact]
        public void TheListShowsTheAdaptersTickedWhereTheyPointAtTheService()
        {
            string name = DefaultNIC().Name();
            SetAdapter(name, "127.0.0.1,9.9.9.9", 0);

            CheckedListBox list = Find<CheckedListBox>(OpenForm(), "cklistNICs");

            Assert.Equal(NetworkManager.GetNICs().Keys.OrderBy(k => k), list.Items.Cast<string>().OrderBy(k => k));
            Assert.Contains(name, list.CheckedItems.Cast<string>());
        }

        [Fact]
        public void TickingBacksUpAndPointsAtTheServiceAndUntickingRestores()
        {
            string name = DefaultNIC().Name();
            SetAdapter(name, "9.9.9.9", 0);
            ApplicationForm form = OpenForm();
            CheckedListBox list = Find<CheckedListBox>(form, "cklistNICs");
            int index = list.Items.IndexOf(name);
            list.SelectedIndex = index;

            Click(form, "cklistNICs");
            list.SetItemChecked(index, true);
            Assert.Equal("127.0.0.1", NetworkManager.getDNSFromRegistry(name));
            Assert.Equal("9.9.9.9", Read(Registry.LocalMachine, CoworkKey, name));

            Poll(form);
            Click(form, "cklistNICs");
            list.SetItemChecked(index, false);
            Assert.Equal("9.9.9.9", NetworkManager.getDNSFromRegistry(name));
            Assert.Null(Read(Registry.LocalMachine, CoworkKey, name));
        }

        [Fact]
        public void ThePollReplacesTheAdaptersOnlyWhenTheWindowIsNotBusy()
        {
            ApplicationForm form = OpenForm();
            FieldInfo nics = typeof(ApplicationForm).GetField("NICitems", BindingFlags.NonPublic | BindingFlags.Instance);
            object listed = nics.GetValue(form);
            form.StartThread();

            // The window's thread is busy, as in a tick's handler, for longer than a poll's second.
            System.Threading.Thread.Sleep(2500);
            Assert.Same(listed, nics.GetValue(form));
            WaitFor(() => nics.GetValue(form) != listed);
        }

        [Theory]
        [InlineData("127.0.0.1", 0, "1.2.4.8")]
        [InlineData(null, 0, "1.2.4.8")]
        [InlineData("127.0.0.1", 1, "")]
        public void UntickingWithNoServersSavedFallsBackUnlessDHCPIsOn(string backup, int dhcp, string restored)
        {
            string name = DefaultNIC().Name();
            SetAdapter(name, "127.0.0.1", dhcp);
            Program.RegistryWriteString(Registry.LocalMachine, CoworkKey, name, backup);

            DefaultNIC().DeactiveDNSChooser();

            Assert.Equal(restored, NetworkManager.getDNSFromRegistry(name));
        }

        [Fact]
        public void BlacklistedAdaptersAreLeftOut()
        {
            Ip("link add VirtualBox0 type veth peer name dnstest0");
            try
            {
                Ip("addr add 198.51.100.7/32 dev VirtualBox0");
                Ip("link set dnstest0 up");
                Ip("link set VirtualBox0 up");
                using (var search = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration Where IPEnabled = 'True'"))
                    Assert.Contains("VirtualBox0", search.Get().Cast<ManagementObject>().Select(mo => mo["Caption"]));

                Assert.DoesNotContain("VirtualBox0", NetworkManager.GetNICs().Keys);
            }
            finally
            {
                Ip("link del VirtualBox0");
            }
        }

        [Fact]
        public void AutoManagePointsTheDefaultAdapterAtTheRunningServiceAndRestartsIt()
        {
            Program.RegistryWriteInt(Registry.CurrentUser, ClientKey, "DisableAutoManNICs", 0);
            RunServiceExe("--install-with-config-file2 dnschooser.conf");
            ApplicationForm form = OpenForm();
            Click(form, "startstop_button");

            Poll(form);
            Assert.True(DefaultNIC().IsDNSChooserActive());
            Assert.False(Find<CheckedListBox>(form, "cklistNICs").Enabled);

            StopService();
            Poll(form);
            Assert.Equal(ServiceControllerStatus.Running, ServiceStatus());
        }
    }
}
