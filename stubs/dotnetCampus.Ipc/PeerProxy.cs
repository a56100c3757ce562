// Part of the working replacement of the dotnetCampus.Ipc library, see IpcProvider.cs.
using System.Collections.Concurrent;
using System.Text;
using dotnetCampus.Ipc.Context;
using dotnetCampus.Ipc.Messages;

namespace dotnetCampus.Ipc.Pipes;

internal enum FrameKind : byte { Hello, Notify, Request, Response }

/// <summary>
/// A frame is its kind, a request id, the message tag and the length-prefixed body.
/// </summary>
internal static class Frame
{
    public static void Write(Stream stream, FrameKind kind, int id, IpcMessage message)
    {
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write((byte)kind);
        writer.Write(id);
        writer.Write(message.Tag);
        writer.Write(message.Body.Length);
        writer.Write(message.Body);
        writer.Flush();
    }

    public static (FrameKind Kind, int Id, IpcMessage Message) Read(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        var kind = (FrameKind)reader.ReadByte();
        var id = reader.ReadInt32();
        var tag = reader.ReadString();
        return (kind, id, new IpcMessage(tag, reader.ReadBytes(reader.ReadInt32())));
    }
}

internal record PeerMessageArgs(IpcMessage Message) : IPeerMessageArgs;

internal record IpcRequestContext(IpcMessage IpcBufferMessage) : IIpcRequestContext;

public class PeerProxy(string peerName, Stream stream, DelegateIpcRequestHandler? requestHandler,
    Func<Task<Stream>>? reconnect)
{
    private readonly ConcurrentDictionary<int, TaskCompletionSource<IpcMessage>> _pendingResponses = new();
    private readonly Lock _writeLock = new();
    private int _lastRequestId;
    private int _reading;
    private EventHandler<IPeerMessageArgs>? _messageReceived;

    public string PeerName { get; } = peerName;

    /// <summary>
    /// Reading starts with the first handler, or on the listening side once the peer is announced, so what
    /// the peer sends before anyone listens is not lost.
    /// </summary>
    public event EventHandler<IPeerMessageArgs>? MessageReceived
    {
        add
        {
            _messageReceived += value;
            StartReading();
        }
        remove => _messageReceived -= value;
    }

    public Task NotifyAsync(IpcMessage message) => WriteAsync(FrameKind.Notify, 0, message);

    public async Task<IpcMessage> GetResponseAsync(IpcMessage message)
    {
        var id = Interlocked.Increment(ref _lastRequestId);
        var response = new TaskCompletionSource<IpcMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingResponses[id] = response;
        StartReading();
        await WriteAsync(FrameKind.Request, id, message);
        return await response.Task;
    }

    private Task WriteAsync(FrameKind kind, int id, IpcMessage message)
    {
        try
        {
            lock (_writeLock) Frame.Write(stream, kind, id, message);
            return Task.CompletedTask;
        }
        catch (Exception e)
        {
            return Task.FromException(e);
        }
    }

    internal void StartReading()
    {
        if (Interlocked.Exchange(ref _reading, 1) == 0) _ = Task.Run(ReadAsync);
    }

    /// <summary>
    /// A dropped connection is made again where the peer was connected to with AutoReconnectPeers.
    /// </summary>
    private async Task ReadAsync()
    {
        while (true)
        {
            (FrameKind Kind, int Id, IpcMessage Message) frame;
            try
            {
                frame = Frame.Read(stream);
            }
            catch (IOException)
            {
                await stream.DisposeAsync();
                if (reconnect == null) return;
                stream = await reconnect();
                continue;
            }

            switch (frame.Kind)
            {
                case FrameKind.Notify:
                    _messageReceived?.Invoke(this, new PeerMessageArgs(frame.Message));
                    break;
                case FrameKind.Request when requestHandler != null:
                    _ = RespondAsync(requestHandler, frame.Id, frame.Message);
                    break;
                case FrameKind.Response when _pendingResponses.TryRemove(frame.Id, out var response):
                    response.SetResult(frame.Message);
                    break;
            }
        }
    }

    private async Task RespondAsync(DelegateIpcRequestHandler handler, int id, IpcMessage request)
    {
        var response = await handler.HandleRequest(new IpcRequestContext(request));
        await WriteAsync(FrameKind.Response, id, response.ResponseMessage);
    }
}
