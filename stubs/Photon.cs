// Stand-in for Photon PUN 2 and Photon Realtime, which can't be had here: one client in process,
// with its room (players, master client, open, visible, max players) and the remote players a
// host program lets join. Every RPC and raised event this client sends is kept in
// PhotonNetwork.Sent; RPCs and events that include this client run here too. Nothing goes over a
// network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a missing key throws here, as Dictionary's indexer does, whereas Photon's Hashtable
    /// gives null.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectingToMasterServer, ConnectedToMasterServer, JoinedLobby, Joining, Joined, Leaving, Disconnected }
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4, RemoveFromRoomCache = 6 }

    public class Player
    {
        public int ActorNumber;
        public string NickName;
        public string UserId;
        public bool IsLocal;

        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class RoomOptions
    {
        public int MaxPlayers;
        public bool IsOpen = true;
        public bool IsVisible = true;
    }

    public class Room
    {
        public string Name;
        public int MaxPlayers;
        public bool IsOpen = true;
        public bool IsVisible = true;
        public int MasterClientId;
        public readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;
    }

    public class RaiseEventOptions
    {
        public EventCaching CachingOption;
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!PhotonNetwork.InRoom) return false;
            raiseEventOptions = raiseEventOptions ?? new RaiseEventOptions();
            PhotonNetwork.Sent.Add(new PhotonNetwork.Message { EventCode = eventCode, Content = customEventContent, Options = raiseEventOptions });
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            bool here = raiseEventOptions.TargetActors != null
                ? raiseEventOptions.TargetActors.Contains(me)
                : raiseEventOptions.Receivers == ReceiverGroup.All || raiseEventOptions.Receivers == ReceiverGroup.MasterClient && PhotonNetwork.IsMasterClient;
            // The event runs at once, inside this call, whereas Photon delivers it later, when the
            // client dispatches incoming messages.
            if (here) Receive(new EventData { Code = eventCode, CustomData = customEventContent, Sender = me });
            return true;
        }

        // What arrives from the server for this client.
        public void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnConnectedToMaster() { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int lastViewID;

        public int ViewID;
        public int InstantiationId;
        public int Prefix;
        public int OwnerActorNr;

        public Player Owner => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out Player p) ? p
            : OwnerActorNr == 0 ? PhotonNetwork.MasterClient : null;

        // Room objects (owner 0) belong to the master client.
        public bool IsMine => OwnerActorNr == 0 ? !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        private void Awake()
        {
            if (ViewID == 0) ViewID = ++lastViewID;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Sent.Add(new PhotonNetwork.Message { ViewID = ViewID, Method = methodName, Target = target, Parameters = parameters });
            bool here = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || target == RpcTarget.AllBufferedViaServer || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (here || !PhotonNetwork.InRoom) RunHere(methodName, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            PhotonNetwork.Sent.Add(new PhotonNetwork.Message { ViewID = ViewID, Method = methodName, To = targetPlayer, Parameters = parameters });
            if (targetPlayer != null && targetPlayer.IsLocal) RunHere(methodName, parameters);
        }

        // Calls the named method on this view's components, with the message info last where the
        // method takes one.
        private void RunHere(string methodName, object[] parameters)
        {
            foreach (MonoBehaviour mb in gameObject.components.OfType<MonoBehaviour>())
            {
                MethodInfo m = mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                var args = new List<object>(parameters ?? new object[0]);
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == args.Count + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    args.Add(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this });
                m.Invoke(mb, args.ToArray());
                // Only the first component that has the method runs here, and a view with none
                // throws. PUN calls the method on every component of the object that has it, and
                // logs an error without throwing when none does.
                return;
            }
            throw new MissingMethodException(gameObject.name, methodName);
        }
    }

    public static class PhotonNetwork
    {
        // One RPC or raised event this client sent.
        public class Message
        {
            public int ViewID;
            public string Method;
            public RpcTarget? Target;
            public Player To;
            public object[] Parameters;
            public byte? EventCode;
            public object Content;
            public RaiseEventOptions Options;

            public override string ToString() => Method != null ? $"RPC {Method} to {(object)To ?? Target} ({string.Join(", ", Parameters ?? new object[0])})" : $"event {EventCode}";
        }

        public static readonly List<Message> Sent = new List<Message>();

        private static readonly object keyByteNine = (byte)9;

        private static int lastActor;

        // The room size the server accepts; larger requests fail as Photon's servers fail them.
        public static int ServerMaxPlayers = 20;

        public static bool PersistentRoomObjects = true;

        public static Player LocalPlayer { get; private set; } = new Player { ActorNumber = -1, NickName = "Host", UserId = "Host", IsLocal = true };

        public static Room CurrentRoom { get; private set; }

        public static ClientState NetworkClientState { get; private set; } = ClientState.PeerCreated;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        public static bool InRoom => CurrentRoom != null;

        public static bool IsMasterClient => CurrentRoom == null || CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        public static Player MasterClient => CurrentRoom != null && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out Player p) ? p : null;

        public static int ServerTimestamp => (int)(Time.unscaledTime * 1000f);

        public static string LoadedLevel;

        private static bool PersistentObjectsSupported() => PersistentRoomObjects;

        public static bool ConnectUsingSettings()
        {
            NetworkClientState = ClientState.ConnectedToMasterServer;
            Callbacks(c => c.OnConnectedToMaster());
            return true;
        }

        public static bool CreateRoom(string roomName, RoomOptions roomOptions)
        {
            // The request is on its way until the server answers.
            NetworkClientState = ClientState.Joining;
            if (roomOptions.MaxPlayers > ServerMaxPlayers)
            {
                Callbacks(c => c.OnCreateRoomFailed(32766, $"Max players peer room value is too big. Server maximum: {ServerMaxPlayers}"));
                NetworkClientState = ClientState.ConnectedToMasterServer;
                return true;
            }
            LocalPlayer.ActorNumber = ++lastActor;
            CurrentRoom = new Room { Name = roomName, MaxPlayers = roomOptions.MaxPlayers, IsOpen = roomOptions.IsOpen, IsVisible = roomOptions.IsVisible, MasterClientId = LocalPlayer.ActorNumber };
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            NetworkClientState = ClientState.Joined;
            // The callbacks run before CreateRoom returns, and nothing checks that the client is
            // connected first. PUN only queues the request, answers through callbacks later, and
            // returns false when the client cannot create a room.
            Callbacks(c => c.OnCreatedRoom());
            Callbacks(c => c.OnJoinedRoom());
            return true;
        }

        // No other room exists in process, so random matchmaking makes one with a name of its own.
        public static bool JoinRandomOrCreateRoom(RoomOptions roomOptions) => CreateRoom("Random room " + (lastActor + 1), roomOptions);

        public static void Disconnect()
        {
            // PUN reports the end of the connection through OnDisconnected, but this stub calls no
            // one.
            CurrentRoom = null;
            NetworkClientState = ClientState.Disconnected;
        }

        public static void LeaveRoom()
        {
            // Leaving happens at once and no OnLeftRoom callback is made, whereas PUN leaves
            // asynchronously and then calls OnLeftRoom.
            CurrentRoom = null;
            NetworkClientState = ClientState.ConnectedToMasterServer;
        }

        // A remote client asks the server to join this room; the server refuses when the room is
        // closed or full. Returns the new player, or null when refused.
        public static Player RemoteJoin(string nickName, string userId = null)
        {
            if (CurrentRoom == null || !CurrentRoom.IsOpen || CurrentRoom.PlayerCount >= CurrentRoom.MaxPlayers) return null;
            var p = new Player { ActorNumber = ++lastActor, NickName = nickName, UserId = userId ?? nickName };
            CurrentRoom.Players[p.ActorNumber] = p;
            Callbacks(c => c.OnPlayerEnteredRoom(p));
            return p;
        }

        public static void RemoteLeave(Player player)
        {
            if (CurrentRoom == null || !CurrentRoom.Players.Remove(player.ActorNumber)) return;
            Callbacks(c => c.OnPlayerLeftRoom(player));
        }

        public static void SetRoomOpen(bool open)
        {
            if (CurrentRoom != null && IsMasterClient) CurrentRoom.IsOpen = open;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);

        // The master client loads a scene, and the others follow it.
        public static void LoadLevel(string levelName)
        {
            LoadedLevel = levelName;
            UnityEngine.SceneManagement.SceneManager.LoadScene(levelName);
        }

        // Room objects are made from a prefab by its resource path; the room owns them.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            // PUN returns null unless the client is the master client in a room and the prefab has
            // a PhotonView. This stub makes the object in either case, and returns a copy without
            // a PhotonView as it is.
            GameObject prefab = Resources.Load(prefabName) as GameObject;
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView view = go.GetComponent<PhotonView>();
            if (view != null)
            {
                view.OwnerActorNr = 0;
                view.InstantiationId = view.ViewID;
            }
            return go;
        }

        private static void Callbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (MonoBehaviourPunCallbacks c in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None)) call(c);
        }
    }
}

namespace UnityEngine
{
    // Stand-in for Unity's resources: prefabs the game registers by path.
    public static class Resources
    {
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static Object Load(string path) => Assets.TryGetValue(path, out Object o) ? o : null;
    }
}

namespace UnityEngine.SceneManagement
{
    // Stand-in for Unity's scene loading: the old scene's objects go, then whoever builds the new
    // scene is told its name.
    public static class SceneManager
    {
        public static event Action<string> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            // The scene changes before LoadScene returns, and sceneLoaded passes only the name.
            // Unity loads the scene on the next frame and passes a Scene and a LoadSceneMode.
            Frames.UnloadScene();
            sceneLoaded?.Invoke(sceneName);
        }
    }
}
