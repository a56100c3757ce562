// Part of the working replacement of the dotnetCampus.Ipc library, see IpcProvider.cs.
namespace dotnetCampus.Ipc;

public interface IPeerProxy
{
    string PeerName { get; }
}
