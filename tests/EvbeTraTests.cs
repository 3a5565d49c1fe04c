using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Evdavel;
using Xunit;

namespace Tests
{
    // Every test here owns the pipe "EvdavelService" for its length, so they run one at a time.
    [CollectionDefinition("pipe", DisableParallelization = true)]
    public class PipeCollection { }

    /// <summary>
    /// Joining the "pipe" collection makes these tests run one at a time.
    /// </summary>
    [Collection("pipe")]
    public sealed class EvbeTraTests : IDisposable
    {
        /// <summary>
        /// Every process StartService made, including those a test has already ended.
        /// </summary>
        readonly List<Process> services = new List<Process>();

        // The service stand-in, started as a process of its own; it has written its pid file once
        // it prints its first line.
        Process StartService()
        {
            Process service = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EvdavelVPS"))
            {
                RedirectStandardOutput = true
            });
            service.StandardOutput.ReadLine();
            services.Add(service);
            return service;
        }

        /// <summary>
        /// Waiting for the exit makes sure the process is gone before the test checks the reported
        /// state.
        /// </summary>
        static void EndService(Process service)
        {
            service.Kill();
            service.WaitForExit();
        }

        public void Dispose()
        {
            foreach (Process service in services)
            {
                // Services a test has already ended are only disposed.
                if (!service.HasExited)
                    EndService(service);
                service.Dispose();
            }
        }

        /// <summary>
        /// Waits up to 5 seconds for the next reported state, fails the test if none arrives, and
        /// returns it.
        /// </summary>
        static bool Next(BlockingCollection<bool> states)
        {
            Assert.True(states.TryTake(out bool state, TimeSpan.FromSeconds(5)), "no running state was reported");
            return state;
        }

        [Fact]
        public void RunningStateFollowsTheServiceUntilClose()
        {
            BlockingCollection<bool> states = new BlockingCollection<bool>();
            EvbeTra controller = new EvbeTra();
            // Each report is queued in the order it arrives.
            controller.OnRunningStateChange = states.Add;
            Process service = StartService();
            // The controller exists before the service does, so false reports may come first; they
            // are skipped until the first true.
            while (!Next(states)) { }

            // Killing the service must report false, and a new one must report true again.
            EndService(service);
            Assert.False(Next(states));
            service = StartService();
            Assert.True(Next(states));

            controller.Close();
            EndService(service);
            // After Close, no report may arrive within 2 seconds, even though the service has
            // ended.
            Assert.False(states.TryTake(out _, TimeSpan.FromSeconds(2)), "the watchdog still reports after Close");
        }

        [Fact]
        public async Task EachSwitchIsStoredAndReadBackOnItsOwn()
        {
            StartService();
            EvbeTra controller = new EvbeTra();
            List<(EvbeTra.Setting, object)> successes = new List<(EvbeTra.Setting, object)>();
            controller.OnSuccess = (setting, value) => successes.Add((setting, value));
            Assert.True(controller.Connect());

            // The three arrays line up by index: WAL, WOA, WAL with external monitor, WOA with
            // external monitor.
            Action[] enable = { controller.EnableWAL, controller.EnableWOA, controller.EnableWALWithExternalMonitor, controller.EnableWOAWithExternalMonitor };
            Action[] disable = { controller.DisableWAL, controller.DisableWOA, controller.DisableWALWithExternalMonitor, controller.DisableWOAWithExternalMonitor };
            Func<Task<bool>>[] get = { controller.GetWALEnabled, controller.GetWOAEnabled, controller.GetWALEnabledWithExternalMonitor, controller.GetWOAEnabledWithExternalMonitor };
            for (int i = 0; i < 4; i++)
            {
                enable[i]();
                // After enabling switch i, switches 0 to i read true and the rest false; for i = 1
                // that gives true, true, false, false. This shows each call changes only its own
                // setting. The four getters run concurrently.
                Assert.Equal(Enumerable.Range(0, 4).Select(j => j <= i), await Task.WhenAll(get.Select(g => g())));
            }
            for (int i = 0; i < 4; i++)
            {
                disable[i]();
                // After disabling switch i, only the switches above i stay true; for i = 1 that
                // gives false, false, true, true.
                Assert.Equal(Enumerable.Range(0, 4).Select(j => j > i), await Task.WhenAll(get.Select(g => g())));
            }
            // The first success comes from EnableWAL, and the last from
            // DisableWOAWithExternalMonitor, which reports as EnabledWithExternalMonitor.
            Assert.Equal((EvbeTra.Setting.WALEnabled, (object)true), successes[0]);
            Assert.Equal((EvbeTra.Setting.EnabledWithExternalMonitor, (object)false), successes.Last());

            controller.Close();
        }

        [Fact]
        public async Task IntervalsAreKeptWithinFiveToFiftyFive()
        {
            StartService();
            EvbeTra controller = new EvbeTra();
            List<(EvbeTra.Setting, object)> successes = new List<(EvbeTra.Setting, object)>();
            controller.OnSuccess = (setting, value) => successes.Add((setting, value));

            // Each tuple gives the values sent and the values expected back: 4 becomes 5, 56
            // becomes 55, and 20 and 30 stay as they are. Connect is never called here, yet the
            // calls succeed.
            foreach ((int preDim, int toLock, int preDimKept, int toLockKept) in new[] { (4, 56, 5, 55), (56, 4, 55, 5), (20, 30, 20, 30) })
            {
                controller.SetPreDimInterval(preDim);
                controller.SetTimeToLockAfterDimInterval(toLock);
                Assert.Equal(preDimKept, await controller.GetPreDimInterval());
                Assert.Equal(toLockKept, await controller.GetTimeToLockAfterDimInterval());
            }
            // The success reports the kept value, 5, not the 4 that was sent.
            Assert.Equal((EvbeTra.Setting.PreDimInterval, (object)5), successes[0]);

            controller.Close();
        }

        [Fact]
        public async Task ADroppedPipeFailsOneCallAndIsReopenedOnTheNext()
        {
            Process service = StartService();
            EvbeTra controller = new EvbeTra();
            List<string> errors = new List<string>();
            controller.OnError = (setting, error) => errors.Add(error.message);
            controller.EnableWAL();
            Assert.True(await controller.GetWALEnabled());

            EndService(service);
            // With the service killed, the getter returns false and adds one communication error.
            Assert.False(await controller.GetWALEnabled());
            Assert.Equal(new[] { "Could not get WAL status. Failed to communicate with the service" }, errors);

            service = StartService();
            // A new service lets the next call succeed without any further error.
            controller.EnableWOA();
            Assert.True(await controller.GetWOAEnabled());
            Assert.Single(errors);

            controller.Close();
        }

        [Fact]
        public async Task AServiceErrorByteOrAMissingReplyReachesOnError()
        {
            // The first request gets error byte 4; the second one no reply, as the pipe is closed.
            Task server = Task.Run(() =>
            {
                using NamedPipeServerStream pipe = new NamedPipeServerStream("EvdavelService");
                // The reads use ReadExactly, so each step waits for a whole 3-byte request.
                pipe.WaitForConnection();
                byte[] request = new byte[3];
                pipe.ReadExactly(request);
                // Echoes the request id with value 0 and error byte 4.
                pipe.Write(new byte[] { request[0], 0, 4 });
                // Reads the second request and returns without replying; leaving the block closes
                // the pipe.
                pipe.ReadExactly(request);
            });
            EvbeTra controller = new EvbeTra();
            List<(EvbeTra.Setting, EvbeTra.Error)> errors = new List<(EvbeTra.Setting, EvbeTra.Error)>();
            controller.OnError = (setting, error) => errors.Add((setting, error));
            controller.OnSuccess = (setting, value) => Assert.Fail("a service error reached OnSuccess");

            controller.EnableWOA();
            (EvbeTra.Setting setting, EvbeTra.Error error) = Assert.Single(errors);
            Assert.Equal(EvbeTra.Setting.WOAEnabled, setting);
            Assert.Equal(EvbeTra.Error.ErrorType.SetOptionFailed, error.errorType);
            Assert.Equal("Could not enable WOA. Error code: 4", error.message);

            // The unanswered request gives false and a communication error. Awaiting the server
            // first makes sure it has finished.
            Assert.False(await controller.GetWALEnabled());
            await server;
            Assert.Equal((EvbeTra.Setting.WALEnabled, "Could not get WAL status. Failed to communicate with the service"),
                (errors[1].Item1, errors[1].Item2.message));
            controller.Close();
        }

        [Fact]
        public async Task WithNoServiceConnectAndEveryCallFail()
        {
            EvbeTra controller = new EvbeTra();
            List<(EvbeTra.Setting, EvbeTra.Error)> errors = new List<(EvbeTra.Setting, EvbeTra.Error)>();
            controller.OnError = (setting, error) => errors.Add((setting, error));

            // Connect returns false, and the failed getter returns 255.
            Assert.False(controller.Connect());
            Assert.Equal(255, await controller.GetPreDimInterval());

            // The error list holds two Connect errors, then the getter's own PreDimInterval error.
            Assert.Equal(new[] { EvbeTra.Setting.Connect, EvbeTra.Setting.Connect, EvbeTra.Setting.PreDimInterval },
                errors.Select(e => e.Item1));
            Assert.Equal(EvbeTra.Error.ErrorType.ConnectionFailed, errors[0].Item2.errorType);
            Assert.Equal("Could not get Pre Dim Interval. Not connected to the service", errors[2].Item2.message);
            controller.Close();
        }
    }
}
