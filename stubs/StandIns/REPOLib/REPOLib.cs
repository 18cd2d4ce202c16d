/*
 * Stand-in for REPOLib: registers network prefabs, shop items and chat commands, and spawns
 * registered prefabs.
 */
using System.Collections.Generic;
using DebugCommandHandler;
using Photon.Pun;
using StandIns;
using UnityEngine;

namespace REPOLib
{
    // What mods registered: network prefabs by id and the shop items (for the game's shop).
    public static class Registry
    {
        public static readonly Dictionary<string, PrefabRef> Prefabs = new Dictionary<string, PrefabRef>();
        public static readonly List<Item> Items = new List<Item>();
    }
}

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || !prefab || Registry.Prefabs.ContainsKey(prefabId)) return null;
            Resources.Register(prefabId, prefab);
            return Registry.Prefabs[prefabId] = new PrefabRef(prefabId, prefabId);
        }

        // An active, unparented copy whose PhotonViews have a fresh ViewID and the data before any Awake runs.
        public static GameObject SpawnNetworkPrefab(PrefabRef prefab, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject template = prefab?.Prefab;
            if (!template) return null;
            var holder = new GameObject("REPOLib Spawn");
            holder.SetActive(false);
            GameObject go = Object.Instantiate(template, holder.transform);
            int viewId = 0;
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = viewId = PhotonView.AllocateViewID();
                view.InstantiationData = data;
            }
            // When in a room, REPOLib spawns through Photon, which sends the new object to the
            // other clients. This stub sends nothing: it only prints the instantiate event, and
            // the copy exists only locally through Object.Instantiate.
            if (PhotonNetwork.InRoom) PhotonRoom.Print("All", "Instantiate", new object[] { prefab.PrefabId, viewId, position, data });
            go.transform.SetParent(null, false);
            go.transform.SetPositionAndRotation(position, rotation);
            Object.DestroyImmediate(holder);
            go.SetActive(true);
            return go;
        }
    }

    public static class Items
    {
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes ? itemAttributes.item : null;
            if (!item) return null;
            PrefabRef prefab = NetworkPrefabs.RegisterNetworkPrefab("Items/" + item.name, itemAttributes.gameObject);
            if (prefab == null) return null;
            item.prefab = prefab;
            Registry.Items.Add(item);
            return item;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) =>
            item && Registry.Items.Contains(item) ? NetworkPrefabs.SpawnNetworkPrefab(item.prefab, position, rotation) : null;
    }

    public static class Commands
    {
        public static void RegisterCommand(ChatCommand command)
        {
            if (command != null) CommandRegistry.Register(command);
        }
    }
}

namespace REPOLib.Extensions
{
    public static class PrefabRefExtensions
    {
        public static bool IsValid(this PrefabRef prefabRef) => prefabRef != null && prefabRef.Prefab;
    }
}
