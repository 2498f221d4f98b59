// Replacement for the parts of TouchSocket.Core that PipeClient calls: the client's configuration and
// the block of received bytes. Written from PipeClient's calls; not the real package.
using System;

namespace TouchSocket.Core
{
    public class TouchSocketConfig
    {
        public string PipeName { get; private set; }
        public string PipeServer { get; private set; }

        public TouchSocketConfig SetPipeServer(string pipeServer)
        {
            PipeServer = pipeServer;
            return this;
        }

        public TouchSocketConfig SetPipeName(string pipeName)
        {
            PipeName = pipeName;
            return this;
        }

        /// <summary>
        /// This replacement has no service container; the action is handed the config itself.
        /// </summary>
        public TouchSocketConfig ConfigureContainer(Action<TouchSocketConfig> configure)
        {
            configure(this);
            return this;
        }
    }

    /// <summary>
    /// One read from the pipe: the first Len bytes of Buffer.
    /// </summary>
    public class ByteBlock
    {
        public ByteBlock(byte[] buffer, int len)
        {
            Buffer = buffer;
            Len = len;
        }

        public byte[] Buffer { get; }
        public int Len { get; }
    }
}
