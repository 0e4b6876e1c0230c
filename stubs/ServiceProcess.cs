// Stand-in for the Service Control Manager (System.ServiceProcess), which Mono does not provide on
// Linux. A service is the key HKLM\SYSTEM\CurrentControlSet\Services\NAME, as on Windows; a started
// service is its ImagePath run as a process of its own, whose id is kept in the key's ProcessId.
using Microsoft.Win32;
using System.Diagnostics;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

    public enum ServiceStartMode { Automatic = 2, Manual = 3, Disabled = 4 }

    public class ServiceController : IDisposable
    {
        readonly string serviceKey;

        public ServiceController(string name)
        {
            serviceKey = @"SYSTEM\CurrentControlSet\Services\" + name;
        }

        object Read(string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(serviceKey))
            {
                // A key without a DisplayName, such as one holding only the client's cowork, is no service.
                if (key == null || key.GetValue("DisplayName") == null)
                    throw new InvalidOperationException("Service " + serviceKey + " was not found.");
                return key.GetValue(valueName);
            }
        }

        public string DisplayName
        {
            get { return (string)Read("DisplayName"); }
        }

        public ServiceStartMode StartType
        {
            get { return (ServiceStartMode)(int)Read("Start"); }
        }

        Process ServiceProcess()
        {
            object id = Read("ProcessId");
            try
            {
                Process process = id is int ? Process.GetProcessById((int)id) : null;
                return process != null && !process.HasExited ? process : null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return ServiceProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            Process process = Process.Start(new ProcessStartInfo((string)Read("ImagePath")) { UseShellExecute = false });
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + serviceKey, "ProcessId", process.Id, RegistryValueKind.DWord);
        }

        public void Stop()
        {
            Process process = ServiceProcess();
            if (process != null)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
        }
    }
}
