/*
 * Makes the analytics session id an MD5 digest of the MAC from IPHelper.getFirstMAC, written as 32
 * lowercase hex characters, so the same leading adapter yields the same id on every run.
 */
using GoogleAnalyticsTracker.Core;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace dnschooser_winclient
{
    class MyAnalyticsSession : AnalyticsSession
    {
        static string GetMd5Hash(MD5 md5Hash, string input)
        {
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }
        public override string GenerateSessionId()
        {         
            return GetMd5Hash(MD5.Create(), IPHelper.getFirstMAC());
        }
    }
}
