// Replacement for the handler types of TouchSocket.Sockets that PipeClient sets. Written from
// PipeClient's calls; not the real package.
using System;
using TouchSocket.Core;

namespace TouchSocket.Sockets
{
    public delegate void ConnectionEventHandler<TClient>(TClient client, EventArgs e);

    /// <summary>
    /// requestInfo is always null: this replacement has no adapter that parses requests.
    /// </summary>
    public delegate void ReceivedEventHandler<TClient>(TClient client, ByteBlock byteBlock, object requestInfo);
}
