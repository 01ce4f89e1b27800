// Stand-in for the multiplayer library (Photon PUN: Photon.Pun, Photon.Realtime,
// ExitGames.Client.Photon): one room, events kept as sent and delivered by the host, and
// networked objects with instantiation data. Nothing goes over a network.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions { public bool Reliability; }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions { public ReceiverGroup Receivers; }

    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actor) { ActorNumber = actor; }
    }

    public class Room
    {
        public string Name { get; }
        public Room(string name) { Name = name; }
    }

    public class LoadBalancingClient
    {
        public event Action<ExitGames.Client.Photon.EventData> EventReceived;
        internal void Receive(ExitGames.Client.Photon.EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    /// <summary>One event as it was sent to the room.</summary>
    public struct SentEvent
    {
        public byte Code;
        public object Content;
        public ReceiverGroup Receivers;
        public bool Reliable;
    }

    public static class PhotonNetwork
    {
        /// <summary>Stand-in only: what the room was sent, oldest first.</summary>
        public static readonly List<SentEvent> Sent = new List<SentEvent>();

        public static bool InRoom => CurrentRoom != null;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>Stand-in only: joins a room as the given actor.</summary>
        public static void JoinRoom(string name, int actor) { CurrentRoom = new Room(name); LocalPlayer = new Player(actor); }
        /// <summary>Stand-in only: leaves the room.</summary>
        public static void LeaveRoom() { CurrentRoom = null; LocalPlayer = null; }
        /// <summary>Stand-in only: an event raised by another actor reaches this client.</summary>
        public static void Deliver(int fromActor, byte code, object content) =>
            NetworkingClient.Receive(new EventData { Code = code, CustomData = content, Sender = fromActor });

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            if (!InRoom) return false;
            Sent.Add(new SentEvent { Code = code, Content = content, Receivers = options.Receivers, Reliable = send.Reliability });
            return true;
        }

        /// <summary>Actor 1 made the room and is its master client.</summary>
        public static bool IsMasterClient => InRoom && LocalPlayer.ActorNumber == 1;

        /// <summary>A networked object the room owns; only the master client may make one.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            IsMasterClient ? Make(prefabName, position, rotation, data, 0) : null;

        /// <summary>A networked object the local player owns.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Make(prefabName, position, rotation, data, LocalPlayer.ActorNumber);

        static GameObject Make(string prefabName, Vector3 position, Quaternion rotation, object[] data, int owner)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView pv = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            pv.InstantiationData = data;
            pv.OwnerActorNr = owner;
            return go;
        }

        public static void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>The owner's actor number; 0 is the room.</summary>
        public int OwnerActorNr;
        public object[] InstantiationData;
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber
            || (OwnerActorNr == 0 && PhotonNetwork.IsMasterClient);
        public void TransferOwnership(Player p) => OwnerActorNr = p.ActorNumber;
    }
}
