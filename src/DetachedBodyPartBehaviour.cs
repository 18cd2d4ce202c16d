/*
 * Gives each spawned part its settings, its looks and, for a revival head, a way to bring its
 * owner back. Awake reads the instantiation payload and passes it to ConfigureImmediate, which
 * stores the part, owner, rust and price and pushes the price into the ValuableObject. The Start
 * coroutine then waits for an avatar to copy and builds either a limb or a full head under the
 * SemibotPartVisual child, using cloned, rust-tinted materials. If no avatar can be copied, it
 * attaches a simple model instead. On the host, Update times how long a revival head sits in a
 * ready truck and then calls TryReviveOwner. OnDestroy frees the materials the copies created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace RustyBots
{
    // Runtime component on every detached body-part valuable. Reads its configuration from the
    // network instantiation payload, copies the owner's semibot mesh for its visuals and, for a
    // revival head, brings the owner back once the head sits in a ready truck.
    public sealed class DetachedBodyPartBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Property ids are resolved once; CloneAndTintMaterials sets only those that the
        /// material's shader has.
        /// </summary>
        private static readonly int AlbedoColorId = Shader.PropertyToID("_AlbedoColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int FresnelColorId = Shader.PropertyToID("_FresnelColor");
        private static readonly Color RustLight = new Color(0.68f, 0.3f, 0.11f, 1f);
        private static readonly Color RustDark = new Color(0.38f, 0.14f, 0.06f, 1f);

        public Part PartType;
        /// <summary>
        /// Rust as sent by the spawner; BuildVisualMeshFromAvatar reads it on a 0 to 100 scale.
        /// </summary>
        public float RustAtSever;
        public int Price = 3000;
        public string OwnerSteamId = "";

        private bool _configured;
        /// <summary>
        /// Fetched only for revival heads, where Update reads inTruck from it.
        /// </summary>
        private RoomVolumeCheck _roomVolume;
        /// <summary>
        /// Seconds the head has spent in a ready truck without a break; any frame that is not ready
        /// resets it to zero.
        /// </summary>
        private float _truckTimer;
        /// <summary>
        /// Every material this component cloned, kept so that OnDestroy can free them.
        /// </summary>
        private readonly List<Material> _createdMaterials = new List<Material>();

        internal bool IsRevivalHead { get; private set; }

        private void Awake()
        {
            PhotonView view = GetComponent<PhotonView>();
            if (!view) return;

            object[] data = view.InstantiationData;
            // An object spawned without a payload, or with fewer than seven entries, keeps its
            // inspector values.
            if (data == null || data.Length < 7) return;

            // Each entry is type-checked and has a fallback: price falls back to 3000, part to
            // PartType when the index is outside 0 to 4, owner to an empty string and rust to 0.
            // The eighth entry is optional, so a seven-entry payload never makes a revival head.
            int price = data[3] is int p ? p : 3000;
            Part part = data[4] is int index && index >= 0 && index < PartInfo.Count ? (Part)index : PartType;
            string owner = data[5] as string ?? "";
            float rust = data[6] is float r ? r : 0f;
            bool revivalHead = data.Length >= 8 && data[7] is bool b && b;

            ConfigureImmediate(part, price, owner, rust, revivalHead);
        }

        public void ConfigureImmediate(Part part, int price, string ownerSteamId, float rustAmount, bool revivalHead = false)
        {
            // A repeat call with the same price changes nothing, which is what happens when
            // SpawnOnHost reapplies the values Awake already read; a different price reconfigures
            // every field.
            if (_configured && Price == price) return;

            PartType = part;
            // Prices below 100 are raised to 100; for example, 40 becomes 100.
            Price = Math.Max(100, price);
            OwnerSteamId = ownerSteamId;
            RustAtSever = rustAmount;
            // Only a head can be a revival head; a limb sent with the flag stays an ordinary part.
            IsRevivalHead = part == Part.Head && revivalHead;
            if (IsRevivalHead) _roomVolume = GetComponent<RoomVolumeCheck>();
            _configured = true;

            ValuableObject valuable = GetComponent<ValuableObject>();
            if (valuable)
            {
                // All three dollar fields get the price, so the current value and its baselines
                // agree.
                valuable.dollarValueOverride = Price;
                valuable.dollarValueOriginal = Price;
                valuable.dollarValueCurrent = Price;
            }
        }

        internal bool TryReviveOwner(bool byTruck)
        {
            if (!IsRevivalHead || !GameDirector.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return false;

            PlayerAvatar owner = GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.steamID == OwnerSteamId);
            // The owner must be in the player list, marked dead and still have a death head.
            if (!owner || !owner.deadSet || !owner.playerDeathHead) return false;

            RustNetworkManager network = Plugin.Instance?.Network;
            // The owner's network state must still record the head as detached.
            if (network == null || !network.GetOrCreateState(OwnerSteamId).Detached(Part.Head)) return false;

            owner.Revive(byTruck);
            // Success is judged by the owner's deadSet after Revive, rather than assumed from the
            // call.
            return !owner.deadSet;
        }

        private void Update()
        {
            if (!IsRevivalHead || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            // Ready means the head's room check reports it inside the truck, every extraction
            // point is complete and the truck healer is open.
            bool truckReady = _roomVolume && _roomVolume.inTruck
                              && RoundDirector.instance && RoundDirector.instance.allExtractionPointsCompleted
                              && TruckHealer.instance && TruckHealer.instance.currentState == TruckHealer.State.Open;
            if (!truckReady)
            {
                _truckTimer = 0f;
                return;
            }

            _truckTimer += Time.deltaTime;
            // After two seconds, TryReviveOwner is tried every frame until it succeeds. Only a
            // success destroys the head, so a failed revive leaves it where it is.
            if (_truckTimer >= 2f && TryReviveOwner(true))
                RustNetworkManager.DestroySpawnedObject(gameObject);
        }

        private IEnumerator Start()
        {
            // 150 tries spaced 0.1 seconds apart give the avatars about 15 seconds to appear
            // before the fallback.
            for (int attempt = 0; attempt < 150; attempt++)
            {
                PlayerAvatar donor = FindDonorAvatar();
                if (donor && donor.playerAvatarVisuals && donor.playerAvatarVisuals.meshParent && BuildVisualMeshFromAvatar(donor))
                    yield break;
                yield return new WaitForSeconds(0.1f);
            }

            // No avatar mesh available; fall back to a simple model.
            Transform visualRoot = transform.Find("SemibotPartVisual");
            // The fallback fills only an empty visual root, so it never adds to anything a build
            // attempt left there.
            if (visualRoot && visualRoot.childCount == 0)
                ModVisuals.AttachModel(PartType == Part.Head ? "neck_stump" : "joint_cap", visualRoot, false, 5f, out GameObject _);
        }

        private PlayerAvatar FindDonorAvatar()
        {
            // Donors are tried in order: the owner, then the local player, then any player with a
            // mesh. The part copies the owner's own shape and color only when the owner is found.
            if (!string.IsNullOrEmpty(OwnerSteamId) && GameDirector.instance)
            {
                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                {
                    if (avatar && avatar.steamID == OwnerSteamId && avatar.playerAvatarVisuals && avatar.playerAvatarVisuals.meshParent)
                        return avatar;
                }
            }

            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (local && local.playerAvatarVisuals && local.playerAvatarVisuals.meshParent) return local;

            return GameDirector.instance?.PlayerList.FirstOrDefault(p =>
                p && p.playerAvatarVisuals && p.playerAvatarVisuals.meshParent);
        }

        private bool BuildVisualMeshFromAvatar(PlayerAvatar donor)
        {
            Transform visualRoot = transform.Find("SemibotPartVisual");
            if (!visualRoot) return false;

            Transform rig = donor.playerAvatarVisuals.meshParent.transform;
            Color bodyColor = ResolveOwnerColor(donor);
            // Rust of 0 to 100 maps to 0 to 1, so 45 gives 0.45 and anything above 100 gives 1.
            float rustRatio = Mathf.Clamp01(RustAtSever / RustState.MaxRustPerPart);

            if (PartType == Part.Head) return BuildCompleteHeadMesh(donor, rig, visualRoot, bodyColor, rustRatio);

            string targetName = PartType switch
            {
                Part.LeftArm => "mesh_arm_l",
                Part.RightArm => "mesh_arm_r",
                Part.LeftLeg => "mesh_leg_l",
                Part.RightLeg => "mesh_leg_r",
                _ => "mesh_arm_r"
            };

            MeshRenderer source = rig.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r && r.name == targetName);
            // A missing renderer, filter or mesh returns false, so Start waits and tries again.
            if (!source || !source.TryGetComponent(out MeshFilter sourceFilter) || !sourceFilter.sharedMesh) return false;

            GameObject limb = new GameObject("LimbMesh_" + PartType);
            limb.transform.SetParent(visualRoot, false);
            limb.transform.localPosition = Vector3.zero;
            limb.transform.localRotation = Quaternion.identity;
            // lossyScale carries the limb's world size over to the copy, whose mesh asset stays
            // shared with the avatar rather than duplicated.
            limb.transform.localScale = source.transform.lossyScale;
            limb.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;

            MeshRenderer limbRenderer = limb.AddComponent<MeshRenderer>();
            limbRenderer.sharedMaterials = CloneAndTintMaterials(source.sharedMaterials, bodyColor, rustRatio, true);
            limbRenderer.shadowCastingMode = ShadowCastingMode.On;

            // Cap the torn end at the top of the limb mesh.
            Bounds bounds = sourceFilter.sharedMesh.bounds;
            Vector3 scale = limb.transform.localScale;
            // The cap sits at the top centre of the mesh bounds, in the copy's scaled space; for
            // example, a bounds max y of 0.2 at scale 1.5 puts the cap at 0.3.
            Vector3 capPosition = new Vector3(bounds.center.x * scale.x, bounds.max.y * scale.y, bounds.center.z * scale.z);

            ModVisuals.AttachModel("joint_cap", visualRoot, false, 5f, out GameObject cap);
            cap.transform.localPosition = capPosition;
            cap.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            cap.transform.localScale = Vector3.one * 0.92f;
            return true;
        }

        private bool BuildCompleteHeadMesh(PlayerAvatar donor, Transform rig, Transform visualRoot, Color bodyColor, float rustRatio)
        {
            Transform headRoot = donor.playerAvatarVisuals && donor.playerAvatarVisuals.headUpTransform
                ? donor.playerAvatarVisuals.headUpTransform
                : rig;

            MeshRenderer[] renderers = headRoot.GetComponentsInChildren<MeshRenderer>(true);
            // If no renderers sit under the head transform, the search widens to the whole rig.
            if (renderers.Length == 0) renderers = rig.GetComponentsInChildren<MeshRenderer>(true);

            string[] headMeshNames =
            {
                "mesh_head_top", "mesh_head_bot_sphere", "mesh_head_bot_flat", "mesh_eye_l", "mesh_eye_r",
                "mesh_pupil_l", "mesh_pupil_r", "eyelid_upper_mesh", "eyelid_lower_mesh"
            };
            // Only one of the two head bottoms is copied: the flat one when it is active on the
            // donor, and the sphere otherwise.
            bool flatBottomActive = renderers.Any(r => r && r.name == "mesh_head_bot_flat" && r.gameObject.activeInHierarchy);

            // Maps each donor transform to its copy. Seeding headRoot with visualRoot makes every
            // copied chain end at the visual root.
            Dictionary<Transform, Transform> clonedNodes = new Dictionary<Transform, Transform> { [headRoot] = visualRoot };

            // Rebuilds the parent chain from a donor node up to an ancestor that is already
            // mapped, copying local position, rotation and scale at each level so the mesh keeps
            // its pose relative to the head. The rig itself, or a node with no parent, is attached
            // straight to the visual root, which covers renderers found by the wider rig search.
            Transform GetOrCreateChain(Transform node)
            {
                if (clonedNodes.TryGetValue(node, out Transform existing)) return existing;

                Transform parent = node.parent && node != rig ? GetOrCreateChain(node.parent) : visualRoot;
                GameObject copy = new GameObject("H_" + node.name);
                copy.transform.SetParent(parent, false);
                copy.transform.localPosition = node.localPosition;
                copy.transform.localRotation = node.localRotation;
                copy.transform.localScale = node.localScale;
                clonedNodes[node] = copy.transform;
                return copy.transform;
            }

            int built = 0;
            foreach (MeshRenderer source in renderers)
            {
                if (!source || !headMeshNames.Contains(source.name)) continue;
                if (source.name == "mesh_head_bot_flat" && !flatBottomActive) continue;
                if (source.name == "mesh_head_bot_sphere" && flatBottomActive) continue;
                if (!source.TryGetComponent(out MeshFilter sourceFilter) || !sourceFilter.sharedMesh) continue;

                Transform node = GetOrCreateChain(source.transform);
                node.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                MeshRenderer copyRenderer = node.gameObject.AddComponent<MeshRenderer>();
                // Head shells and eyelids take the owner's rusted color; eyes and pupils keep
                // their own colors but still get cloned materials.
                bool tintBody = source.name.StartsWith("mesh_head", StringComparison.Ordinal)
                                || source.name.StartsWith("eyelid", StringComparison.Ordinal);
                copyRenderer.sharedMaterials = CloneAndTintMaterials(source.sharedMaterials, bodyColor, rustRatio, tintBody);
                copyRenderer.shadowCastingMode = ShadowCastingMode.On;
                built++;
            }

            // The stump is added only when a mesh was copied, so a failed attempt leaves the root
            // empty for the next attempt and for the fallback.
            if (built == 0) return false;
            ModVisuals.AttachModel("neck_stump", visualRoot, false, 4.5f, out GameObject stump);
            stump.transform.localPosition = new Vector3(0f, -0.04f, 0f);
            stump.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            stump.transform.localScale = Vector3.one * 0.95f;
            return true;
        }

        private Color ResolveOwnerColor(PlayerAvatar donor)
        {
            if (donor.playerCosmetics && MetaManager.instance)
            {
                int[] colors = donor.playerCosmetics.colorsEquipped;
                if (colors != null && colors.Length > 5)
                {
                    // Entry 5 of colorsEquipped indexes MetaManager's color list. A short array,
                    // an index out of range or missing cosmetics falls through to the fixed
                    // default color.
                    int colorIndex = colors[5];
                    if (colorIndex >= 0 && colorIndex < MetaManager.instance.colors.Count)
                        return MetaManager.instance.colors[colorIndex].color;
                }
            }
            return new Color(0.88f, 0.58f, 0.14f, 1f);
        }

        private Material[] CloneAndTintMaterials(Material[] originals, Color bodyColor, float rustRatio, bool tintBody)
        {
            Material[] result = new Material[originals.Length];
            Color rustTint = Color.Lerp(RustLight, RustDark, rustRatio);
            // rustRatio moves the rust tint from light to dark and also blends the body toward it
            // at 82 percent strength. At 0.5 the tint lies halfway between the two rust colors and
            // the body moves 41 percent toward it; at 1 the result keeps 18 percent of the body
            // color.
            Color tinted = Color.Lerp(bodyColor, rustTint, rustRatio * 0.82f);

            for (int i = 0; i < originals.Length; i++)
            {
                Material original = originals[i];
                if (!original)
                {
                    // A null material slot gets a fallback surface. It is not added to
                    // _createdMaterials, so OnDestroy does not destroy it.
                    result[i] = ModVisuals.Surface("rust_fallback", tinted, 0.25f, 0.22f, false);
                    continue;
                }

                // Cloning keeps the tints off the donor's shared materials.
                Material instance = new Material(original) { name = original.name + "_DetachedInstance" };
                if (tintBody)
                {
                    if (instance.HasProperty(AlbedoColorId)) instance.SetColor(AlbedoColorId, tinted);
                    if (instance.HasProperty(BaseColorId)) instance.SetColor(BaseColorId, tinted);
                    if (instance.HasProperty(EmissionColorId))
                        instance.SetColor(EmissionColorId, Color.Lerp(bodyColor * 0.45f, rustTint * 0.25f, rustRatio * 0.9f));
                    if (instance.HasProperty(FresnelColorId))
                        instance.SetColor(FresnelColorId, Color.Lerp(bodyColor * 0.7f, rustTint * 0.55f, rustRatio * 0.85f));
                }
                _createdMaterials.Add(instance);
                result[i] = instance;
            }
            return result;
        }

        private void OnDestroy()
        {
            // Materials created at runtime are not freed along with their object, so each clone is
            // destroyed here.
            foreach (Material material in _createdMaterials)
            {
                if (material) Destroy(material);
            }
            _createdMaterials.Clear();
        }
    }
}
