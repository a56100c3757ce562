using System.Diagnostics.CodeAnalysis;
using System.Text;
using dotnetCampus.Ipc.Messages;
using Newtonsoft.Json;

namespace Trtc.Models;

/// <summary>
/// What goes over IPC: a message whose tag is the message id and whose body is this model's UTF-8 JSON.
/// </summary>
public class TrtcIpcModel(string messageId, object? messageBody) : IIpcResponseMessage
{
    public string MessageId { get; } = messageId;

    public object? MessageBody { get; } = messageBody;

    IpcMessage IIpcResponseMessage.ResponseMessage => ToIpcMessage(MessageId);

    public IpcMessage ToIpcMessage(string tag) => new(tag, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)));

    /// <summary>
    /// False for a body that is not the JSON of a model with a message id.
    /// </summary>
    public static bool TryDeserialize(IpcMessage message, [NotNullWhen(true)] out TrtcIpcModel? model)
    {
        try
        {
            model = JsonConvert.DeserializeObject<TrtcIpcModel>(Encoding.UTF8.GetString(message.Body));
        }
        catch (JsonException)
        {
            model = null;
        }

        return model?.MessageId != null;
    }
}
