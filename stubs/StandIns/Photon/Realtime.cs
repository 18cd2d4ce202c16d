/*
 * Stand-in for Photon Realtime (Photon.Realtime): players, the room, event options and the
 * networking client.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>
    /// Photon's ReceiverGroup also has Others with value 0, which this stub lacks, so a default
    /// ReceiverGroup here has no named value.
    /// </summary>
    public enum ReceiverGroup { All = 1, MasterClient = 2 }

    public sealed class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public Player(int actorNumber, string nickName = "", string userId = "") { ActorNumber = actorNumber; NickName = nickName; UserId = userId; }
    }

    public sealed class Room
    {
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Room(int masterClientId) => MasterClientId = masterClientId;
        public Player GetPlayer(int actorNumber) => Players.TryGetValue(actorNumber, out Player p) ? p : null;
    }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public int[] TargetActors { get; set; }
    }

    public sealed class RealtimeClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace ExitGames.Client.Photon
{
    public sealed class EventData
    {
        public byte Code { get; }
        public int Sender { get; }
        public object CustomData { get; }
        public EventData(byte code, int sender, object customData) { Code = code; Sender = sender; CustomData = customData; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
