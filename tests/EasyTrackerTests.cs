/*
 * Tests the EasyTracker facade end to end by catching its HTTP posts on a loopback listener.
 * CollectListener is built once by xunit as the class fixture before any test runs. It picks a
 * free port, starts an HttpListener, and points ANALYTICS_COLLECT_URL at it. A background loop
 * turns each form body into a dictionary of fields plus the User-Agent. Each test makes hits on
 * the shared tracker, calls EasyTracker.CloseTracker, and then drains the listener with Take, so
 * one test's hits never reach the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

namespace GoogleAnalytics.Tests
{
    #region CollectListener
    /// <summary>
    /// Receives the hits on a loopback address that ANALYTICS_COLLECT_URL points at.
    /// </summary>
    public sealed class CollectListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Shared between the Serve thread, which adds, and the test thread, which calls Take, so
        /// every access locks it.
        /// </summary>
        private readonly List<Dictionary<string, string>> _hits = new List<Dictionary<string, string>>();

        public CollectListener()
        {
            // Port 0 lets the system pick a free port. The probe is stopped again so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end in a slash.
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/collect/";
            probe.Stop();
            _listener.Prefixes.Add(url);
            _listener.Start();
            // TrackerManager.CloseTracker reads this variable on each call, so every close after
            // this point posts here.
            Environment.SetEnvironmentVariable("ANALYTICS_COLLECT_URL", url);
            // GetContext blocks, so the loop runs on the thread pool rather than in the
            // constructor.
            Task.Run(() => Serve());
        }

        /// <summary>
        /// The hits received since the last call, each as its fields and its User-Agent.
        /// </summary>
        public List<Dictionary<string, string>> Take()
        {
            // Copying and clearing under one lock returns each received hit exactly once, even
            // while Serve is still adding.
            lock (_hits)
            {
                var hits = _hits.ToList();
                _hits.Clear();
                return hits;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            // Dispose closes the listener, which makes IsListening false and ends this loop.
            while (_listener.IsListening)
            {
                var context = _listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    // Tracker.Send escapes every value and drops empty ones, so splitting on & and
                    // = is enough to parse. For example, el=start%20%26%20stop becomes el = "start
                    // & stop". A repeated field name would make ToDictionary throw.
                    var hit = reader.ReadToEnd().Split('&').Select(pair => pair.Split('='))
                        .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
                    // Stored under a name no form field uses, so tests can check the header like
                    // any other field.
                    hit["User-Agent"] = context.Request.UserAgent;
                    lock (_hits)
                    {
                        _hits.Add(hit);
                    }
                }
                // Closing the response lets UploadString return, so CloseTracker has finished
                // posting before the test calls Take.
                context.Response.Close();
            }
        }
    }
    #endregion

    #region EasyTrackerTests
    /// <summary>
    /// EasyTracker is one instance per process, so these tests stay in one class, which xunit
    /// runs one test at a time.
    /// </summary>
    public class EasyTrackerTests : IClassFixture<CollectListener>
    {
        private readonly CollectListener _collector;
        /// <summary>
        /// Runs for each test instance, and the first test asserts that each call returns the same
        /// tracker.
        /// </summary>
        private readonly Tracker _tracker = EasyTracker.GetTracker();

        /// <summary>
        /// Runs before any test, so ul has a value. Send drops empty values, so without a culture
        /// name hit["ul"] would be missing.
        /// </summary>
        static EasyTrackerTests()
        {
            // A machine without a language setting has the invariant culture, whose name is empty.
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("fr-FR");
        }

        public EasyTrackerTests(CollectListener collector)
        {
            _collector = collector;
        }

        [Fact]
        public void GetTracker_GivesOneTrackerWithTheConfigurationAndPlatformValues()
        {
            Assert.Same(_tracker, EasyTracker.GetTracker());
            _tracker.SendView("Main");

            var hit = CloseSingle();
            var area = Screen.PrimaryScreen.WorkingArea;
            // The test expects the client id to be the first up interface's MAC address, as
            // PhysicalAddress.ToString gives it: hex digits with no separators.
            var clientId = NetworkInterface.GetAllNetworkInterfaces()
                .First(nic => nic.OperationalStatus == OperationalStatus.Up).GetPhysicalAddress().ToString();
            // The expected tracking id comes from the configuration embedded in the library's
            // assembly.
            using (var stream = typeof(EasyTracker).Assembly.GetManifestResourceStream("GoogleAnalytics.analytics.xml"))
            {
                var config = (analytics)new XmlSerializer(typeof(analytics)).Deserialize(stream);
                Assert.Equal(config.trackingId, hit["tid"]);
            }
            Assert.Equal("1", hit["v"]);
            Assert.Equal(clientId, hit["cid"]);
            Assert.Equal($"{area.Width}x{area.Height}", hit["sr"]);
            Assert.Equal(CultureInfo.CurrentUICulture.ToString(), hit["ul"]);
            // A test host has no entry assembly, so Windows Forms names the library that asks.
            Assert.Equal(typeof(EasyTracker).Assembly.GetCustomAttribute<AssemblyProductAttribute>().Product,
                hit["User-Agent"]);
        }

        [Fact]
        public void SendView_SendsTheScreenName()
        {
            _tracker.SendView("Main Window");

            var hit = CloseSingle();
            Assert.Equal("screenview", hit["t"]);
            Assert.Equal("Main Window", hit["cd"]);
        }

        [Fact]
        public void SendEvent_SendsItsFieldsAndLeavesOutAnOmittedLabel()
        {
            _tracker.SendEvent("ui", "click", "start & stop", 3);
            // The test expects this shorter form to send no el field and an ev of "0".
            _tracker.SendEvent("ui", "close");
            EasyTracker.CloseTracker();

            var hits = _collector.Take();
            Assert.Equal(2, hits.Count);
            Assert.Equal(new[] { "event", "ui", "click", "start & stop", "3" },
                new[] { "t", "ec", "ea", "el", "ev" }.Select(field => hits[0][field]));
            Assert.False(hits[1].ContainsKey("el"));
            Assert.Equal("0", hits[1]["ev"]);
        }

        [Fact]
        public void SendSocial_SendsNetworkActionAndTarget()
        {
            _tracker.SendSocial("network", "like", "post/1");

            var hit = CloseSingle();
            Assert.Equal(new[] { "social", "network", "like", "post/1" },
                new[] { "t", "sn", "sa", "st" }.Select(field => hit[field]));
        }

        [Fact]
        public void SendTiming_SendsWholeMilliseconds()
        {
            // 12347000 ticks of 100 ns make 1234.7 ms, and the cast to long in SendTiming
            // truncates that to 1234.
            _tracker.SendTiming(TimeSpan.FromTicks(12347000), "load", "startup", "main");

            var hit = CloseSingle();
            Assert.Equal(new[] { "timing", "load", "startup", "main", "1234" },
                new[] { "t", "utc", "utv", "utl", "utt" }.Select(field => hit[field]));
        }

        [Fact]
        public void SendException_Description_SendsItAndDropsABlankOne()
        {
            _tracker.SendException("Disk full", true);
            // CloseSingle expects exactly one hit, so this whitespace-only description must make
            // no hit at all.
            _tracker.SendException("   ", true);

            var hit = CloseSingle();
            Assert.Equal("exception", hit["t"]);
            Assert.Equal("Disk full", hit["exd"]);
            Assert.Equal("1", hit["exf"]);
        }

        [Fact]
        public void SendException_Exception_WithoutWindowsPath_SendsMessageAndStackTrace_AndIgnoresNull()
        {
            Exception thrown;
            try
            {
                throw new InvalidOperationException("Load failed");
            }
            catch (Exception ex)
            {
                thrown = ex;
            }
            _tracker.SendException(thrown, false);
            // A null exception must make no hit, or CloseSingle below would fail.
            _tracker.SendException((Exception)null, false);

            var hit = CloseSingle();
            Assert.Equal($"Load failed -> {thrown.StackTrace}", hit["exd"]);
            Assert.Equal("0", hit["exf"]);
        }

        [Fact]
        public void SendException_Exception_WithWindowsPath_SendsFileLineAndMessage()
        {
            _tracker.SendException(new TracedException("Load failed",
                "   at App.MainForm.Load() in C:\\src\\App\\MainForm.cs:line 42\r\n   at App.Program.Main() in C:\\src\\App\\Program.cs:line 9"), false);

            // The hit is expected to name the first frame's file and line, not the full path,
            // followed by the message.
            Assert.Equal("MainForm.cs:line 42 -> Load failed", CloseSingle()["exd"]);
        }

        [Fact]
        public void CloseTracker_SendsPendingHitsInOrderOnlyOnce()
        {
            _tracker.SendView("First");
            _tracker.SendView("Second");
            // Nothing is posted before a close; hits stay pending in the tracker until then.
            Assert.Empty(_collector.Take());

            EasyTracker.CloseTracker();
            Assert.Equal(new[] { "First", "Second" }, _collector.Take().Select(hit => hit["cd"]));

            // The first close already emptied the pending list, so this close posts nothing.
            EasyTracker.CloseTracker();
            Assert.Empty(_collector.Take());
        }

        [Fact]
        public void CloseTracker_BeforeGetTracker_DoesNothing()
        {
            // The tracker is static state, and a new AppDomain has none yet, so CloseTracker runs
            // there before any GetTracker. The test passes if that call does not throw.
            var fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                fresh.DoCallBack(EasyTracker.CloseTracker);
            }
            finally
            {
                AppDomain.Unload(fresh);
            }
        }

        /// <summary>
        /// Assert.Single fails on zero hits or on more than one, so callers catch both extra and
        /// missing hits.
        /// </summary>
        private Dictionary<string, string> CloseSingle()
        {
            EasyTracker.CloseTracker();
            return Assert.Single(_collector.Take());
        }

        /// <summary>
        /// Supplies a fixed stack trace with Windows paths, without having to throw from such
        /// files.
        /// </summary>
        private class TracedException : Exception
        {
            private readonly string _stackTrace;

            public TracedException(string message, string stackTrace) : base(message)
            {
                _stackTrace = stackTrace;
            }

            public override string StackTrace => _stackTrace;
        }
    }
    #endregion
}
