using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dnschooser_winclient.Tests
{
    // Each test runs on the client's own code and the stand-ins; it puts back the registry keys
    // the client writes and stops the service process it started.
    public abstract class ClientTest : IDisposable
    {
        protected const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\dnschooser";
        protected const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
        protected const string ClientKey = @"Software\Examplesoft\DNSChooserClient";

        readonly List<KeyValuePair<RegistryKey, Snapshot>> saved = new List<KeyValuePair<RegistryKey, Snapshot>>();
        readonly List<Form> forms = new List<Form>();

        static ClientTest()
        {
            // xunit's AppDomain base directory lacks the trailing separator that the program's own
            // has and that the client's file paths rely on.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith("/"))
                setup.ApplicationBase += "/";
        }

        protected ClientTest()
        {
            foreach (var key in new[] { Tuple.Create(Registry.LocalMachine, "SYSTEM"),
                Tuple.Create(Registry.CurrentUser, @"Software\Examplesoft"), Tuple.Create(Registry.CurrentUser, @"Software\Gazebo") })
                saved.Add(new KeyValuePair<RegistryKey, Snapshot>(key.Item1, Snapshot.Take(key.Item1, key.Item2)));
            StopService();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
            Program.RegistryWriteInt(Registry.CurrentUser, ClientKey, "DisableAutoManNICs", 1);
            Program.closeType = 0;
        }

        public virtual void Dispose()
        {
            Program.closeType = 2;
            foreach (Form form in forms.Where(f => !f.IsDisposed))
            {
                form.Close();
                form.Dispose();
            }
            StopService();
            foreach (var pair in saved)
                pair.Value.Restore(pair.Key);
            Program.closeType = 0;
        }

        protected static void StopService()
        {
            using (var service = new ServiceController("dnschooser"))
            {
                try { service.Stop(); } catch (InvalidOperationException) { }
            }
        }

        protected static ServiceControllerStatus ServiceStatus()
        {
            using (var service = new ServiceController("dnschooser"))
                return service.Status;
        }

        // The adapter that owns the default route's address, the one auto-manage points at the service.
        protected static NetworkListItem DefaultNIC()
        {
            string ip = IPHelper.getBestInterfaceIP();
            return NetworkManager.GetNICs().Values.Single(nic => nic.IsDefaultNIC(ip));
        }

        protected static void RunServiceExe(string args)
        {
            using (Process process = Process.Start(new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "dnschooser.exe", args) { UseShellExecute = false }))
                process.WaitForExit();
        }

        protected static string Read(RegistryKey root, string key, string name)
        {
            using (RegistryKey k = root.OpenSubKey(key))
                return k?.GetValue(name)?.ToString();
        }

        // The client's window, shown, with its state read once as the poll would.
        protected ApplicationForm OpenForm()
        {
            var form = new ApplicationForm();
            forms.Add(form);
            form.Show();
            Application.DoEvents();
            return form;
        }

        protected static void WaitFor(Func<bool> condition)
        {
            for (var watch = Stopwatch.StartNew(); !condition() && watch.ElapsedMilliseconds < 10000; )
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        protected static void Poll(ApplicationForm form)
        {
            form.update_Service_Info_Once();
            typeof(ApplicationForm).GetMethod("UpdateUIStateInfo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        protected static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        // A click as the user makes it: the control's Click event and the handlers the form wired to it.
        protected static void Click(Form form, string name)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Find<Control>(form, name), new object[] { EventArgs.Empty });
        }

        // Answers the next modal dialog with answer; the returned list receives its text.
        protected static List<string> AnswerDialog(DialogResult answer)
        {
            var texts = new List<string>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null)
                    return;
                timer.Dispose();
                // Mono's message box paints its text from this field.
                texts.Add(dialog.Text + "\n" + dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog));
                dialog.DialogResult = answer;
            };
            timer.Start();
            return texts;
        }

        class Snapshot
        {
            string path;
            List<Tuple<string, object, RegistryValueKind>> values = new List<Tuple<string, object, RegistryValueKind>>();
            List<Snapshot> subKeys = new List<Snapshot>();

            public static Snapshot Take(RegistryKey root, string path)
            {
                using (RegistryKey key = root.OpenSubKey(path))
                {
                    if (key == null)
                        return new Snapshot { path = path, values = null };
                    var snapshot = new Snapshot { path = path };
                    foreach (string name in key.GetValueNames())
                        snapshot.values.Add(Tuple.Create(name, key.GetValue(name), key.GetValueKind(name)));
                    foreach (string name in key.GetSubKeyNames())
                        snapshot.subKeys.Add(Take(root, path + "\\" + name));
                    return snapshot;
                }
            }

            public void Restore(RegistryKey root)
            {
                root.DeleteSubKeyTree(path, false);
                if (values == null)
                    return;
                using (RegistryKey key = root.CreateSubKey(path))
                    foreach (var value in values)
                        key.SetValue(value.Item1, value.Item2, value.Item3);
                foreach (Snapshot subKey in subKeys)
                    subKey.Restore(root);
            }
        }
    }
}
