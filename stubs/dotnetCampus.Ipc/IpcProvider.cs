// A small working replacement of the dotnetCampus.Ipc library, which NuGet does not serve here: each
// provider listens on a named pipe of its name; a peer connects, says its name, and both then send frames
// over that one connection.
using System.IO.Pipes;
using dotnetCampus.Ipc.Context;
using dotnetCampus.Ipc.Messages;

namespace dotnetCampus.Ipc.Pipes;

public class IpcProvider(string pipeName, IpcConfiguration configuration)
{
    /// <summary>
    /// Raised on the listening side for each peer that connects to it.
    /// </summary>
    public event EventHandler<PeerProxy>? PeerConnected;

    public void StartServer()
    {
        _ = AcceptPeersAsync();
    }

    private async Task AcceptPeersAsync()
    {
        while (true)
        {
            var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await server.WaitForConnectionAsync();
            var hello = Frame.Read(server);
            var peer = new PeerProxy(hello.Message.Tag, server, configuration.DefaultIpcRequestHandler, null);
            PeerConnected?.Invoke(this, peer);
            peer.StartReading();
        }
    }

    /// <summary>
    /// Waits until the peer listens, then connects to it.
    /// </summary>
    public async Task<PeerProxy> GetAndConnectToPeerAsync(string peerName)
    {
        return new PeerProxy(peerName, await ConnectAsync(peerName), configuration.DefaultIpcRequestHandler,
            configuration.AutoReconnectPeers ? () => ConnectAsync(peerName) : null);
    }

    private async Task<Stream> ConnectAsync(string peerName)
    {
        var client = new NamedPipeClientStream(".", peerName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync();
        Frame.Write(client, FrameKind.Hello, 0, new IpcMessage(pipeName, []));
        return client;
    }
}
