// Stand-in for the Windows Service Control Manager (System.ServiceProcess.ServiceController),
// which only throws on Linux. A service is installed when <temp>/<name>.pid exists, and Running
// while the process whose id that file holds is alive.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped,
        Running
    }

    internal class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    int pid = int.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), ServiceName + ".pid")));
                    using (Process process = Process.GetProcessById(pid))
                        return process.HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                }
                catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException)
                {
                    return ServiceControllerStatus.Stopped;
                }
            }
        }

        // Holds no handle here, so there is nothing to release.
        public void Dispose()
        {
        }

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(Path.GetTempPath(), "*.pid")
                .Select(file => new ServiceController(Path.GetFileNameWithoutExtension(file)))
                .ToArray();
        }
    }
}
