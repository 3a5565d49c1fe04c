using System;
using System.Diagnostics.Tracing;
using HP.Analytics.Consent;
using HP.Analytics.Emitters;
using HP.Analytics.Session;

namespace SelneLix
{
    /// <summary>
    /// This class invokes the Analytics SDK exposed functions to manage consent
    /// </summary>
    public sealed class ConsentAPIManager
    {
        private AnalyticsSession mAnalyticsSession;
        private ConsentObject mConsentObj;
        private string mAppName;
        private string mAppVersion;

        public ConsentAPIManager(string appName, string appVersion)
        {
            mAppName = appName;
            mAppVersion = appVersion;
        }

        /// <summary>
        /// Intializing analytics session prior to make Analytics SDK calls
        /// </summary>
        /// <returns>Analytics session instance</returns>
        public AnalyticsSession InitializeAnalyticSession()
        {
            try
            {
                // On failure mAnalyticsSession keeps its previous value, so the caller gets either
                // the earlier session or null and must check the result.
                mAnalyticsSession = new AnalyticsSession(mAppName,
                                                     mAppVersion,
                                                     DataEmitterType.Sender_Both,
                                                     "",
                                                     "initiated_default_setting");
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("Error initializing analytics session - " + ex.ToString());
            }
            return mAnalyticsSession;
        }

        /// <summary>
        /// Gets the Consent Object.
        /// </summary>
        /// <returns>Consent object</returns>
        public ConsentObject GetConsent()
        {
            try
            {
                // Without an initialized session the previous mConsentObj is returned unchanged,
                // which is null until a GetConsent call has succeeded.
                if (mAnalyticsSession != null)
                {
                    // The out argument overwrites mConsentObj on every call, so the URL getters
                    // always reflect the most recent GetConsent result rather than the first one.
                    var result = mAnalyticsSession.GetConsent(out mConsentObj);
                    if (mConsentObj == null)
                    {
                        Logger.Instance.LogError("Consent object is null - " + result);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.LogError("Error calling GetConsent() - " + ex.ToString());
            }

            return mConsentObj;
        }

        /// <summary>
        /// Calls the SDK API to set the consent with processing permissions
        /// </summary>
        /// <param name="permissions">Processing preference</param>
        /// <returns>true if call is success, otherwise false</returns>
        public bool SetConsent(ProcessingPermissions permissions)
        {
            bool ret = false;
            try
            {
                // mAnalyticsSession is only set by InitializeAnalyticSession, so calling this
                // first makes a null dereference that the catch below turns into a false return
                // and an error log.
                if (mAnalyticsSession.SetConsent(permissions) == AnalyticsResult.ANALYTICS_RESULT_OK)
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                ret = false;
                Logger.Instance.LogError("Error calling SetConsent() - " + ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Gets Privacy URL, data retrieved from Consent object
        /// </summary>
        public string GetHPPrivacyURL()
        {
            // Only mConsentObj is checked here; a consent object whose PrivacyDocuments is null
            // still throws. The URL getters return null until GetConsent has filled mConsentObj.
            return mConsentObj != null ? mConsentObj.PrivacyDocuments.PrivacyDocumentURL : null;
        }

        /// <summary>
        /// Gets Extended Warranty URL, data retrieved from Consent object
        /// </summary>
        /// <returns>Warranty URL string</returns>
        public string GetWarrantyURL()
        {
            return mConsentObj != null ? mConsentObj.PrivacyDocuments.WarrantyDocumentURL : null;
        }

        /// <summary>
        /// Gets system Information URL, data retrieved from Consent object
        /// </summary>
        /// <returns>System information URL</returns>
        public string GetSystemInfoURL()
        {
            return mConsentObj != null ? mConsentObj.PrivacyDocuments.TelemetryDocumentURL : null;
        }
    }

    /// <summary>
    /// A helper class to write log messages in predefined event view level
    /// </summary>
    [EventSource(Name = "HPPrivacyConsentUI", Guid = "{EBDDF505-B2C5-48C5-811A-AE27CF6B8CD5}")]
    public sealed class Logger : EventSource
    {
        /// <summary>
        /// Lazy gives one thread-safe instance per process, which matters because EventSource
        /// requires a single instance per source name and GUID.
        /// </summary>
        private static Lazy<Logger> logger = new Lazy<Logger>(() => { return new Logger(); });

        public static Logger Instance
        {
            get { return logger.Value; }
        }

        /// <summary>
        /// Private so every caller goes through Instance and no second source with the same GUID is
        /// created.
        /// </summary>
        private Logger()
        {
        }

        /// <summary>
        /// Both parameters are passed on to WriteEvent, so the event matches its declared payload.
        /// </summary>
        [Event(1, Level = EventLevel.Verbose)]
        public void LogVerbose(string message, bool writeToOutputWindow = true)
        {
            // Skips building the event payload when no listener or trace session is enabled for
            // this source.
            if (IsEnabled())
            {
                // The event ID passed to WriteEvent must match the Event attribute ID on this
                // method, or the EventSource manifest and the written events will disagree.
                WriteEvent(1, message, writeToOutputWindow);
            }
        }

        [Event(2, Level = EventLevel.Informational)]
        public void LogInfo(string message, bool writeToOutputWindow = true)
        {
            if (IsEnabled())
            {
                WriteEvent(2, message, writeToOutputWindow);
            }
        }

        [Event(3, Level = EventLevel.Warning)]
        public void LogWarning(string message, bool writeToOutputWindow = true)
        {
            if (IsEnabled())
            {
                WriteEvent(3, message, writeToOutputWindow);
            }
        }

        [Event(4, Level = EventLevel.Error)]
        public void LogError(string message, bool writeToOutputWindow = true)
        {
            if (IsEnabled())
            {
                WriteEvent(4, message, writeToOutputWindow);
            }
        }

        /// <summary>
        /// Events 5 and 6 go to the Operational and Admin channels, so they show up in Event Viewer
        /// once the manifest is registered; events 1 to 4 set only a level.
        /// </summary>
        [Event(5, Message = "{0}", Channel = EventChannel.Operational)]
        public void LogInEventViewerOperational(string message, bool writeToOutputWindow = true)
        {
            if (IsEnabled())
            {
                WriteEvent(5, message, writeToOutputWindow);
            }
        }

        [Event(6, Message = "{0}", Channel = EventChannel.Admin)]
        public void LogInEventViewerAdmin(string message, bool writeToOutputWindow = true)
        {
            if (IsEnabled())
            {
                WriteEvent(6, message, writeToOutputWindow);
            }
        }
    }
}
