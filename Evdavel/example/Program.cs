/*
 * Drives an EvbeTra controller from six command-line arguments. It sets the two intervals and the
 * four on/off switches, reads all six back, and closes. Its callbacks print each success, each
 * error and each change in the service's running state.
 */
using System;
using Evdavel;

// Usage: <pre-dim seconds> <time-to-lock seconds> <WAL on|off> <WOA on|off> <WAL ext on|off> <WOA ext on|off>
static class Program
{
    static int Main(string[] args)
    {
        // Exactly six arguments are required; with any other count the program exits with code 2
        // and does nothing else.
        if (args.Length != 6)
        {
            Console.WriteLine("usage: <pre-dim seconds> <time-to-lock seconds> <WAL on|off> <WOA on|off> <WAL ext on|off> <WOA ext on|off>");
            return 2;
        }

        // The tests show Connect reporting its own failure through OnError as a Connect error, so
        // the handlers are assigned before it is called.
        EvbeTra controller = new EvbeTra();
        controller.OnSuccess = (setting, value) => Console.WriteLine($"success: {setting} = {value}");
        controller.OnError = (setting, error) => Console.WriteLine($"error: {setting} {error.errorType}: {error.message}");
        controller.OnRunningStateChange = running => Console.WriteLine($"service running: {running}");

        // A false result does not stop the program: each later call then reports its failure
        // through OnError instead.
        Console.WriteLine($"connected: {controller.Connect()}");

        // int.Parse throws FormatException on text that is not a number, and nothing here catches
        // it.
        controller.SetPreDimInterval(int.Parse(args[0]));
        controller.SetTimeToLockAfterDimInterval(int.Parse(args[1]));
        // Only the exact lowercase "on" enables a switch; any other text, including "ON", disables
        // it.
        if (args[2] == "on") controller.EnableWAL(); else controller.DisableWAL();
        if (args[3] == "on") controller.EnableWOA(); else controller.DisableWOA();
        if (args[4] == "on") controller.EnableWALWithExternalMonitor(); else controller.DisableWALWithExternalMonitor();
        if (args[5] == "on") controller.EnableWOAWithExternalMonitor(); else controller.DisableWOAWithExternalMonitor();

        // Result blocks until each getter finishes. The values printed are those the service kept:
        // the tests read back 5 after sending 4.
        Console.WriteLine($"pre-dim interval: {controller.GetPreDimInterval().Result}");
        Console.WriteLine($"time to lock after dim: {controller.GetTimeToLockAfterDimInterval().Result}");
        Console.WriteLine($"WAL: {controller.GetWALEnabled().Result}");
        Console.WriteLine($"WOA: {controller.GetWOAEnabled().Result}");
        Console.WriteLine($"WAL with external monitor: {controller.GetWALEnabledWithExternalMonitor().Result}");
        Console.WriteLine($"WOA with external monitor: {controller.GetWOAEnabledWithExternalMonitor().Result}");

        // The tests show no running-state report arriving after Close.
        controller.Close();
        return 0;
    }
}
