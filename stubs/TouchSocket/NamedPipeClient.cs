// Replacement for TouchSocket.NamedPipe's NamedPipeClient, with the members PipeClient calls, working
// on System.IO.Pipes. Written from PipeClient's calls; not the real package.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace TouchSocket.NamedPipe
{
    public class NamedPipeClient : IDisposable
    {
        private const int ConnectTimeout = 3000;
        private readonly object gate = new object();
        private string pipeServer;
        private string pipeName;
        private NamedPipeClientStream pipe;

        public int ReceiveBufferSize { get; set; } = 8192;
        public ConnectionEventHandler<NamedPipeClient> Connecting { get; set; }
        public ConnectionEventHandler<NamedPipeClient> Connected { get; set; }
        /// <summary>
        /// Fires when the other side drops the pipe, not after Close.
        /// </summary>
        public ConnectionEventHandler<NamedPipeClient> Disconnected { get; set; }
        public ReceivedEventHandler<NamedPipeClient> Received { get; set; }

        public bool Online
        {
            get { return pipe != null && pipe.IsConnected; }
        }

        public void Setup(TouchSocketConfig config)
        {
            pipeServer = config.PipeServer;
            pipeName = config.PipeName;
        }

        /// <summary>
        /// Opens the pipe on its server ("." for this machine) and starts reading; throws TimeoutException
        /// when no such pipe answers in time. A client that is online stays as it is.
        /// </summary>
        public void Connect()
        {
            lock (gate)
            {
                if (Online)
                {
                    return;
                }
                Connecting?.Invoke(this, EventArgs.Empty);
                var stream = new NamedPipeClientStream(pipeServer, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    stream.Connect(ConnectTimeout);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
                pipe = stream;
                new Thread(() => Read(stream)) { IsBackground = true }.Start();
            }
            Connected?.Invoke(this, EventArgs.Empty);
        }

        private void Read(NamedPipeClientStream stream)
        {
            var buffer = new byte[ReceiveBufferSize];
            try
            {
                int len;
                while ((len = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Received?.Invoke(this, new ByteBlock(buffer, len), null);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (gate)
            {
                // A stream that Close has let go of reports nothing.
                if (stream != pipe)
                {
                    return;
                }
                pipe = null;
            }
            stream.Dispose();
            try
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // A handler's failure ends only this reader.
            }
        }

        public void Send(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
        }

        public Task SendAsync(string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            return pipe.WriteAsync(data, 0, data.Length);
        }

        public void Close()
        {
            lock (gate)
            {
                var stream = pipe;
                pipe = null;
                stream?.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
