// Stand-in for Photon PUN and Photon Realtime (not available here): an offline one-player room.
namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
        public Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player(1, "Player", true);
        public static Player MasterClient => LocalPlayer;
        public static bool IsMasterClient => true;
    }
}
