/*
 * Supplies the analytics visitor id by reusing a GUID kept under the current user's registry key.
 * A new GUID is made and stored when the value is missing or shorter than ten characters, so later
 * runs read the same id back.
 */
using GoogleAnalyticsTracker.Core;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace dnschooser_winclient
{
    class DNSChooserAnalyticsSession : MyAnalyticsSession
    {
        protected override string GetUniqueVisitorId()
        {         
            string uid = Program.RegistryReadString(Registry.CurrentUser, "Software\\Gazebo\\DNSChooserClient", "UserID");
            if(uid == null || uid.Length < 10)
            {
                uid = Guid.NewGuid().ToString();
                Program.RegistryWriteString(Registry.CurrentUser, "Software\\Gazebo\\DNSChooserClient", "UserID", uid);
            }
            return uid;
        }
    }
}
