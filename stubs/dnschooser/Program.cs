// Stand-in for the DNSChooser service (dnschooser.exe): it installs and removes its service key
// as the client asks, and when run as the service it takes its Parameters into ParametersLast and
// waits until it is ended. It answers no DNS.
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading;

static class Program
{
    const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\dnschooser";

    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--install-with-config-file2")
        {
            string image = typeof(Program).Assembly.Location;
            using (RegistryKey service = Registry.LocalMachine.CreateSubKey(ServiceKey))
            using (RegistryKey parameters = service.CreateSubKey("Parameters"))
            {
                service.SetValue("DisplayName", "DNSChooser");
                service.SetValue("ImagePath", image);
                service.SetValue("Start", 2, RegistryValueKind.DWord);
                foreach (string line in File.ReadAllLines(Path.Combine(Path.GetDirectoryName(image), args[1])))
                {
                    string[] pair = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (pair.Length == 2)
                        parameters.SetValue(pair[0], pair[1].Trim());
                }
            }
        }
        else if (args.Length == 1 && args[0] == "--uninstall")
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
        }
        else if (args.Length == 0)
        {
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServiceKey, true))
            using (RegistryKey parameters = service.CreateSubKey("Parameters"))
            {
                service.DeleteSubKeyTree("ParametersLast", false);
                using (RegistryKey last = service.CreateSubKey("ParametersLast"))
                    foreach (string name in parameters.GetValueNames())
                        last.SetValue(name, parameters.GetValue(name));
            }
            Thread.Sleep(Timeout.Infinite);
        }
        else
        {
            Console.Error.WriteLine("usage: dnschooser [--install-with-config-file2 FILE | --uninstall]");
            return 1;
        }
        return 0;
    }
}
