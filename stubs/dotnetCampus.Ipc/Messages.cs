// Part of the working replacement of the dotnetCampus.Ipc library, see IpcProvider.cs.
using dotnetCampus.Ipc.Context;

namespace dotnetCampus.Ipc.Messages;

public record IpcMessage(string Tag, byte[] Body);

public interface IIpcResponseMessage
{
    IpcMessage ResponseMessage { get; }
}

public interface IPeerMessageArgs
{
    IpcMessage Message { get; }
}

public class DelegateIpcRequestHandler(Func<IIpcRequestContext, Task<IIpcResponseMessage>> handler)
{
    internal Task<IIpcResponseMessage> HandleRequest(IIpcRequestContext requestContext) => handler(requestContext);
}
