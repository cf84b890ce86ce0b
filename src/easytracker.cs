using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using GoogleAnalytics.Core;

namespace GoogleAnalytics
{
    #region EasyTracker
    public class EasyTracker
    {
        /// <summary>
        /// Created in the static constructor, so every static call shares this single instance.
        /// </summary>
        private static readonly EasyTracker _instance;
        private static readonly object _configReadLock = new object();
        private analytics _analytics;
        private Tracker _tracker;
        private TrackerManager _trackerManager;

        static EasyTracker()
        {
            _instance = new EasyTracker();
        }

        /// <summary>
        /// Load configuration file and return tracker
        /// </summary>
        /// <returns>Current ga tracker</returns>
        /// <exception cref="ConfigurationErrorsException"></exception>
        public static Tracker GetTracker()
        {
            // Load Configuration
            var config = _instance.LoadConfiguration();
            // LoadConfiguration falls back to a new empty configuration, so this branch is not
            // reached.
            if (config == null)
                throw new ConfigurationErrorsException("The Google analytics configuration could not be found.");
            // Return tracker
            return _instance.GetTracker(config);
        }

        /// <summary>
        /// Close current tracker and flush out all pending event
        /// </summary>
        public static void CloseTracker()
        {
            // The tracker manager is created together with the tracker, so a null manager means
            // GetTracker was never called and there is nothing to flush.
            _instance._trackerManager?.CloseTracker(_instance._tracker.GATracker);
        }

        #region LoadConfiguration
        /// <summary>
        /// Read analytics.xml embedded within the assembly.
        /// </summary>
        /// <returns>ga configuration</returns>
        /// <exception cref="SerializationException"></exception>
        private analytics LoadConfiguration()
        {
            // Checked before taking the lock so repeated calls skip locking once the configuration
            // is loaded.
            if (_analytics != null) return _analytics;

            try
            {
                lock (_configReadLock)
                {
                    // Checked again under the lock because another thread may have loaded the
                    // configuration while this one waited.
                    if (_analytics == null)
                    {
                        // Read analytics.xml as a serializable stream
                        using (
                            var stream =
                                Assembly.GetAssembly(this.GetType())
                                    .GetManifestResourceStream("GoogleAnalytics.analytics.xml"))
                        {
                            // A missing resource gives a null stream; that falls through to the
                            // default configuration below instead of failing.
                            if (stream != null)
                            {
                                // Create an XmlReader over analytics.xml
                                using (var serializedDoc = XmlReader.Create(stream))
                                {
                                    // Create XmlSerializer for analytics
                                    var serializer = new XmlSerializer(typeof (analytics));
                                    // Validate
                                    if (!serializer.CanDeserialize(serializedDoc))
                                        throw new SerializationException(
                                            "The embedded file GoogleAnalytics.analytics.xml is not deserializable as class 'EasyTracker'.");

                                    // Deserialize as analytics
                                    _analytics = serializer.Deserialize(serializedDoc) as analytics;
                                }
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Do nothing here, because we can use empty configs
            }

            // Reached when the resource is missing or reading it threw an IOException, so callers
            // always get a non-null configuration.
            if (_analytics == null)
            {
                // Analytics could not be found from the manifests,
                // create new configuration
                _analytics = new analytics();
            }

            // Product name and version come from the running application and overwrite any values
            // read from the embedded file, on every call.
            _analytics.appName = Application.ProductName;
            _analytics.appVersion = Application.ProductVersion;

            return _analytics;
        }

        #endregion

        #region GetMACAddress

        private string GetMACAddress()
        {
            try
            {
                // The first network interface that is up supplies the client id; with none up the
                // result is null. Adapters may be ordered differently between runs.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .FirstOrDefault();
            }
            catch
            {
                // A new random id on each failure means this machine reports as a different client
                // each time.
                return Guid.NewGuid().ToString();
            }
        }

        #endregion

        #region GetScreenDimension
        private Dimensions GetScreenDimension()
        {
            // Uses the working area, which leaves out the taskbar, so the reported size is smaller
            // than the full screen resolution.
            return new Dimensions(Screen.PrimaryScreen.WorkingArea.Width,
                Screen.PrimaryScreen.WorkingArea.Height);
        }
        #endregion

        #region GetTracker

        /// <summary>
        /// Create tracker from configuration
        /// </summary>
        /// <param name="config">The ga configuration</param>
        /// <returns></returns>
        // Synchronized so that concurrent first calls create a single manager and tracker.
        [MethodImpl(MethodImplOptions.Synchronized)]
        private Tracker GetTracker(analytics config)
        {
            // Create tracker if tracker has not been created
            if (_tracker != null) return _tracker;

            // Create platform info provider
            IPlatformInfoProvider platformInfoProvider = new PlatformInfoProvider
            {
                AnonymousClientId = _instance.GetMACAddress(),
                ScreenResolution = _instance.GetScreenDimension(),
                UserAgent = config.appName,
                UserLanguage = CultureInfo.CurrentUICulture.ToString()
            };

            // Create manager
            _trackerManager = new TrackerManager(platformInfoProvider);
            // Create tracker from manager
            var gaTracker = _trackerManager.GetTracker(config.trackingId);

            // Created only once; later calls return this same instance even if the configuration
            // has changed.
            _tracker = new Tracker(gaTracker);

            return _tracker;
        }

        #endregion
    }
    #endregion

    #region analytics
    /// <summary>
    /// The element names and namespace have to match the embedded analytics.xml, or CanDeserialize
    /// rejects the file.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://googleanalyticssdk.codeplex.com/ns/easytracker")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://googleanalyticssdk.codeplex.com/ns/easytracker", IsNullable=false)]
    public class analytics {
        
        public string trackingId {
            get;
            set;
        }
        
        public string appName {
            get;
            set;
        }
        
        public string appVersion {
            get;
            set;
        }
        
        public string appId {
            get;
            set;
        }
        
        public string appInstallerId {
            get;
            set;
        }
        
        public bool debug {
            get;
            set;
        }
        
        /// <summary>
        /// byte allows values from 0 to 255 only; a larger number in the XML fails deserialization.
        /// </summary>
        public byte dispatchPeriod {
            get;
            set;
        }
        
        public decimal sampleFrequency {
            get;
            set;
        }
        
        public bool anonymizeIp {
            get;
            set;
        }
        
        public bool reportUncaughtExceptions {
            get;
            set;
        }
        
        public byte sessionTimeout {
            get;
            set;
        }
        
        public bool autoAppLifetimeTracking {
            get;
            set;
        }
        
        public bool autoAppLifetimeMonitoring {
            get;
            set;
        }
        
        public bool autoTrackNetworkConnectivity {
            get;
            set;
        }
        
        public bool useSecure {
            get;
            set;
        }
    }
    #endregion

    #region Tracker
    public class Tracker
    {
        internal GoogleAnalytics.Core.Tracker GATracker
        {
            get;
        }
        /// <summary>
        /// Multiline lets $ end each match at its own stack frame line instead of the end of the
        /// whole trace; only the first match is used.
        /// </summary>
        private readonly Regex _folderRemoveRegex = new Regex(@"\w\:(\\\w+)*(\\\w+\\).*$", RegexOptions.Multiline | RegexOptions.Compiled);

        public Tracker(GoogleAnalytics.Core.Tracker tracker)
        {
            
            this.GATracker = tracker;
        }

        /// <summary>
        /// Send app view event
        /// </summary>
        /// <param name="screenName">The name of the screen being accessed.</param>
        public void SendView(string screenName)
        {
            GATracker.SendView(screenName);
        }

        /// <summary>
        /// Send exception event
        /// </summary>
        /// <param name="description">Exception stack trace or message</param>
        /// <param name="isFatal">Whether it contributes to a crash</param>
        public void SendException(string description, bool isFatal)
        {
            // Empty or whitespace descriptions are dropped without being sent.
            if (string.IsNullOrWhiteSpace(description))
                return;

            GATracker.SendException(description, isFatal);
        }

        /// <summary>
        /// Send exception event
        /// </summary>
        /// <param name="ex">The exception which is being analyzed</param>
        /// <param name="isFatal">Whether it contributes to a crash</param>
        public void SendException(Exception ex, bool isFatal)
        {
            // A null exception is ignored, the same as an empty description.
            if (ex == null) return;

            var file = GetErrorSourceFile(ex.StackTrace);
            if (string.IsNullOrWhiteSpace(file))
            {
                // Without a recognisable path (e.g. release builds with no line info) the whole
                // stack trace follows the message.
                SendException($"{ex.Message} -> {ex.StackTrace}", isFatal);
            }
            else
            {
                // With a file found, the stack trace is left out and only "file -> message" is
                // sent, which keeps reports short.
                SendException($"{file} -> {ex.Message}", isFatal);
            }
        }

        /// <summary>
        /// Send Event
        /// </summary>
        /// <param name="category">The event category</param>
        /// <param name="action">The event action</param>
        /// <param name="label">The event label</param>
        /// <param name="value">The event value</param>
        public void SendEvent(string category, string action, string label = null, long value = 0)
        {
            GATracker.SendEvent(category, action, label, value);
        }

        /// <summary>
        /// Send Social
        /// </summary>
        /// <param name="network">The social network</param>
        /// <param name="action">The social action</param>
        /// <param name="target">The social target</param>
        public void SendSocial(string network, string action, string target = null)
        {
            GATracker.SendSocial(network, action, target);
        }

        /// <summary>
        /// Send Timing
        /// </summary>
        /// <param name="time">The timing duration</param>
        /// <param name="category">The timing category</param>
        /// <param name="variable">The timing variable name</param>
        /// <param name="action">The timing action</param>
        public void SendTiming(TimeSpan time, string category, string variable, string action)
        {
            GATracker.SendTiming(time, category, variable, action);
        }

        #region Private method
        private string GetErrorSourceFile(string stack)
        {
            // An empty result makes SendException fall back to sending the full stack trace.
            if (string.IsNullOrEmpty(stack)) return string.Empty;

            var matches = _folderRemoveRegex.Matches(stack);
            var file = string.Empty;
            if (matches.Count > 0)
            {
                // Takes the text after the last backslash of the first match and trims line breaks
                // and spaces, e.g. "C:\src\App\Main.cs:line 42" becomes "Main.cs:line 42", so the
                // line number stays with the file name.
                file = matches[0].Value.Split('\\').Last().TrimEnd('\r', '\n', ' ');
            }
            return file;
        }
        #endregion
    }
    #endregion
}
