using System;
using GoogleAnalytics;

namespace Example
{
    #region Program
    /// <summary>
    /// Reports its use as a Windows Forms program would: every kind of hit, then CloseTracker at exit.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var tracker = EasyTracker.GetTracker();
            tracker.SendView("Main");
            tracker.SendEvent("ui", "click", "start", 1);
            tracker.SendSocial("network", "share", "example");
            tracker.SendTiming(TimeSpan.FromMilliseconds(250), "load", "startup", "main");
            try
            {
                throw new InvalidOperationException("Example failure");
            }
            catch (Exception ex)
            {
                tracker.SendException(ex, false);
            }
            EasyTracker.CloseTracker();
        }
    }
    #endregion
}
