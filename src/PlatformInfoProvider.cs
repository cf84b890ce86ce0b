using GoogleAnalytics.Core;

namespace GoogleAnalytics
{
    #region PlatformInfoProvider
    /// <summary>
    /// The values of this machine and program that EasyTracker hands to the tracker manager.
    /// </summary>
    internal class PlatformInfoProvider : IPlatformInfoProvider
    {
        public string AnonymousClientId { get; set; }

        public Dimensions ScreenResolution { get; set; }

        public string UserAgent { get; set; }

        public string UserLanguage { get; set; }
    }
    #endregion
}
