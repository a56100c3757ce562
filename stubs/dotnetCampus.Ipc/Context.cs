// Part of the working replacement of the dotnetCampus.Ipc library, see IpcProvider.cs.
using dotnetCampus.Ipc.Messages;

namespace dotnetCampus.Ipc.Context;

public class IpcConfiguration
{
    /// <summary>
    /// A peer that this side connected to is connected again when the connection drops.
    /// </summary>
    public bool AutoReconnectPeers { get; init; }

    /// <summary>
    /// Answers the requests that peers send; without it requests get no reply.
    /// </summary>
    public DelegateIpcRequestHandler? DefaultIpcRequestHandler { get; init; }
}

public interface IIpcRequestContext
{
    IpcMessage IpcBufferMessage { get; }
}
