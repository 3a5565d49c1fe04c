/*
 * Tries ConsentAPIManager by hand. It prints every event of the "HPPrivacyConsentUI" source and
 * the result of each call. SetConsent is called once before InitializeAnalyticSession and once
 * after it, to show both outcomes.
 */
using System;
using System.Diagnostics.Tracing;
using HP.Analytics.Consent;
using SelneLix;

// Usage: <app name> <app version>
static class Program
{
    /// <summary>
    /// Only the source named "HPPrivacyConsentUI" is enabled, at Verbose, so all of its levels
    /// print and other sources stay silent.
    /// </summary>
    sealed class PrintingListener : EventListener
    {
        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "HPPrivacyConsentUI")
                EnableEvents(source, EventLevel.Verbose);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // Payload?[0] is the message text; an event with no payload prints an empty message.
            Console.WriteLine($"event {e.EventId} level {e.Level} channel {e.Channel}: {e.Payload?[0]}");
        }
    }

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: <app name> <app version>");
            return 2;
        }

        using PrintingListener listener = new PrintingListener();
        // The listener is created first so that events written while the manager works are already
        // printed.
        ConsentAPIManager manager = new ConsentAPIManager(args[0], args[1]);

        // With no session yet, the tests show this returns false and writes one error event.
        Console.WriteLine($"SetConsent before a session: {manager.SetConsent(new ProcessingPermissions())}");
        // A null session, for instance from an empty app name, prints as "none".
        Console.WriteLine($"session: {manager.InitializeAnalyticSession()?.ToString() ?? "none"}");
        Console.WriteLine($"SetConsent: {manager.SetConsent(new ProcessingPermissions())}");
        Console.WriteLine($"consent: {manager.GetConsent()?.ToString() ?? "none"}");
        // The tests show these URLs stay null until GetConsent succeeds; here GetConsent has just
        // run, so they are filled whenever a session exists.
        Console.WriteLine($"privacy URL: {manager.GetHPPrivacyURL()}");
        Console.WriteLine($"warranty URL: {manager.GetWarrantyURL()}");
        Console.WriteLine($"system info URL: {manager.GetSystemInfoURL()}");
        return 0;
    }
}
