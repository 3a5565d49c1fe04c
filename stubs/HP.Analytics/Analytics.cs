// Stand-in for the analytics SDK, which no registry serves: only what ConsentAPIManager calls.
// The session keeps its consent in memory, and its document URLs are made from the app name and
// version; no outside host is called.
using System;
using HP.Analytics.Consent;
using HP.Analytics.Emitters;

namespace HP.Analytics.Emitters
{
    public enum DataEmitterType
    {
        Sender_Both
    }
}

namespace HP.Analytics.Consent
{
    public class ProcessingPermissions
    {
    }

    public class PrivacyDocuments
    {
        public string PrivacyDocumentURL { get; set; }
        public string WarrantyDocumentURL { get; set; }
        public string TelemetryDocumentURL { get; set; }
    }

    public class ConsentObject
    {
        public PrivacyDocuments PrivacyDocuments { get; set; }
    }
}

namespace HP.Analytics.Session
{
    public enum AnalyticsResult
    {
        ANALYTICS_RESULT_OK
    }

    public class AnalyticsSession
    {
        readonly string appName;
        readonly string appVersion;
        ProcessingPermissions permissions;

        public AnalyticsSession(string appName, string appVersion, DataEmitterType emitterType, string dataCollectionId, string consentState)
        {
            if (string.IsNullOrEmpty(appName))
                throw new ArgumentException("An app name is required.", nameof(appName));
            if (string.IsNullOrEmpty(appVersion))
                throw new ArgumentException("An app version is required.", nameof(appVersion));
            this.appName = appName;
            this.appVersion = appVersion;
        }

        public AnalyticsResult SetConsent(ProcessingPermissions permissions)
        {
            this.permissions = permissions;
            return AnalyticsResult.ANALYTICS_RESULT_OK;
        }

        public AnalyticsResult GetConsent(out ConsentObject consent)
        {
            consent = new ConsentObject
            {
                PrivacyDocuments = new PrivacyDocuments
                {
                    PrivacyDocumentURL = Url("privacy"),
                    WarrantyDocumentURL = Url("warranty"),
                    TelemetryDocumentURL = Url("telemetry")
                }
            };
            return AnalyticsResult.ANALYTICS_RESULT_OK;
        }

        string Url(string document)
        {
            return "https://consent.invalid/" + document + "?app=" + Uri.EscapeDataString(appName)
                + "&version=" + Uri.EscapeDataString(appVersion);
        }
    }
}
