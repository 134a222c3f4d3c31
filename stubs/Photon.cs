// Stand-in for the Photon network client, with no server: RaiseEvent keeps what it sends in an outbox,
// Deliver hands an event to the local client as the server would, and the room state is set by the caller.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public sealed class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; }
        public int ActorNumber { get; }
    }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        /// <summary>The stand-in's own call: hands the event to the local client as if the server delivered it.</summary>
        public void Deliver(EventData data) { EventReceived?.Invoke(data); }
    }
}

namespace Photon.Pun
{
    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public static PhotonView Find(int viewID) => Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        public static bool IsMasterClient => InRoom && LocalPlayer != null && LocalPlayer == MasterClient;
        /// <summary>What RaiseEvent sent, in order.</summary>
        public static readonly List<(byte Code, object Content, RaiseEventOptions Options)> Outbox = new List<(byte, object, RaiseEventOptions)>();
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Outbox.Add((eventCode, eventContent, raiseEventOptions));
            return true;
        }
    }
}
