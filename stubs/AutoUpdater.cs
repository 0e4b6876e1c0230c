// Stand-in for the update check of the AutoUpdater.NET package, which no registry here serves.
// Start fetches the update XML in the background; when its item/version is newer than the
// caller's, it asks on the UI thread and, on yes, opens item/url and raises ApplicationExitEvent.
// A fetch or parse failure shows nothing.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public delegate void ApplicationExitEventHandler();

    public static class AutoUpdater
    {
        public static bool OpenDownloadPage;

        public static event ApplicationExitEventHandler ApplicationExitEvent;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start(string appCast)
        {
            Version installed = Assembly.GetCallingAssembly().GetName().Version;
            SynchronizationContext uiThread = SynchronizationContext.Current;
            new Thread(() =>
            {
                XmlDocument document = new XmlDocument();
                try
                {
                    using (WebClient client = new WebClient())
                        document.LoadXml(client.DownloadString(appCast));
                }
                catch (Exception)
                {
                    return;
                }
                string version = document.SelectSingleNode("item/version")?.InnerText;
                string url = document.SelectSingleNode("item/url")?.InnerText;
                Version available;
                if (url != null && Version.TryParse(version, out available) && available > installed)
                    uiThread.Post(_ => Ask(available, url), null);
            }) { IsBackground = true }.Start();
        }

        static void Ask(Version available, string url)
        {
            if (MessageBox.Show("A new version " + available + " is available. Open its download page?", "Update available",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            if (OpenDownloadPage)
            {
                try
                {
                    Process.Start(url);
                }
                catch (Win32Exception)
                {
                    // no browser on this machine
                }
            }
            ApplicationExitEvent?.Invoke();
        }
    }
}
