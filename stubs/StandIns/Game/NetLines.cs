/*
 * Stand-in game's input lines for multiplayer: the master's avatar for a guest, players joining,
 * players pulling limb handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace StandIns
{
    public static class NetLines
    {
        private static void Say(string line) => Console.Out.WriteLine(line);

        public static void RegisterInputLines()
        {
            InputLines.Register("guest", rest =>
            {
                int master = int.Parse(rest.Trim(), CultureInfo.InvariantCulture);
                PhotonRoom.Guest(master);
                Say($"[game] you are actor {PhotonNetwork.LocalPlayer.ActorNumber}, a guest of actor {master}");
                Join(master, (76561190000000100L + master).ToString(CultureInfo.InvariantCulture), "Host", false);
            });
            InputLines.Register("join", rest =>
            {
                string[] p = rest.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                Join(int.Parse(p[0], CultureInfo.InvariantCulture), p[1], p[2], true);
            });
            InputLines.Register("grab", Grab);
        }

        private static IEnumerable<PlayerAvatar> Avatars() =>
            Engine.AllGameObjects().Select(g => g.GetComponent<PlayerAvatar>()).Where(a => a);

        // A player of the room (or the master a guest finds there) enters: their avatar (replacing an older one of that actor) stands beside the local player.
        private static void Join(int actor, string steamId, string name, bool entered)
        {
            if (actor == PhotonNetwork.LocalPlayer.ActorNumber) { Say("[game] that actor is you"); return; }
            Player player = PhotonRoom.Join(actor, steamId, name);
            if (player == null) { Say("[game] not in a room"); return; }
            foreach (PlayerAvatar old in Avatars().Where(a => a.photonView && a.photonView.ownerActorNr == actor).ToList())
            {
                if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(old);
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            int others = Avatars().Count(a => a.photonView && a.photonView.ownerActorNr > 0);
            Vector3 at = local ? local.transform.position + local.transform.right * 1.5f * (others + 1) : Vector3.right * 1.5f * (others + 1);
            PlayerAvatar a = PlayerRig.Build(steamId, name, false, at, local ? local.transform.rotation : Quaternion.identity, (actor - 1) % 4, actor);
            Say($"[game] {name} ({steamId}) is actor {actor}, avatar view {a.photonView.ViewID}; {PhotonNetwork.CurrentRoom.PlayerCount} players in the room");
            if (entered && NetworkManager.instance) NetworkManager.instance.OnPlayerEnteredRoom(player);
        }

        private static PlayerAvatar FindPlayer(string who) =>
            Avatars().FirstOrDefault(a => string.Equals(a.playerName, who, StringComparison.OrdinalIgnoreCase) || a.steamID == who);

        // `grab <grabber> <owner> <part> <metres>` (names may hold spaces): the grabber turns to the owner's limb handle,
        // holds it with its hold point on the limb, then steps straight back that far, so its hold point pulls the limb away.
        private static void Grab(string rest)
        {
            string[] p = rest.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 4) { Say("[game] grab <grabber> <owner> <part> <metres>"); return; }
            float metres = float.Parse(p[^1], CultureInfo.InvariantCulture);
            PlayerAvatar grabber = null, owner = null;
            for (int i = 1; i < p.Length - 2 && !(grabber && owner); i++)
            {
                grabber = FindPlayer(string.Join(" ", p[..i]));
                owner = FindPlayer(string.Join(" ", p[i..^2]));
            }
            if (!grabber || !owner) { Say("[game] no such players: " + string.Join(" ", p[..^2])); return; }
            if (!grabber.physGrabber) { Say($"[game] {grabber.playerName} has no grabber"); return; }
            Type partType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("RustyBots.Part")).FirstOrDefault(t => t != null);
            if (partType == null || !Enum.TryParse(partType, p[^2], true, out object part)) { Say("[game] no such part: " + p[^2]); return; }
            StaticGrabObject handle = UnityEngine.Object.FindObjectsByType<StaticGrabObject>(FindObjectsSortMode.None).FirstOrDefault(g =>
                g.GetComponent<PhotonView>()?.InstantiationData is { Length: >= 2 } d && d[0] as string == owner.steamID && d[1] is int n && n == (int)part);
            if (!handle) { Say($"[game] {owner.playerName} has no {part} handle"); return; }
            Vector3 limb = handle.transform.position, from = grabber.transform.position;
            Vector3 flat = new Vector3(limb.x - from.x, 0f, limb.z - from.z);
            Quaternion facing = flat.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(flat) : grabber.transform.rotation;
            PhysGrabber pg = grabber.physGrabber;
            float keep = pg.grabDistance;
            pg.grabDistance = flat.magnitude;
            if (!pg.GrabStatic(handle)) { pg.grabDistance = keep; Say($"[game] {grabber.playerName} cannot grab that now"); return; }
            pg.StartCoroutine(RestoreOnRelease(pg, handle, pg.grabDistance, keep));
            grabber.Spawn(from - facing * Vector3.forward * metres, facing, false);
            Say($"[game] {grabber.playerName} grabs {owner.playerName}'s {part} and pulls it {metres.ToString("0.0#", CultureInfo.InvariantCulture)} m away");
        }

        // Once the grabber lets go of the handle, its hold distance is what it was before.
        private static IEnumerator RestoreOnRelease(PhysGrabber pg, StaticGrabObject handle, float held, float keep)
        {
            while (pg && pg.grabbedStaticGrabObject == handle && handle) yield return null;
            if (pg && pg.grabDistance == held) pg.grabDistance = keep;
        }
    }
}
