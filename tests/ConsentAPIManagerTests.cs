/*
 * Tests ConsentAPIManager and Logger by their return values and by the events they write to the
 * "HPPrivacyConsentUI" event source. xUnit builds a new instance for each test, so each test gets
 * a fresh Listener that queues every event of that source. Dispose detaches the listener
 * afterwards. The asserts then check the queue, either for being empty or, through SingleError,
 * for exactly one error event.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Linq;
using HP.Analytics.Consent;
using SelneLix;
using Xunit;

namespace Tests
{
    public sealed class ConsentAPIManagerTests : IDisposable
    {
        /// <summary>
        /// OnEventSourceCreated also runs for sources that already exist when the listener is made,
        /// so the source is enabled whether or not Logger was created first.
        /// </summary>
        sealed class Listener : EventListener
        {
            /// <summary>
            /// The concurrent queue keeps events in their order of arrival and accepts them from
            /// whichever thread writes them.
            /// </summary>
            public readonly ConcurrentQueue<EventWrittenEventArgs> Events = new ConcurrentQueue<EventWrittenEventArgs>();

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "HPPrivacyConsentUI")
                    EnableEvents(source, EventLevel.Verbose);
            }

            protected override void OnEventWritten(EventWrittenEventArgs e) => Events.Enqueue(e);
        }

        readonly Listener listener = new Listener();

        /// <summary>
        /// Disposing the listener stops it from receiving events after its test.
        /// </summary>
        public void Dispose() => listener.Dispose();

        /// <summary>
        /// Asserts that the queue holds exactly one event, that its id is 4 (the id LogError
        /// writes, as the last test shows), and that its message begins with start.
        /// </summary>
        EventWrittenEventArgs SingleError(string start)
        {
            EventWrittenEventArgs e = Assert.Single(listener.Events);
            Assert.Equal(4, e.EventId);
            Assert.StartsWith(start, (string)e.Payload[0]);
            return e;
        }

        [Fact]
        public void InitializeAnalyticSessionGivesASessionOrNullAndAnErrorEvent()
        {
            // A valid name and version give a session without any event. An empty app name makes
            // the session constructor throw ArgumentException, which the manager turns into null
            // plus one error event naming the exception type.
            Assert.NotNull(new ConsentAPIManager("Presence", "2.1").InitializeAnalyticSession());
            Assert.Empty(listener.Events);

            Assert.Null(new ConsentAPIManager("", "2.1").InitializeAnalyticSession());
            SingleError("Error initializing analytics session - System.ArgumentException");
        }

        [Fact]
        public void BeforeASessionSetConsentFailsAndGetConsentGivesNull()
        {
            ConsentAPIManager manager = new ConsentAPIManager("Presence", "2.1");

            // Without a session, GetConsent returns null quietly, while SetConsent returns false
            // and logs one error; the privacy URL stays null.
            Assert.Null(manager.GetConsent());
            Assert.Empty(listener.Events);
            Assert.False(manager.SetConsent(new ProcessingPermissions()));
            SingleError("Error calling SetConsent() - ");
            Assert.Null(manager.GetHPPrivacyURL());
        }

        [Fact]
        public void WithASessionConsentIsSetAndItsUrlsFollowGetConsent()
        {
            ConsentAPIManager manager = new ConsentAPIManager("Presence", "2.1");
            manager.InitializeAnalyticSession();

            Assert.True(manager.SetConsent(new ProcessingPermissions()));
            // SetConsent alone fills no URL: the URLs only come from the consent that GetConsent
            // returns.
            Assert.Null(manager.GetHPPrivacyURL());
            Assert.Null(manager.GetWarrantyURL());
            Assert.Null(manager.GetSystemInfoURL());

            ConsentObject consent = manager.GetConsent();
            Assert.NotNull(consent);
            string[] urls = { manager.GetHPPrivacyURL(), manager.GetWarrantyURL(), manager.GetSystemInfoURL() };
            // Each getter returns the matching field of the consent fetched last, in the order
            // privacy, warranty, telemetry.
            Assert.Equal(new[]
            {
                consent.PrivacyDocuments.PrivacyDocumentURL,
                consent.PrivacyDocuments.WarrantyDocumentURL,
                consent.PrivacyDocuments.TelemetryDocumentURL
            }, urls);
            // Every URL ends with the app and version query, e.g. "?app=Presence&version=2.1", and
            // the three still differ by document, so exactly 3 distinct values remain.
            Assert.All(urls, url => Assert.EndsWith("?app=Presence&version=2.1", url));
            Assert.Equal(3, urls.Distinct().Count());
            Assert.Empty(listener.Events);
        }

        [Fact]
        public void LoggerWritesEachEventAtItsLevelOrChannel()
        {
            Logger.Instance.LogVerbose("verbose");
            Logger.Instance.LogInfo("info");
            Logger.Instance.LogWarning("warning");
            Logger.Instance.LogError("error");
            Logger.Instance.LogInEventViewerOperational("operational");
            Logger.Instance.LogInEventViewerAdmin("admin");

            EventWrittenEventArgs[] events = listener.Events.ToArray();
            // Ids 1 to 6 follow the call order, and Payload[0] carries each message.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, events.Select(e => e.EventId));
            Assert.Equal(new[] { "verbose", "info", "warning", "error", "operational", "admin" }, events.Select(e => (string)e.Payload[0]));
            // The second payload item is true for every event.
            Assert.All(events, e => Assert.Equal(true, e.Payload[1]));
            // The first four events are told apart by level, and the last two by channel,
            // Operational then Admin.
            Assert.Equal(new[] { EventLevel.Verbose, EventLevel.Informational, EventLevel.Warning, EventLevel.Error },
                events.Take(4).Select(e => e.Level));
            Assert.Equal(new[] { EventChannel.Operational, EventChannel.Admin }, events.Skip(4).Select(e => e.Channel));
        }
    }
}
