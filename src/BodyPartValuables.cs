/*
 * Builds the five severable part prefabs once per session and spawns them on the host. RegisterAll
 * finds a vanilla valuable to copy, clones it once per part under one inactive, persistent holder,
 * reshapes each clone in ConfigurePartTemplate, and stores the REPOLib reference in Prefabs by the
 * part's integer value. SpawnOnHost looks that reference up and packs the part's settings into the
 * instantiation payload that DetachedBodyPartBehaviour reads back in Awake. It also applies those
 * settings directly and tosses the new object upward. RegisterAll must succeed before SpawnOnHost,
 * or every spawn returns null.
 */
using System;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace RustyBots
{
    // Registers all five detachable body-part prefabs as REPOLib network prefabs.
    //
    // Strategy: locate a vanilla ValuableObject (the arctic eraser, or else one that uses only plain
    // component types) by scanning Resources.LoadAll<ValuableObject>. Clone it once per part so every
    // instance spawned via NetworkPrefabs.SpawnNetworkPrefab inherits a network-safe component stack.
    // Hide the vanilla visuals and resize the child grab collider.
    internal static class BodyPartValuables
    {
        /// <summary>
        /// Parent of every template. Because it stays inactive, the clones under it never become
        /// active in the hierarchy, so their components do not run Awake or Start, and
        /// DontDestroyOnLoad keeps them across scene loads.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Set only after a template was found, so a call that found none can be retried later;
        /// parts that failed to register on their own do not keep it false.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Exact runtime types a fallback template may carry. The match uses GetType, so a subclass
        /// of any of these rules a candidate out.
        /// </summary>
        private static readonly Type[] PlainValuableTypes =
        {
            typeof(ValuableObject), typeof(PhysGrabObject),
            typeof(PhysGrabObjectImpactDetector),
            typeof(RoomVolumeCheck), typeof(PhotonView), typeof(PhotonTransformView)
        };
        /// <summary>
        /// Indexed by (int)Part, matching the 0 to 4 range that DetachedBodyPartBehaviour.Awake
        /// accepts; a slot stays null when its registration failed.
        /// </summary>
        private static readonly PrefabRef[] Prefabs = new PrefabRef[PartInfo.Count];

        internal static void RegisterAll()
        {
            if (_registered) return;

            ValuableObject template =
                Resources.Load<GameObject>("Valuables/01 Tiny/Valuable Arctic Eraser")?.GetComponent<ValuableObject>();
            if (!template)
            {
                // The direct load failed, so every valuable under the folder is searched, first by
                // name, then for one whose MonoBehaviours all appear in PlainValuableTypes. A
                // missing script shows up as a null component and rejects that candidate.
                ValuableObject[] candidates = Resources.LoadAll<ValuableObject>("Valuables");
                template = candidates.FirstOrDefault(v => v && v.name == "Valuable Arctic Eraser")
                           ?? candidates.FirstOrDefault(v =>
                               v && v.GetComponents<MonoBehaviour>().All(m => m && PlainValuableTypes.Contains(m.GetType())));
            }
            if (!template)
            {
                Plugin.LogError("Could not locate plain vanilla ValuableObject template; detached valuables disabled.");
                return;
            }

            _holder = new GameObject("RustyBots_PartPrefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            foreach (Part part in PartInfo.All)
            {
                // REPOLib registers the prefab under this key, built from the enum name; for
                // example, Part.Head gives "RustyBots/Part_Head".
                string resourcesPath = $"RustyBots/Part_{part}";
                GameObject prefab = UnityEngine.Object.Instantiate(template.gameObject, _holder.transform);
                prefab.name = "Valuable Semibot " + PartInfo.DisplayName(part);
                ConfigurePartTemplate(prefab, part);
                PrefabRef reference = NetworkPrefabs.RegisterNetworkPrefab(resourcesPath, prefab);
                if (reference == null)
                {
                    Plugin.LogError($"REPOLib failed to register {resourcesPath}.");
                    // Skipping leaves this part's slot null, so SpawnOnHost returns null for this
                    // part while the other parts still work.
                    continue;
                }
                Prefabs[(int)part] = reference;
            }

            _registered = true;
            Plugin.LogInfo($"Registered all 5 detachable body-part valuable prefabs from {template.name}.");
        }

        private static void ConfigurePartTemplate(GameObject go, Part part)
        {
            // Hide vanilla valuable visuals entirely.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Init vanilla colliders disabled so we can configure them before any physics step.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            // The vanilla prefab carries a PhysGrabObjectCollider child. Resize it to fit each part's
            // visual silhouette.
            PhysGrabObjectCollider existingColliderComponent = go.GetComponentInChildren<PhysGrabObjectCollider>(true);
            // Without this child the clone keeps no enabled collider, since every collider was
            // disabled above.
            if (existingColliderComponent)
            {
                Transform colAnchor = existingColliderComponent.transform;
                // Moving the collider directly under the root at identity keeps the box centred on
                // the part, wherever the vanilla prefab had placed it.
                colAnchor.SetParent(go.transform, false);
                colAnchor.localPosition = Vector3.zero;
                colAnchor.localRotation = Quaternion.identity;
                colAnchor.localScale = Vector3.one;
                BoxCollider box = colAnchor.GetComponent<BoxCollider>();
                if (!box) box = colAnchor.gameObject.AddComponent<BoxCollider>();
                box.center = Vector3.zero;
                box.size = part switch
                {
                    Part.LeftArm or Part.RightArm => new Vector3(0.22f, 0.46f, 0.22f),
                    Part.LeftLeg or Part.RightLeg => new Vector3(0.24f, 0.46f, 0.26f),
                    Part.Head => new Vector3(0.42f, 0.42f, 0.44f),
                    _ => new Vector3(0.22f, 0.46f, 0.22f)
                };
                box.enabled = true;
            }

            // Volume + value.
            ValuableObject valuable = go.GetComponent<ValuableObject>();
            valuable.volumeType = part == Part.Head ? ValuableVolume.Type.Medium : ValuableVolume.Type.Small;

            Value valueAsset = ScriptableObject.CreateInstance<Value>();
            valueAsset.name = $"RustyBots_{part}_DefaultValue";
            // Min and max are equal, so the rolled value is always 3000; the real price is set per
            // instance through the dollar value fields in ConfigureImmediate.
            valueAsset.valueMin = 3000;
            valueAsset.valueMax = 3000;
            // Only the template references these runtime assets, and HideAndDontSave keeps them
            // out of saves and out of unused-asset unloading.
            valueAsset.hideFlags = HideFlags.HideAndDontSave;
            valuable.valuePreset = valueAsset;

            Durability durability = ScriptableObject.CreateInstance<Durability>();
            durability.name = $"RustyBots_{part}_Durability";
            durability.fragility = 8f;
            durability.durability = 250f;
            durability.hideFlags = HideFlags.HideAndDontSave;
            valuable.durabilityPreset = durability;

            PhysAttribute phys = ScriptableObject.CreateInstance<PhysAttribute>();
            phys.name = $"RustyBots_{part}_Phys";
            phys.mass = part == Part.Head ? 2.8f : 1.9f;
            phys.hideFlags = HideFlags.HideAndDontSave;
            valuable.physAttributePreset = phys;

            PhysGrabObjectImpactDetector impactDetector = go.GetComponent<PhysGrabObjectImpactDetector>();
            if (impactDetector) impactDetector.destroyDisable = true;

            // Visual host; the part's mesh is built here by DetachedBodyPartBehaviour once spawned.
            new GameObject("SemibotPartVisual").transform.SetParent(go.transform, false);

            // Setting PartType on the template gives every clone its part even when Awake finds no
            // usable index in the payload.
            DetachedBodyPartBehaviour detachedBehaviour = go.AddComponent<DetachedBodyPartBehaviour>();
            detachedBehaviour.PartType = part;
        }

        // Host-only: spawn a configured, network-relevant detached part at a world transform.
        internal static GameObject SpawnOnHost(Part part, string ownerSteamId, int price, float rustAmount, Vector3 worldPos, Quaternion worldRot, bool revivalHead = false)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return null;
            PrefabRef reference = Prefabs[(int)part];
            if (reference == null) return null;

            // Awake reads this array by position: price at index 3, part at 4, owner id at 5, rust
            // at 6 and revival flag at 7, so the order must stay in step with it. A null owner id
            // is sent as an empty string.
            object[] payload = { 1f, 1f, 1f, price, (int)part, ownerSteamId ?? "", rustAmount, revivalHead };
            GameObject spawned = NetworkPrefabs.SpawnNetworkPrefab(reference, worldPos, worldRot, 0, payload);
            if (!spawned) return null;

            DetachedBodyPartBehaviour behaviour = spawned.GetComponent<DetachedBodyPartBehaviour>();
            // Applies the same values directly on the host. If Awake already applied them with
            // this price, ConfigureImmediate returns early.
            if (behaviour) behaviour.ConfigureImmediate(part, price, ownerSteamId ?? "", rustAmount, revivalHead);

            Rigidbody body = spawned.GetComponent<Rigidbody>();
            if (body && !body.isKinematic)
            {
                // An upward impulse of 1.8 plus a random offset of length up to 0.75, so the
                // vertical component lies between 1.05 and 2.55.
                Vector3 burst = Vector3.up * 1.8f + UnityEngine.Random.insideUnitSphere * 0.75f;
                body.AddForce(burst, ForceMode.Impulse);
                body.AddTorque(UnityEngine.Random.insideUnitSphere * 1.5f, ForceMode.Impulse);
            }
            return spawned;
        }
    }
}
