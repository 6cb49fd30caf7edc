// Stand-in for Photon PUN and Photon Realtime (not available here): an offline one-player room.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Room and player properties; a missing key reads as null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    using Photon.Pun;
    using Hashtable = ExitGames.Client.Photon.Hashtable;

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
        public Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
    }

    /// <summary>The one room: only the local player is in it.</summary>
    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>Sets the given keys at once (offline there is no server round trip); a null value removes its key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet)
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            // This stub always returns true and raises no OnRoomPropertiesUpdate callback, which
            // PUN raises when the change comes back from the server.
            return true;
        }

        /// <summary>Actor 0 (a room object) is owned by the master client.</summary>
        internal Player GetPlayer(int actorNumber)
            => actorNumber == 0 ? PhotonNetwork.MasterClient
             : actorNumber == PhotonNetwork.LocalPlayer.ActorNumber ? PhotonNetwork.LocalPlayer : null;
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
    public enum OwnershipOption { Fixed, Takeover, Request }

    public static class PhotonNetwork
    {
        private static int lastViewId;

        public static Player LocalPlayer { get; } = new Player(1, "Player", true);
        public static Player MasterClient => LocalPlayer;
        public static bool IsMasterClient => true;
        /// <summary>
        /// CurrentRoom is never null, so InRoom is always true in this stub, while PUN reports
        /// false until a room has been joined.
        /// </summary>
        public static bool InRoom => CurrentRoom != null;
        public static Room CurrentRoom { get; } = new Room();
        public static Player[] PlayerListOthers => new Player[0];
        /// <summary>Offline the server time is the game time.</summary>
        public static double Time => UnityEngine.Time.time;
        public static int ServerTimestamp => (int)(UnityEngine.Time.time * 1000f);

        /// <summary>A view id no live view holds.</summary>
        public static int AllocateViewID(bool roomObject)
        {
            // The roomObject flag is ignored, and ids count up from 1, skipping any that a live
            // view still holds; PUN instead hands out ids from a block per player, or from the
            // room's block for room objects.
            do lastViewId++; while (PhotonView.Find(lastViewId) != null);
            return lastViewId;
        }
    }

    public struct PhotonMessageInfo
    {
        private readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; timeInt = timestamp; photonView = view; }

        public double SentServerTime => (uint)timeInt / 1000d;
    }

    public interface IPunInstantiateMagicCallback { void OnPhotonInstantiate(PhotonMessageInfo info); }
    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class PunRPC : System.Attribute { }

    /// <summary>Values written with SendNext, or read back in order with ReceiveNext.</summary>
    public class PhotonStream
    {
        private readonly List<object> data;
        private int read;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            data = incomingData != null ? new List<object>(incomingData) : new List<object>();
        }

        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public void SendNext(object obj) => data.Add(obj);
        public object ReceiveNext() => read < data.Count ? data[read++] : null;
    }

    /// <summary>A networked object: unique id, owner and controller; RPCs to everyone run here.</summary>
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> ById = new Dictionary<int, PhotonView>();
        private int viewId;
        private int ownerActorNr, controllerActorNr;
        private Player owner;

        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;
        public object[] InstantiationData { get; set; }

        /// <summary>
        /// Every view gets a fresh id as soon as it is created; in PUN a view added at run time
        /// keeps id 0 until an id is allocated and set.
        /// </summary>
        public PhotonView() { ViewID = PhotonNetwork.AllocateViewID(false); }

        private void Awake() => _ = ViewID;

        public int ViewID
        {
            get
            {
                if (viewId != 0 && ById.TryGetValue(viewId, out var holder) && !ReferenceEquals(holder, this))
                {
                    // A copy made field by field carries its original's id; ids stay unique, so it takes its own.
                    if (holder != null && holder.viewId == viewId) ViewID = PhotonNetwork.AllocateViewID(false);
                    else ById[viewId] = this;
                }
                return viewId;
            }
            set
            {
                if (viewId != 0 && ById.TryGetValue(viewId, out var holder) && ReferenceEquals(holder, this)) ById.Remove(viewId);
                viewId = value;
                if (value != 0) ById[value] = this;
            }
        }

        public static PhotonView Find(int viewID)
            => ById.TryGetValue(viewID, out var view) && view != null && view.viewId == viewID ? view : null;

        public int OwnerActorNr { get => ownerActorNr; set => ownerActorNr = value; }
        public int ControllerActorNr
        {
            get => controllerActorNr != 0 ? controllerActorNr : Owner?.ActorNumber ?? 0;
            set => controllerActorNr = value;
        }

        public Player Owner => owner != null && owner.ActorNumber == ownerActorNr ? owner : PhotonNetwork.CurrentRoom.GetPlayer(ownerActorNr);
        public bool AmOwner => Owner != null && Owner.IsLocal;
        public bool IsMine => ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public void TransferOwnership(Player newOwner)
        {
            owner = newOwner;
            ownerActorNr = controllerActorNr = newOwner?.ActorNumber ?? 0;
        }

        /// <summary>Runs the named method on this object's behaviours when the target includes the local player;
        /// a last PhotonMessageInfo parameter gets the local player as sender.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Only targets that leave out the local player do nothing. Buffered and ViaServer
            // targets run at once, like their plain ones, and nothing is kept for players who join
            // later.
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered || (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient)) return;
            var args = parameters ?? new object[0];
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, this);
            foreach (var behaviour in GetComponents<MonoBehaviour>())
            {
                for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    // Methods are matched only by name and parameter count, and only the first
                    // match on each behaviour runs. PUN calls only methods marked with PunRPC, but
                    // here that attribute is not needed.
                    var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == methodName && Fits(m.GetParameters(), args.Length));
                    if (method == null) continue;
                    var call = method.GetParameters().Length == args.Length ? args : args.Append(info).ToArray();
                    try { method.Invoke(behaviour, call); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    break;
                }
            }
        }

        private static bool Fits(ParameterInfo[] ps, int count)
            => ps.Length == count || (ps.Length == count + 1 && ps[count].ParameterType == typeof(PhotonMessageInfo));
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = GetComponentInParent<PhotonView>(true);
                return pvCache;
            }
        }
    }
}
