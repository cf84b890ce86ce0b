// Stand-in for the analytics SDK's core library (GoogleAnalytics.Core), which no package registry
// here serves: only the members that src/easytracker.cs calls. Hits are kept pending until
// CloseTracker POSTs them in the measurement protocol's form to the address in the environment
// variable ANALYTICS_COLLECT_URL; without that setting nothing is sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace GoogleAnalytics.Core
{
    #region IPlatformInfoProvider
    /// <summary>
    /// The machine's and program's values that every hit carries.
    /// </summary>
    public interface IPlatformInfoProvider
    {
        /// <summary>The client id (cid).</summary>
        string AnonymousClientId { get; }

        /// <summary>The screen size (sr).</summary>
        Dimensions ScreenResolution { get; }

        /// <summary>The User-Agent header of each POST.</summary>
        string UserAgent { get; }

        /// <summary>The user's language (ul).</summary>
        string UserLanguage { get; }
    }
    #endregion

    #region Dimensions
    /// <summary>
    /// A width and a height in pixels.
    /// </summary>
    public struct Dimensions
    {
        /// <summary>
        /// Create a size of width by height.
        /// </summary>
        public Dimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }

        internal int Width { get; }

        internal int Height { get; }
    }
    #endregion

    #region TrackerManager
    /// <summary>
    /// Hands out trackers and sends their pending hits.
    /// </summary>
    public class TrackerManager
    {
        private readonly IPlatformInfoProvider _platformInfoProvider;

        /// <summary>
        /// Create a manager whose trackers take their platform values from the provider.
        /// </summary>
        public TrackerManager(IPlatformInfoProvider platformInfoProvider)
        {
            _platformInfoProvider = platformInfoProvider;
        }

        /// <summary>
        /// Get a tracker for the tracking id.
        /// </summary>
        public Tracker GetTracker(string trackingId)
        {
            return new Tracker(trackingId, _platformInfoProvider);
        }

        /// <summary>
        /// POST each of the tracker's pending hits, in the order they were made.
        /// </summary>
        public void CloseTracker(Tracker tracker)
        {
            var url = Environment.GetEnvironmentVariable("ANALYTICS_COLLECT_URL");
            var hits = tracker.TakePendingHits();
            if (string.IsNullOrEmpty(url)) return;

            using (var client = new WebClient())
            {
                foreach (var hit in hits)
                {
                    client.Headers[HttpRequestHeader.UserAgent] = _platformInfoProvider.UserAgent;
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    client.UploadString(url, hit);
                }
            }
        }
    }
    #endregion

    #region Tracker
    /// <summary>
    /// Makes hits for one tracking id and keeps them pending until its manager closes it.
    /// </summary>
    public class Tracker
    {
        private readonly string _trackingId;
        private readonly IPlatformInfoProvider _platformInfoProvider;
        private readonly List<string> _pendingHits = new List<string>();

        internal Tracker(string trackingId, IPlatformInfoProvider platformInfoProvider)
        {
            _trackingId = trackingId;
            _platformInfoProvider = platformInfoProvider;
        }

        /// <summary>Make a screen view hit.</summary>
        public void SendView(string screenName)
        {
            Send("screenview", "cd", screenName);
        }

        /// <summary>Make an event hit.</summary>
        public void SendEvent(string category, string action, string label, long value)
        {
            Send("event", "ec", category, "ea", action, "el", label, "ev", value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Make a social hit.</summary>
        public void SendSocial(string network, string action, string target)
        {
            Send("social", "sn", network, "sa", action, "st", target);
        }

        /// <summary>Make a timing hit, its time in whole milliseconds.</summary>
        public void SendTiming(TimeSpan time, string category, string variable, string label)
        {
            var milliseconds = ((long)time.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
            Send("timing", "utc", category, "utv", variable, "utl", label, "utt", milliseconds);
        }

        /// <summary>Make an exception hit.</summary>
        public void SendException(string description, bool isFatal)
        {
            Send("exception", "exd", description, "exf", isFatal ? "1" : "0");
        }

        internal List<string> TakePendingHits()
        {
            lock (_pendingHits)
            {
                var hits = _pendingHits.ToList();
                _pendingHits.Clear();
                return hits;
            }
        }

        /// <summary>
        /// Keep one form-encoded hit of the type and its name and value pairs pending.
        /// </summary>
        private void Send(string hitType, params string[] fields)
        {
            var size = _platformInfoProvider.ScreenResolution;
            var pairs = new List<string> { "v", "1", "tid", _trackingId, "cid", _platformInfoProvider.AnonymousClientId, "t", hitType };
            pairs.AddRange(fields);
            pairs.AddRange(new[] { "sr", $"{size.Width}x{size.Height}", "ul", _platformInfoProvider.UserLanguage });

            var hit = string.Join("&", Enumerable.Range(0, pairs.Count / 2)
                .Where(i => !string.IsNullOrEmpty(pairs[2 * i + 1]))
                .Select(i => pairs[2 * i] + "=" + Uri.EscapeDataString(pairs[2 * i + 1])));
            lock (_pendingHits)
            {
                _pendingHits.Add(hit);
            }
        }
    }
    #endregion
}
