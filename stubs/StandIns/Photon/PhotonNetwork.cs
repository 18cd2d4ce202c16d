/*
 * Stand-in for Photon PUN (Photon.Pun): room state, events, network views and RPCs for one local
 * client; outgoing messages are printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using StandIns;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered }

    public static class PhotonNetwork
    {
        public static RealtimeClient NetworkingClient { get; } = new RealtimeClient();
        public static Player LocalPlayer { get; } = new Player(1);
        public static Room CurrentRoom { get; internal set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        /// <summary>
        /// Destroys only the local object, with no PhotonView or ownership check, unlike PUN, which
        /// needs a PhotonView the caller owns (or master client rights) and removes the object on
        /// every client.
        /// </summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo) UnityEngine.Object.Destroy(targetGo);
        }

        /// <summary>
        /// Nothing is sent here: the event is printed, and it reaches the local client only when
        /// the targets include the local actor, the receivers are All, or they are MasterClient
        /// while this client is master.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var o = raiseEventOptions ?? new RaiseEventOptions();
            PhotonRoom.Print(o.TargetActors != null ? PhotonRoom.ToJson(o.TargetActors) : o.Receivers.ToString(), eventCode.ToString(), eventContent);
            bool here = o.TargetActors != null ? o.TargetActors.Contains(LocalPlayer.ActorNumber)
                : o.Receivers == ReceiverGroup.All || (o.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (here) NetworkingClient.Receive(new EventData(eventCode, LocalPlayer.ActorNumber, eventContent));
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _lastViewId;
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        // Owning actor; 0 = the local player (the local avatar and room objects).
        public int ownerActorNr;
        public object[] InstantiationData { get; set; }

        public int ViewID
        {
            get
            {
                // IDs here come from one counter shared by all views, 1, 2, 3 and so on, unlike
                // PUN, whose IDs carry the allocating actor's number times 1000.
                if (_viewId == 0 && this && gameObject.activeInHierarchy) ViewID = AllocateViewID();
                return _viewId;
            }
            set
            {
                if (_viewId != 0 && Views.TryGetValue(_viewId, out PhotonView v) && v == this) Views.Remove(_viewId);
                _viewId = value;
                if (value != 0) Views[value] = this;
            }
        }

        public int OwnerActorNr => ownerActorNr > 0 ? ownerActorNr : PhotonNetwork.LocalPlayer.ActorNumber;
        public bool IsMine => !PhotonNetwork.InRoom || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public static int AllocateViewID() => ++_lastViewId;
        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView v) && v ? v : null;

        private void Awake() { if (_viewId == 0) ViewID = AllocateViewID(); }
        private void OnDestroy() => ViewID = 0;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            bool inRoom = PhotonNetwork.InRoom;
            if (inRoom) PhotonRoom.Print(target.ToString(), methodName, parameters);
            if (!inRoom || target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient) Receive(methodName, parameters);
        }

        // An RPC arriving here: every component's method of that name and parameter count runs.
        public void Receive(string methodName, object[] parameters)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (MonoBehaviour c in GetComponents<MonoBehaviour>())
            {
                // Any method matching the name and parameter count is called, with no [PunRPC]
                // attribute check, unlike PUN, which runs only methods marked with that attribute.
                MethodInfo m = c.GetType().GetMethods(flags).FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == parameters.Length);
                m?.Invoke(c, parameters);
            }
        }
    }

    public class PhotonTransformView : MonoBehaviour { }
}
