/*
 * Stand-in game's input line for the host game's items: pick one up, hold it in front of you and
 * switch it on.
 */
using System;
using System.Linq;
using UnityEngine;

namespace StandIns
{
    public static class ItemLines
    {
        public static void RegisterInputLines() => InputLines.Register("use", Use);

        private static void Use(string rest)
        {
            string name = rest.Trim();
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (!local) { Console.Out.WriteLine("[game] no local player"); return; }
            ItemAttributes item = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
                .Where(i => i.item && string.Equals(i.item.itemName, name, StringComparison.OrdinalIgnoreCase) && i.GetComponent<ItemToggle>() && i.GetComponent<PhysGrabObject>())
                .OrderBy(i => Vector3.Distance(i.transform.position, local.transform.position)).FirstOrDefault();
            if (!item) { Console.Out.WriteLine("[game] no item called " + name); return; }
            foreach (PhysGrabObject held in UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)) held.heldByLocalPlayer = false;
            PhysGrabObject grab = item.GetComponent<PhysGrabObject>();
            grab.heldByLocalPlayer = true;
            grab.FollowHolder();
            item.GetComponent<ItemToggle>().ToggleItem(true, local.photonView ? local.photonView.ViewID : -1);
            Console.Out.WriteLine($"[game] you hold {item.item.itemName} and switch it on");
        }
    }
}
