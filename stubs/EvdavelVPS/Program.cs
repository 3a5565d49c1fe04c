// Stand-in for the Windows service "EvdavelVPS": writes <temp>/EvdavelVPS.pid, then serves the
// pipe "EvdavelService" with the 3-byte protocol of EvbeTra.cs, each client on its own thread,
// keeping the settings in memory until it is ended.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace EvdavelVPS
{
    static class Program
    {
        // WAL, WOA, pre-dim interval, time to lock after dim, WAL and WOA with external monitor.
        static readonly byte[] settings = new byte[6];

        static void Main()
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "EvdavelVPS.pid"), Environment.ProcessId.ToString());
            Console.WriteLine("EvdavelVPS serves the pipe EvdavelService; end it with Ctrl+C.");
            while (true)
            {
                NamedPipeServerStream pipe = new NamedPipeServerStream("EvdavelService", PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(() => Serve(pipe)).Start();
            }
        }

        static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                byte[] request = new byte[64];
                int size;
                try
                {
                    while ((size = pipe.Read(request, 0, request.Length)) > 0)
                        pipe.Write(Answer(request, size), 0, 3);
                }
                catch (IOException) { }
            }
        }

        // Replies [id, value, error]; the error byte follows EvbeTra.cs's PIPE_ERROR.
        static byte[] Answer(byte[] request, int size)
        {
            byte id = request[0];
            if (size != 3)
                return new byte[] { id, 0, 3 };
            if (id < 100 || id > 113)
                return new byte[] { id, 0, 4 };
            lock (settings)
            {
                if (id >= 108)
                    return new byte[] { id, settings[id - 108], 0 };
                // 100/101 and 102/103 are the on and off of WAL and WOA; 104..107 have one id each.
                int index = id < 104 ? (id - 100) / 2 : id - 102;
                settings[index] = request[1];
                return new byte[] { id, settings[index], 0 };
            }
        }
    }
}
