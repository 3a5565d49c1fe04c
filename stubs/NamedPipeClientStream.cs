// Stand-in for the Windows message-mode named pipe client (System.IO.Pipes.NamedPipeClientStream),
// whose ReadMode = Message .NET refuses on Linux. It connects a Unix domain socket to
// <temp>/CoreFxPipe_<pipe name>, where .NET's own NamedPipeServerStream listens here; each reply
// of the service is one small write, which one Read takes whole. As on Windows, a Read after the
// service has closed the pipe returns 0 and leaves the stream unconnected.
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace System.IO.Pipes
{
    internal class NamedPipeClientStream
    {
        readonly string _path;
        Socket _socket;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        {
            _path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        }

        public PipeTransmissionMode ReadMode { get; set; }

        public bool IsConnected { get; private set; }

        public void Connect(int timeoutMs)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            while (true)
            {
                Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    socket.Connect(new UnixDomainSocketEndPoint(_path));
                    _socket = socket;
                    IsConnected = true;
                    return;
                }
                catch (SocketException)
                {
                    socket.Dispose();
                    if (elapsed.ElapsedMilliseconds >= timeoutMs)
                        throw new TimeoutException("No pipe server answered at " + _path);
                    Thread.Sleep(50);
                }
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                _socket.Send(buffer, offset, count, SocketFlags.None);
            }
            catch (SocketException e)
            {
                throw Broken(e);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int size;
            try
            {
                size = _socket.Receive(buffer, offset, count, SocketFlags.None);
            }
            catch (SocketException e)
            {
                throw Broken(e);
            }
            if (size == 0)
                Close();
            return size;
        }

        public void Close()
        {
            IsConnected = false;
            _socket?.Dispose();
        }

        IOException Broken(Exception inner)
        {
            Close();
            return new IOException("The pipe is broken.", inner);
        }
    }
}
