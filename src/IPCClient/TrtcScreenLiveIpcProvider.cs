/*
 * Bridges this process to a peer process named "trtclive" through an IPC library. The constructor
 * starts a server under a per-process name and begins connecting to the peer. Outgoing calls then
 * go through Notify and RequestAsync, and incoming messages arrive in ClientPeer_MessageReceived.
 * Each incoming message is a TrtcIpcModel whose MessageId selects a case; its body is parsed as
 * JSON into a typed argument and raised through the matching public event. The only shared state
 * is _peer, which stays null until the connection completes, so calls made before then are logged
 * and dropped.
 */
using Sytazo.IO;
using dotnetCampus.Ipc.Context;
using dotnetCampus.Ipc.Messages;
using dotnetCampus.Ipc.Pipes;
using Newtonsoft.Json;
using Trtc.Models;

namespace TRTCScreenLive.IPCClient;

public class TrtcScreenLiveIpcProvider
{
    /// <summary>
    /// The server endpoint's name includes the process id, so several running instances each get a
    /// distinct name.
    /// </summary>
    private readonly IpcProvider _ipcProvider;

    public TrtcScreenLiveIpcProvider()
    {
        // AutoReconnectPeers lets the library restore the link after it drops, and incoming
        // requests are answered by IpcRequestHandler.
        _ipcProvider = new IpcProvider($"trtcscreenlive_{Environment.ProcessId}", new IpcConfiguration()
        {
            AutoReconnectPeers = true,
            DefaultIpcRequestHandler = new DelegateIpcRequestHandler(IpcRequestHandler),
        });
        _ipcProvider.StartServer();

        // Not awaited, so the constructor returns before the peer is connected; until _peer is
        // assigned, Notify and RequestAsync only log an error.
        GetAndConnectToPeerAsync(PeerName);
    }

    #region Event

    /// <summary>
    /// Each event in this region is raised synchronously from ClientPeer_MessageReceived, only
    /// after its message body parses to a non-null object.
    /// </summary>
    public event EventHandler<CaptureRect>? OnUpdateScreenCaptureRect;

    public event EventHandler<AudioDeviceInfo>? OnChangeAudioDevice;

    public event EventHandler<PlayMusicArgs>? OnPlayMusic;
    public event EventHandler<AudioDeviceTestArgs>? OnStartAudioDeviceTest;
    public event EventHandler<AudioDeviceTestArgs>? OnStopAudioDeviceTest;

    public event EventHandler<bool>? OnMuteLocalAudio;
    public event EventHandler<bool>? OnMuteScreenCapture;

    /// <summary>
    /// Raised for a StopScreenPublish message whether or not it carries a body.
    /// </summary>
    public event EventHandler? OnStopScreenPublish;

    public event EventHandler<ShareWindowChangedEventArgs>? OnExcludedShareWindowChanged;

    #endregion

    #region Connect

    /// <summary>
    /// Fixed name of the peer that the constructor connects to.
    /// </summary>
    private const string PeerName = "trtclive";
    private PeerProxy? _peer;

    /// <summary>
    /// Stores the connected peer in _peer, which is what Notify and RequestAsync check before
    /// sending.
    /// </summary>
    internal async Task GetAndConnectToPeerAsync(string peerName)
    {
        _peer = await _ipcProvider.GetAndConnectToPeerAsync(peerName);
        // Removing before adding keeps the handler from being attached twice to the same peer when
        // this method runs more than once.
        _peer.MessageReceived -= ClientPeer_MessageReceived;
        _peer.MessageReceived += ClientPeer_MessageReceived;
    }

    #endregion

    /// <summary>
    /// Answers every incoming request with the same reply, a model with an empty id and no content,
    /// built on a thread-pool thread; the request context is not read.
    /// </summary>
    private async Task<IIpcResponseMessage> IpcRequestHandler(IIpcRequestContext requestContext)
    {
        TrtcIpcModel WorkForIpc()
        {
            return new TrtcIpcModel("", null);
        }

        return await Task.Run(WorkForIpc);
    }

    #region Message

    /// <summary>
    /// Sends a one-way message whose tag and model id are both messageId; the send task is not
    /// awaited, so the caller gets no delivery result.
    /// </summary>
    public void Notify(string messageId, object? content = null)
    {
        if (_peer == null)
        {
            Log.Error("[Notify] Ipc Peer 未连接 " + messageId);
            return;
        }

        _peer.NotifyAsync(new TrtcIpcModel(messageId, content).ToIpcMessage(messageId));
    }

    /// <summary>
    /// Sends messageId with optional content and waits for the peer's reply; returns null instead
    /// of throwing when no peer is connected yet.
    /// </summary>
    public async Task<IpcMessage?> RequestAsync(string messageId, object? content = null)
    {
        if (_peer == null)
        {
            Log.Error("[RequestAsync] Ipc Peer 未连接 " + messageId);
            return null;
        }

        return await _peer.GetResponseAsync(new TrtcIpcModel(messageId, content).ToIpcMessage(messageId));
    }

    private void ClientPeer_MessageReceived(object? sender, IPeerMessageArgs e)
    {
        // The raw tag is logged before parsing, so messages that fail TryDeserialize still leave a
        // trace.
        Log.Info("[IpcMessageReceive] " + e.Message.Tag);
        if (TrtcIpcModel.TryDeserialize(e.Message, out var trtcIpcModel))
        {
            Log.Info($"[IpcMessageReceive] {trtcIpcModel.MessageId} content is null {trtcIpcModel.MessageBody == null}");
            // A case guarded by MessageBody != null does not match a null body, and ids with no
            // case are ignored, so neither raises an event or logs beyond the lines above.
            switch (trtcIpcModel.MessageId)
            {
                //更新推屏区域
                case "UpdateScreenCaptureRect" when trtcIpcModel.MessageBody != null:
                {
                    // The body is turned into text with ToString and parsed again as JSON; a body
                    // without a CaptureRect only produces an error log.
                    var rectInfo =
                        JsonConvert.DeserializeObject<UpdateScreenCaptureRectInfo>(trtcIpcModel.MessageBody.ToString()!);
                    if (rectInfo?.CaptureRect != null)
                        OnUpdateScreenCaptureRect?.Invoke(this, rectInfo.CaptureRect);
                    else
                        Log.Error($"[UpdateScreenCaptureRect] 消息体解析失败 {trtcIpcModel.MessageBody}");
                    break;
                }
                // This case and the next two drop a body that parses to null without logging
                // anything, unlike the cases that log a parse failure.
                case "StartAudioDeviceTest" when trtcIpcModel.MessageBody != null:
                {
                    // 开始音频设备测试事件
                    if (JsonConvert.DeserializeObject<AudioDeviceTestArgs>(trtcIpcModel.MessageBody.ToString()!) is { } args)
                    {
                        OnStartAudioDeviceTest?.Invoke(this, args);
                    }

                    break;
                }
                case "StopAudioDeviceTest" when trtcIpcModel.MessageBody != null:
                {
                    // 停止音频设备测试事件
                    if (JsonConvert.DeserializeObject<AudioDeviceTestArgs>(trtcIpcModel.MessageBody.ToString()!) is { } args)
                    {
                        OnStopAudioDeviceTest?.Invoke(this, args);
                    }

                    break;
                }
                case "PlayMusic" when trtcIpcModel.MessageBody != null:
                {
                    // 播放背景音乐事件
                    if (JsonConvert.DeserializeObject<PlayMusicArgs>(trtcIpcModel.MessageBody.ToString()!) is { } args)
                    {
                        OnPlayMusic?.Invoke(this, args);
                    }

                    break;
                }
                //切换设备
                case "ChangeAudioDevice" when trtcIpcModel.MessageBody != null:
                {
                    var deviceInfo =
                        JsonConvert.DeserializeObject<AudioDeviceInfo>(trtcIpcModel.MessageBody.ToString()!);
                    if (deviceInfo != null)
                        OnChangeAudioDevice?.Invoke(this, deviceInfo);
                    else
                        Log.Error($"[ChangeAudioDevice] 消息体解析失败 {trtcIpcModel.MessageBody}");
                    break;
                }
                //静音回调
                case "MuteLocalAudio" when trtcIpcModel.MessageBody != null:
                {
                    // Only the Mute flag is forwarded, so handlers receive true to mute and false
                    // to unmute.
                    var info = JsonConvert.DeserializeObject<MuteLocalAudioInfo>(trtcIpcModel.MessageBody.ToString()!);
                    if (info != null)
                        OnMuteLocalAudio?.Invoke(this, info.Mute);
                    else
                        Log.Error($"[MuteLocalAudio] 消息体解析失败 {trtcIpcModel.MessageBody}");

                    break;
                }
                case "MuteScreenCapture" when trtcIpcModel.MessageBody != null:
                {
                    var info = JsonConvert.DeserializeObject<MuteScreenCaptureInfo>(trtcIpcModel.MessageBody.ToString()!);
                    if (info != null)
                        OnMuteScreenCapture?.Invoke(this, info.Mute);
                    else
                        Log.Error($"[MuteScreenCapture] 消息体解析失败 {trtcIpcModel.MessageBody}");

                    break;
                }
                //退房回调
                case "StopScreenPublish":
                    // No body is read; handlers receive EventArgs.Empty.
                    OnStopScreenPublish?.Invoke(this, EventArgs.Empty);
                    break;

                case "ChangeExcludedShareWindows" when trtcIpcModel.MessageBody != null:
                {
                    var changedEventArgs =
                        JsonConvert.DeserializeObject<ShareWindowChangedEventArgs>(trtcIpcModel.MessageBody.ToString()!);
                    if (changedEventArgs != null)
                        OnExcludedShareWindowChanged?.Invoke(this, changedEventArgs);
                    else
                        Log.Error($"[ChangeExcludedShareWindows] 消息体解析失败 {trtcIpcModel.MessageBody}");

                    break;
                }
            }
        }
    }

    #endregion
}
