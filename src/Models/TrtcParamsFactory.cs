using ManageLiteAV;

namespace Trtc.Models;

public static class TrtcParamsFactory
{
    /// <summary>
    /// The room is entered by its string id; the screen share enters as the anchor unless it is an audience.
    /// </summary>
    public static TRTCParams GetEnterRoomParams(TrtcParams trtcParams, bool isAudience)
    {
        return new TRTCParams
        {
            sdkAppId = trtcParams.SdkAppId,
            userId = trtcParams.UserId,
            userSig = trtcParams.UserSig,
            strRoomId = trtcParams.RoomId,
            role = isAudience ? TRTCRoleType.TRTCRoleAudience : TRTCRoleType.TRTCRoleAnchor
        };
    }

    public static TXMediaDeviceType GetTXMediaDeviceType(AudioDeviceType deviceType)
    {
        return deviceType == AudioDeviceType.Microphone
            ? TXMediaDeviceType.TXMediaDeviceTypeMic
            : TXMediaDeviceType.TXMediaDeviceTypeSpeaker;
    }
}
