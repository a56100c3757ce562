// A plain stand-in for the host program that starts the helper: it listens over IPC as "trtclive", prints
// each message the helper sends, sends each typed line "<MessageId> <json body>" to the helper as a
// notification, and a line "? <MessageId> <json body>" as a request, printing the reply.
using System.Text;
using dotnetCampus.Ipc.Context;
using dotnetCampus.Ipc.Messages;
using dotnetCampus.Ipc.Pipes;
using Newtonsoft.Json;
using Trtc.Models;

PeerProxy? helper = null;
var ipcProvider = new IpcProvider("trtclive", new IpcConfiguration());
ipcProvider.PeerConnected += (_, peer) =>
{
    helper = peer;
    Console.WriteLine($"已连接 {peer.PeerName}");
    peer.MessageReceived += (_, e) => Print("收到", e.Message);
};
ipcProvider.StartServer();
Console.WriteLine("trtclive 已启动：每行输入 <MessageId> <json body>，行首加 \"? \" 则作为请求发送");

while (Console.ReadLine() is { } line)
{
    var isRequest = line.StartsWith("? ");
    var parts = (isRequest ? line[2..] : line).Trim().Split(' ', 2);
    if (helper == null)
    {
        Console.WriteLine("未连接");
        continue;
    }

    try
    {
        var body = parts.Length > 1 ? JsonConvert.DeserializeObject(parts[1]) : null;
        var message = new TrtcIpcModel(parts[0], body).ToIpcMessage(parts[0]);
        if (isRequest) Print("回复", await helper.GetResponseAsync(message));
        else await helper.NotifyAsync(message);
    }
    catch (JsonException e)
    {
        Console.WriteLine($"消息体不是 JSON：{e.Message}");
    }
}

static void Print(string what, IpcMessage message) =>
    Console.WriteLine($"{what} [{message.Tag}] {Encoding.UTF8.GetString(message.Body)}");
