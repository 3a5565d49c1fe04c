/*
 * Polls the Windows service list on its own thread and reports through a callback when a named
 * service switches between running and not running. start launches WatchdogThread. Each round,
 * that thread checks _running under the lock, finds the service by name, reads its status, calls
 * the callback on the first round and on each change, then sleeps for the ping interval. stop
 * clears _running and joins the thread.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Evdavel
{
    class ServiceWatchdog
    {
        /// <summary>
        /// Static, so every ServiceWatchdog instance shares this one lock.
        /// </summary>
        private static readonly object mutex = new object();
        public delegate void ServiceStateChange(bool active, string msg);
        ServiceStateChange _serviceStateChangeCb;
        String _serviceName;
        UInt32 _pingIntervalMs;
        bool _serviceActive;
        bool _running;
        Thread _thread;


        void WatchdogThread()
        {
            bool first_time = true;

            while (true)
            {
                lock (mutex)
                {
                    if (_running == false)
                        break;
                }

                foreach (ServiceController svc in ServiceController.GetServices())
                {
                    // If no installed service matches, no callback fires and _serviceActive stays
                    // false.
                    if (svc.ServiceName == _serviceName) {
                        using ServiceController sc = new ServiceController(_serviceName);
                        if (sc.Status == ServiceControllerStatus.Running) {
                            // first_time forces a report on the first poll, so the listener learns
                            // the initial state even when it matches the default.
                            if (first_time || _serviceActive != true) {
                                _serviceActive = true;
                                _serviceStateChangeCb(_serviceActive, _serviceName + " is running.");
                            }
                        }
                        else {
                            if (first_time || _serviceActive == true) {
                                _serviceActive = false;
                                _serviceStateChangeCb(_serviceActive, _serviceName + " is not running.");
                            }
                        }
                    }
                    svc.Dispose();
                }
                first_time = false;

                // The sleep happens outside the lock, so stop's Join may wait up to a full
                // interval plus one enumeration.
                Thread.Sleep((int)_pingIntervalMs);
            }
        }

        public ServiceWatchdog(String service_name, ServiceStateChange service_state_change_callback, UInt32 ping_interval_ms = 1000)
        {            
            _serviceName = service_name;
            _serviceStateChangeCb = service_state_change_callback;
            _pingIntervalMs = ping_interval_ms;
            _running = false;
        }

        ~ServiceWatchdog()
        {
            stop();
        }

        public void start()
        {
            lock (mutex)
            {
                if (_running)
                    return;
                _running = true;
                // Threads are foreground by default, so this one keeps the process alive until
                // stop is called.
                _thread = new Thread(WatchdogThread);
                _thread.Start();
            }
        }

        public void stop()
        {
            lock (mutex)
            {
                if (_running == false)
                    return;
                _running = false;
            }
            if (_thread != null && _thread.IsAlive) {
                _thread.Join();
                _thread = null;
            }
        }

        public bool is_service_active()
        {
            // Read without the lock, so it may lag the polling thread's latest value.
            return _serviceActive;
        }


    }
}
