/*
 * Stand-in for the Photon server side: opens a room as master or guest, lets players join and
 * delivers incoming events (JSON payloads).
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace StandIns
{
    public static class PhotonRoom
    {
        public static void Host() => Open(1, 1);
        public static void Guest(int masterActor) => Open(masterActor, masterActor == 1 ? 2 : 1);

        private static void Open(int masterActor, int localActor)
        {
            PhotonNetwork.LocalPlayer.ActorNumber = localActor;
            var room = new Room(masterActor);
            room.Players[localActor] = PhotonNetwork.LocalPlayer;
            if (masterActor != localActor) room.Players[masterActor] = new Player(masterActor);
            PhotonNetwork.CurrentRoom = room;
        }

        public static void Leave()
        {
            PhotonNetwork.CurrentRoom = null;
            PhotonNetwork.LocalPlayer.ActorNumber = 1;
        }

        // Another client enters the room (or the known master gets its name and id); null when offline.
        public static Player Join(int actor, string userId, string nickName)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return null;
            Player p = room.GetPlayer(actor) ?? (room.Players[actor] = new Player(actor));
            p.UserId = userId;
            p.NickName = nickName;
            return p;
        }

        public static bool Deliver(int fromActor, byte code, object data)
        {
            if (!PhotonNetwork.InRoom) return false;
            PhotonNetwork.NetworkingClient.Receive(new EventData(code, fromActor, data));
            return true;
        }

        public static void Print(string receivers, string what, object payload) =>
            Console.Out.WriteLine($"[photon] -> {receivers} {what} {ToJson(payload)}");

        // Payload JSON: arrays as arrays, Vector3 as {"x":..,"y":..,"z":..}; integers read back as int, decimals as float.
        public static string ToJson(object payload) => Token(payload).ToString(Formatting.None);

        public static object FromJson(string json) => string.IsNullOrWhiteSpace(json) ? null : Value(JToken.Parse(json));

        private static JToken Token(object o) => o switch
        {
            null => JValue.CreateNull(),
            Vector3 v => new JObject { ["x"] = v.x, ["y"] = v.y, ["z"] = v.z },
            Array a => new JArray(a.Cast<object>().Select(Token)),
            _ => new JValue(o)
        };

        private static object Value(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Null: return null;
                case JTokenType.String: return (string)t;
                case JTokenType.Integer: return (int)t;
                case JTokenType.Float: return (float)t;
                case JTokenType.Boolean: return (bool)t;
                case JTokenType.Object: return new Vector3((float)t["x"], (float)t["y"], (float)t["z"]);
                case JTokenType.Array:
                    var items = t.Select(Value).ToArray();
                    return items.All(i => i is string) ? items.Cast<string>().ToArray() : items;
                default: throw new FormatException("Unsupported payload: " + t);
            }
        }

        public static void RegisterInputLines()
        {
            InputLines.Register("host", _ => { Host(); Console.Out.WriteLine("[photon] room open: you are actor 1, the master"); });
            InputLines.Register("event", rest =>
            {
                string[] p = rest.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                object data = p.Length > 2 ? FromJson(p[2]) : null;
                int dot = p[1].IndexOf('.');
                if (dot < 0) Deliver(int.Parse(p[0]), byte.Parse(p[1]), data);
                else if (PhotonNetwork.InRoom) PhotonView.Find(int.Parse(p[1][..dot]))?.Receive(p[1][(dot + 1)..], data == null ? Array.Empty<object>() : data as object[] ?? new[] { data });
            });
        }
    }
}
