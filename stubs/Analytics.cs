// Stand-in for the GoogleAnalyticsTracker.Core package, which no registry here serves. The session
// gives the visitor and session IDs; the tracker builds the page-view hit from them and, in place
// of the analytics service, writes it as one line to standard output.
using System;

namespace GoogleAnalyticsTracker.Core
{
    public class AnalyticsSession
    {
        protected internal virtual string GetUniqueVisitorId()
        {
            return Guid.NewGuid().ToString();
        }

        public virtual string GenerateSessionId()
        {
            return Guid.NewGuid().ToString();
        }
    }

    public class SimpleTracker
    {
        readonly AnalyticsSession session;

        public SimpleTracker(AnalyticsSession session)
        {
            this.session = session;
        }

        public void TrackPageView(string pageTitle, string pageUrl)
        {
            Console.WriteLine("analytics hit: t=pageview&cid=" + Uri.EscapeDataString(session.GetUniqueVisitorId())
                + "&sid=" + Uri.EscapeDataString(session.GenerateSessionId())
                + "&dp=" + Uri.EscapeDataString(pageUrl) + "&dt=" + Uri.EscapeDataString(pageTitle));
        }
    }
}
