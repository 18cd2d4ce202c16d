/*
 * Keeps one player avatar's robot body in step with its rust state. Construction binds the limb,
 * head and torso mesh renderers by name, gives each body renderer its own copy of its material and
 * prepares a hidden stump cap for every limb. ApplyTick shows or hides limbs, head, caps and
 * cosmetics, recolours the copied materials toward rust, keeps the grabber released and drives
 * hopping or rolling for the local player. ApplyLateTick forces the flashlight and grabber claw
 * off while their arm is unusable, remembering their previous state so it can be put back. Cleanup
 * undoes the material swaps, re-enables the renderers this class hid and destroys what it created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RustyBots;

internal sealed class AvatarAnatomy
{
    private readonly PlayerAvatar _avatar;
    /// <summary>
    /// Limb slots are indexed by (int)Part, and ApplyTick walks indices 0 to 3 as limbs, so the
    /// four limb values of Part must come first; the head is kept in _headRenderers instead.
    /// </summary>
    private readonly MeshRenderer[]      _limbRenderers = new MeshRenderer[4];
    /// <summary>
    /// Holds the head shells plus the eye, pupil and eyelid meshes; only the shells get rusting
    /// materials, while the rest are just hidden with the head.
    /// </summary>
    private readonly List<MeshRenderer>  _headRenderers = new();
    /// <summary>
    /// At most one cap per limb: EnsureStumpCap never replaces an existing one, so rebinding does
    /// not duplicate caps.
    /// </summary>
    private readonly GameObject[]        _stumpCaps     = new GameObject[4];
    /// <summary>
    /// Keyed by renderer, which keeps BindSlotMaterial from wrapping a renderer twice and so from
    /// wrapping its own copy on a rebind.
    /// </summary>
    private readonly Dictionary<MeshRenderer, SlotMaterialBinding> _slotMaterials = new();
    /// <summary>
    /// Used as a set of renderers this class disabled, so only those are re-enabled and renderers
    /// the game turned off itself stay off.
    /// </summary>
    private readonly Dictionary<Renderer, bool> _hiddenCosmeticRenderers = new();

    /// <summary>
    /// Part selects which limb's rust drives a binding's colour; torso bindings ignore it and use
    /// the overall rust. SourceMaterial is the clean material copied into WrapperMaterial on every
    /// tick.
    /// </summary>
    private sealed class SlotMaterialBinding
    {
        public Part      Part;
        public bool      IsTorso;
        public Material  SourceMaterial;
        public Material  WrapperMaterial;
    }
    /// <summary>
    /// Makes the forced release happen on the first tick the arm becomes unusable; later ticks
    /// release again only while something is still grabbed.
    /// </summary>
    private bool    _wasRightArmDisabled;
    /// <summary>
    /// The grabber light currently forced off, with its enabled flag from before, so
    /// RestoreGrabberLight can put exactly that light back.
    /// </summary>
    private Light   _suppressedGrabberLight;
    private bool    _savedGrabberLightEnabled;
    /// <summary>
    /// Set on the first tick the flashlight is blocked, so _savedHideFlashlight captures the flag
    /// from before this class started forcing it to true.
    /// </summary>
    private bool    _wasLeftArmDisabled;
    private bool    _savedHideFlashlight;
    /// <summary>
    /// Both hold Time.time values before which the next hop or roll impulse may not fire.
    /// </summary>
    private float   _nextOneLegHopTime;
    private float   _nextRollImpulseTime;

    /// <summary>
    /// Property IDs are resolved once; every use checks HasProperty first, so shaders lacking a
    /// property are left alone.
    /// </summary>
    private static readonly int AlbedoColorId   = Shader.PropertyToID("_AlbedoColor");
    private static readonly int BaseColorId     = Shader.PropertyToID("_Color");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int FresnelColorId  = Shader.PropertyToID("_FresnelColor");
    private static readonly int SmoothnessId    = Shader.PropertyToID("_Glossiness");
    // Rust coats the existing body colour instead of replacing it with a solid
    // orange block.
    private static readonly Color RustTintLight = new(0.68f, 0.30f, 0.11f, 1f);
    /// <summary>
    /// Rust shade runs from the light tint at low rust to the heavy tint at full rust; at rust 0.5
    /// it is the midpoint, about (0.53, 0.22, 0.085).
    /// </summary>
    private static readonly Color RustTintHeavy = new(0.38f, 0.14f, 0.06f, 1f);

    /// <summary>
    /// If the avatar's visuals are not ready yet, BindRenderers returns early and ApplyTick retries
    /// the binding later while both arm slots are still empty.
    /// </summary>
    public AvatarAnatomy(PlayerAvatar avatar)
    {
        _avatar = avatar;
        BindRenderers();
    }

    public PlayerAvatar Avatar => _avatar;
    public bool IsValid =>
        _avatar != null &&
        _avatar.playerAvatarVisuals != null &&
        _avatar.playerAvatarVisuals.meshParent != null;

    /// <summary>
    /// Matches renderers by exact object name, including inactive ones. Limb slots are overwritten
    /// and the head list refilled, but material bindings and caps persist, so renderers already
    /// bound keep their copy and their cap.
    /// </summary>
    public void BindRenderers()
    {
        if (!IsValid) return;
        Transform meshRoot = _avatar.playerAvatarVisuals.meshParent.transform;

        // Re-bind from scratch — renderers may have been recreated.
        _headRenderers.Clear();

        foreach (MeshRenderer mr in meshRoot.GetComponentsInChildren<MeshRenderer>(includeInactive: true))
        {
            if (mr == null) continue;
            switch (mr.name)
            {
                case "mesh_arm_l":
                    _limbRenderers[(int)Part.LeftArm] = mr;
                    BindSlotMaterial(mr, Part.LeftArm);
                    // The cap sits as a sibling of the arm mesh, 0.14 above it along the parent's
                    // local Y, tilted -90° about X at 0.85 scale; legs use 0.16, +90° and 0.90.
                    EnsureStumpCap(Part.LeftArm, mr.transform,
                        new Vector3(0f, 0.14f, 0f), Quaternion.Euler(-90f, 0f, 0f), 0.85f);
                    break;
                case "mesh_arm_r":
                    _limbRenderers[(int)Part.RightArm] = mr;
                    BindSlotMaterial(mr, Part.RightArm);
                    EnsureStumpCap(Part.RightArm, mr.transform,
                        new Vector3(0f, 0.14f, 0f), Quaternion.Euler(-90f, 0f, 0f), 0.85f);
                    break;
                case "mesh_leg_l":
                    _limbRenderers[(int)Part.LeftLeg] = mr;
                    BindSlotMaterial(mr, Part.LeftLeg);
                    EnsureStumpCap(Part.LeftLeg, mr.transform,
                        new Vector3(0f, 0.16f, 0f), Quaternion.Euler(90f, 0f, 0f), 0.90f);
                    break;
                case "mesh_leg_r":
                    _limbRenderers[(int)Part.RightLeg] = mr;
                    BindSlotMaterial(mr, Part.RightLeg);
                    EnsureStumpCap(Part.RightLeg, mr.transform,
                        new Vector3(0f, 0.16f, 0f), Quaternion.Euler(90f, 0f, 0f), 0.90f);
                    break;
                case "mesh_head_top":
                case "mesh_head_bot_sphere":
                case "mesh_head_bot_flat":
                    _headRenderers.Add(mr);
                    BindSlotMaterial(mr, Part.Head);
                    break;
                case "mesh_body_bot":
                    // For torso bindings the Part argument is not read: both the material name
                    // suffix and the rust amount come from the torso flag.
                    BindSlotMaterial(mr, Part.Head, true);
                    break;
                default:
                    // Eye, pupil and eyelid meshes get no material copy, so they never rust; they
                    // only disappear with the head.
                    if (IsUpperTorsoMesh(mr.name))
                        BindSlotMaterial(mr, Part.Head, true);
                    else if (mr.name is "mesh_eye_l" or "mesh_eye_r" or "mesh_pupil_l" or
                        "mesh_pupil_r" or "eyelid_upper_mesh" or "eyelid_lower_mesh")
                        _headRenderers.Add(mr);
                    break;
            }
        }
    }

    // Upper chest and shoulder mesh groups used across the game's avatar shapes.
    internal static bool IsUpperTorsoMesh(string name) =>
        name == "mesh_body_top" || name == "mesh_body_top_sphere" || name == "mesh_body_top_flat";

    /// <summary>
    /// Returns the renderer's materials with slot 0 put back to the clean source while it still
    /// holds this class's copy. Only slot 0 is ever wrapped, since binding assigns sharedMaterial,
    /// and renderers that were never bound come back unchanged.
    /// </summary>
    internal Material[] GetUnrustedMaterials(MeshRenderer renderer)
    {
        Material[] materials = renderer.sharedMaterials;
        if (materials.Length > 0 &&
            _slotMaterials.TryGetValue(renderer, out SlotMaterialBinding binding) &&
            materials[0] == binding.WrapperMaterial && binding.SourceMaterial != null)
            materials[0] = binding.SourceMaterial;
        return materials;
    }

    /// <summary>
    /// Makes a per-renderer copy of the first material and assigns it as the shared material, so
    /// rust written to it touches only this renderer and never the game's original. Renderers with
    /// no material are skipped and stay unbound.
    /// </summary>
    private void BindSlotMaterial(MeshRenderer renderer, Part part, bool isTorso = false)
    {
        if (_slotMaterials.ContainsKey(renderer) || renderer.sharedMaterial == null) return;
        Material source = renderer.sharedMaterial;
        var wrapper = new Material(source)
        {
            name = source.name + "_RustSlot_" + (isTorso ? "Torso" : part.ToString()),
        };
        renderer.sharedMaterial = wrapper;
        _slotMaterials[renderer] =
            new SlotMaterialBinding { Part = part, IsTorso = isTorso, SourceMaterial = source, WrapperMaterial = wrapper };
    }

    /// <summary>
    /// The cap is placed in the same local space as the limb mesh by parenting it to the limb's
    /// parent. With no parent no cap is made, and a later BindRenderers call tries again.
    /// </summary>
    private void EnsureStumpCap(Part part, Transform limbMeshTransform,
                                Vector3 localOffset, Quaternion localRot, float scale)
    {
        int idx = (int)part;
        if (_stumpCaps[idx] != null) return;
        if (limbMeshTransform.parent == null) return;

        var cap = new GameObject($"RustyBots_Stump_{part}");
        cap.transform.SetParent(limbMeshTransform.parent, worldPositionStays: false);
        cap.transform.localPosition = limbMeshTransform.localPosition + localOffset;
        cap.transform.localRotation = localRot;
        cap.transform.localScale    = Vector3.one * scale;

        ModVisuals.AttachModel("joint_cap", cap.transform, false, 5f, out _);

        // Caps start hidden; ApplyTick turns one on only while its limb is detached.
        cap.SetActive(false);
        _stumpCaps[idx] = cap;
    }

    /// <summary>
    /// Always returns a point, falling back in steps: the head uses headUpTransform raised 0.15
    /// along its up axis, then the first head renderer's bounds centre, then 1.35 above the avatar
    /// root. A limb uses its mesh position, or else 0.35 above the root for legs and 0.9 for arms.
    /// An invalid avatar gives root + 0.8 up, or the origin when the avatar itself is gone.
    /// </summary>
    public Vector3 GetPartWorldPosition(Part part)
    {
        if (!IsValid)
            return _avatar ? _avatar.transform.position + Vector3.up * 0.8f : Vector3.zero;

        if (part == Part.Head)
        {
            Transform headTr = _avatar.playerAvatarVisuals.headUpTransform;
            if (headTr != null) return headTr.position + headTr.up * 0.15f;
            if (_headRenderers.Count > 0 && _headRenderers[0] != null)
                return _headRenderers[0].bounds.center;
            return _avatar.transform.position + Vector3.up * 1.35f;
        }

        MeshRenderer mr = _limbRenderers[(int)part];
        if (mr != null) return mr.transform.position;

        return _avatar.transform.position + Vector3.up * (part is Part.LeftLeg or Part.RightLeg ? 0.35f : 0.9f);
    }

    /// <summary>
    /// Same fallback order as GetPartWorldPosition: the head transform or the limb mesh, then the
    /// avatar root, then identity.
    /// </summary>
    public Quaternion GetPartWorldRotation(Part part)
    {
        if (!IsValid)
            return _avatar ? _avatar.transform.rotation : Quaternion.identity;
        if (part == Part.Head && _avatar.playerAvatarVisuals.headUpTransform != null)
            return _avatar.playerAvatarVisuals.headUpTransform.rotation;
        if (part != Part.Head && _limbRenderers[(int)part] != null)
            return _limbRenderers[(int)part].transform.rotation;
        return _avatar.transform.rotation;
    }

    /// <summary>
    /// For the head this is the first entry in hierarchy order, which can be any bound head shell
    /// or eye mesh.
    /// </summary>
    public MeshRenderer GetLimbRenderer(Part part) =>
        part == Part.Head
            ? (_headRenderers.Count > 0 ? _headRenderers[0] : null)
            : _limbRenderers[(int)part];

    /// <summary>
    /// A live view: BindRenderers clears and refills this list, so callers should not hold on to
    /// entries across rebinds.
    /// </summary>
    public IReadOnlyList<MeshRenderer> HeadRenderers => _headRenderers;

    /// <summary>
    /// The avatar's own body colour, taken from the equipped colour index in
    /// MetaManager.colors. The limb material tint is only a fallback.
    /// </summary>
    public Color GetAvatarBodyColor()
    {
        if (_avatar != null && _avatar.playerCosmetics != null && MetaManager.instance != null &&
            _avatar.playerCosmetics.colorsEquipped is { Length: > 5 })
        {
            // The sixth equipped colour index picks the body colour; for example, an entry of 3
            // returns MetaManager.instance.colors[3]. An index outside the list falls through to
            // the material fallback.
            int colorIndex = _avatar.playerCosmetics.colorsEquipped[5];
            if (colorIndex >= 0 && colorIndex < MetaManager.instance.colors.Count)
                return MetaManager.instance.colors[colorIndex].color;
        }
        MeshRenderer mr = _limbRenderers[(int)Part.LeftArm] ?? _limbRenderers[(int)Part.RightArm];
        // Reads the clean source material, not the copy, so the rust written to the copy on the
        // previous tick is never fed back into the body colour.
        if (mr != null && _slotMaterials.TryGetValue(mr, out SlotMaterialBinding binding) &&
            binding.SourceMaterial != null)
        {
            if (binding.SourceMaterial.HasProperty(AlbedoColorId))
                return binding.SourceMaterial.GetColor(AlbedoColorId);
            if (binding.SourceMaterial.HasProperty(BaseColorId))
                return binding.SourceMaterial.GetColor(BaseColorId);
        }
        return new Color(0.88f, 0.58f, 0.14f, 1f);
    }

    // ------------------------------------------------------------------ per-tick

    public void ApplyTick(RustState state, RustConfig cfg)
    {
        // Rebinding when both arm slots are empty covers avatars whose meshes did not exist yet
        // when this object was constructed.
        if (!IsValid) return;
        if (_limbRenderers[(int)Part.LeftArm] == null && _limbRenderers[(int)Part.RightArm] == null)
            BindRenderers();

        // True for the player's own first-person body: not a menu avatar, owned here or in
        // singleplayer, and not currently showing itself.
        bool firstPersonLocal = !_avatar.playerAvatarVisuals.isMenuAvatar
            && (!GameManager.Multiplayer() || _avatar.photonView.IsMine)
            && !_avatar.playerAvatarVisuals.ShowSelfCheck();
        ShadowCastingMode rustedShadowMode = firstPersonLocal
            ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
        // NameToLayer gives -1 when the layer does not exist; the check below then leaves the
        // cap's layer unchanged.
        int localVisualLayer = LayerMask.NameToLayer("PlayerVisualsLocal");

        // -- Limbs & stump caps ------------------------------------------
        for (int i = 0; i < 4; i++)
        {
            Part part = (Part)i;
            bool detached = state.Detached(part);

            MeshRenderer mr = _limbRenderers[i];
            // Writes enabled only when it disagrees with the detached state, so unchanged limbs
            // are not touched every tick.
            if (mr != null && mr.enabled == detached) mr.enabled = !detached;

            GameObject cap = _stumpCaps[i];
            if (cap != null)
            {
                // A disabled avatar shows no stumps even while limbs are detached.
                bool wantCap = detached && !_avatar.isDisabled;
                if (cap.activeSelf != wantCap) cap.SetActive(wantCap);
                if (wantCap)
                    // The stump is part of the rusted arm, so it uses the same
                    // first-person residual rule as the arm/claw models.
                    foreach (Renderer capRenderer in cap.GetComponentsInChildren<Renderer>())
                    {
                        if (firstPersonLocal && localVisualLayer >= 0)
                            capRenderer.gameObject.layer = localVisualLayer;
                        capRenderer.shadowCastingMode = rustedShadowMode;
                    }
            }
        }

        // -- Head --------------------------------------------------------
        bool headDetached = state.Detached(Part.Head);
        foreach (MeshRenderer hr in _headRenderers)
        {
            if (hr == null) continue;
            // Head renderers under an inactive object are not re-enabled, so meshes the game has
            // switched off stay off.
            if (headDetached && hr.enabled)
                hr.enabled = false;
            else if (hr != null && !headDetached
                && !hr.enabled
                && hr.gameObject.activeInHierarchy)
                hr.enabled = true;
        }

        SyncCosmeticPartVisibility(state);

        // -- Skin surface ---------------------------------------------------------
        Color bodyColor = GetAvatarBodyColor();
        // Torso rust is TotalRust divided by five; for example, 250 gives 50, which becomes 0.5
        // after the division by 100 below.
        float globalRust = state.TotalRust / PartInfo.Count;
        foreach (var pair in _slotMaterials)
        {
            MeshRenderer mr = pair.Key;
            SlotMaterialBinding binding = pair.Value;
            if (mr == null || binding.WrapperMaterial == null) continue;
            // If the game swapped in another material, that becomes the new clean source and the
            // copy is put back in front of it.
            if (mr.sharedMaterial != null && mr.sharedMaterial != binding.WrapperMaterial)
            {
                binding.SourceMaterial = mr.sharedMaterial;
                mr.sharedMaterial = binding.WrapperMaterial;
            }
            // Each tick starts again from the clean source, so rust is recomputed from fresh
            // values instead of compounding on the last tick's result.
            if (binding.SourceMaterial != null)
                binding.WrapperMaterial.CopyPropertiesFromMaterial(binding.SourceMaterial);

            float rust = Mathf.Clamp01((binding.IsTorso ? globalRust : state.Rust(binding.Part)) / RustState.MaxRustPerPart);
            // Below 0.5% rust the copy stays an exact clone of the source, so the part looks
            // unrusted.
            if (rust <= 0.005f) continue;
            Color strongRust = Color.Lerp(RustTintLight, RustTintHeavy, rust);
            // Example at rust 0.5: the rust shade is the tint midpoint and the surface is 44% of
            // the way from the body colour to it; at rust 1 the heavy tint dominates and 12% of
            // the body colour remains.
            Color oxidized = Color.Lerp(bodyColor, strongRust, rust * 0.88f);
            if (binding.WrapperMaterial.HasProperty(AlbedoColorId))
            {
                Color source = binding.WrapperMaterial.GetColor(AlbedoColorId);
                // Only RGB is replaced; the source alpha is kept so transparency does not change.
                binding.WrapperMaterial.SetColor(AlbedoColorId, new Color(oxidized.r, oxidized.g, oxidized.b, source.a));
            }
            if (binding.WrapperMaterial.HasProperty(BaseColorId))
            {
                Color source = binding.WrapperMaterial.GetColor(BaseColorId);
                binding.WrapperMaterial.SetColor(BaseColorId, new Color(oxidized.r, oxidized.g, oxidized.b, source.a));
            }
            if (binding.WrapperMaterial.HasProperty(EmissionColorId))
            {
                Color source = binding.WrapperMaterial.GetColor(EmissionColorId);
                // Emission drifts toward a dim rust glow at 28% of the rust shade, weighted by 0.9
                // × rust.
                Color rustedEmission = Color.Lerp(source, strongRust * 0.28f, rust * 0.9f);
                binding.WrapperMaterial.SetColor(EmissionColorId, new Color(rustedEmission.r, rustedEmission.g, rustedEmission.b, source.a));
            }
            if (binding.WrapperMaterial.HasProperty(FresnelColorId))
            {
                Color source = binding.WrapperMaterial.GetColor(FresnelColorId);
                Color rustedFresnel = Color.Lerp(source, strongRust * 0.55f, rust * 0.85f);
                binding.WrapperMaterial.SetColor(FresnelColorId, new Color(rustedFresnel.r, rustedFresnel.g, rustedFresnel.b, source.a));
            }
            if (binding.WrapperMaterial.HasProperty(SmoothnessId))
            {
                float source = binding.WrapperMaterial.GetFloat(SmoothnessId);
                // Gloss fades toward 0.03 as rust grows: at rust 1 the surface is almost fully
                // matte, at 0.5 it is halfway there.
                binding.WrapperMaterial.SetFloat(SmoothnessId, Mathf.Lerp(source, 0.03f, rust));
            }
        }

        // Runs for every avatar, but the release itself is only requested on the owner or on the
        // master client.
        EnforceRightArmDevice(state);

        // Leg-only locomotion perks are local-player gameplay and run from ApplyTick.
        if (_avatar.isLocal && !_avatar.isDisabled && !_avatar.deadSet
            && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
            && !SemiFunc.MenuLevel()
            && GameDirector.instance != null
            && GameDirector.instance.currentState == GameDirector.gameState.Main)
            EnforceLocalLegLocomotion(state, cfg);
    }

    /// <summary>
    /// Checks only that the avatar exists, not IsValid, so the flashlight is handled even when mesh
    /// visuals are missing.
    /// </summary>
    public void ApplyLateTick(RustState state)
    {
        if (_avatar == null) return;
        FlashlightController fc = _avatar.flashlightController;

        // Flashlight (left arm)
        if (fc != null)
        {
            // While blocked, every visible piece and the light flag are forced off on each call,
            // so anything else that re-enables them is overridden again.
            if (!state.CanUseFlashlight)
            {
                if (!_wasLeftArmDisabled)
                {
                    // Remember the hide flag so it can be restored later.
                    _savedHideFlashlight = fc.hideFlashlight;
                    _wasLeftArmDisabled = true;
                }
                fc.hideFlashlight = true;
                if (fc.spotlight != null) fc.spotlight.enabled = false;
                if (fc.halo != null) fc.halo.enabled = false;
                if (fc.mesh != null) fc.mesh.enabled = false;
                if (fc.meshShadows != null) fc.meshShadows.enabled = false;
                fc.LightActive = false;
            }
            else
            {
                // Restore the recorded hide flag FIRST, then compute intensity.
                if (_wasLeftArmDisabled)
                {
                    fc.hideFlashlight = _savedHideFlashlight;
                    _wasLeftArmDisabled = false;
                }

                float armRust = state.Rust(Part.LeftArm) / RustState.MaxRustPerPart;
                if (armRust > 0.25f && fc.spotlight != null && fc.LightActive)
                {
                    // Example: at rust 0.5 the factor is 1 − 0.25 × 0.45 = 0.8875; at 1 it is
                    // 0.6625, so the 0.45 floor only matters above 100 rust. The intensity is
                    // multiplied in place, so repeated calls without it being reset compound the
                    // dimming.
                    float dim = 1f - (armRust - 0.25f) * 0.45f;
                    fc.spotlight.intensity *= Mathf.Clamp(dim, 0.45f, 1f);
                }
            }
        }

        // Grabber (right arm): hide the held claw model and stop its point light.
        if (!state.CanUseGrabber && _avatar.playerAvatarVisuals != null
            && _avatar.playerAvatarVisuals.playerAvatarRightArm != null)
        {
            // Hiding the claw's parent object removes the held claw model from view.
            PlayerAvatarRightArm rightArm = _avatar.playerAvatarVisuals.playerAvatarRightArm;
            if (rightArm.grabberClawParent != null
                && rightArm.grabberClawParent.gameObject.activeSelf)
                rightArm.grabberClawParent.gameObject.SetActive(false);
            if (rightArm.grabberLight != null)
            {
                // If a different light object now serves the grabber, the old one is restored
                // first and the new one's state recorded before it is forced off.
                if (_suppressedGrabberLight != rightArm.grabberLight)
                {
                    RestoreGrabberLight();
                    _suppressedGrabberLight = rightArm.grabberLight;
                    _savedGrabberLightEnabled = rightArm.grabberLight.enabled;
                }
                rightArm.grabberLight.enabled = false;
            }
        }
        else
            RestoreGrabberLight();
    }

    /// <summary>
    /// Safe to call repeatedly: it does nothing once no light is recorded.
    /// </summary>
    private void RestoreGrabberLight()
    {
        if (_suppressedGrabberLight != null)
            _suppressedGrabberLight.enabled = _savedGrabberLightEnabled;
        _suppressedGrabberLight = null;
    }

    /// <summary>
    /// Side effects for the grab hand. Runs every tick so the grabber stays
    /// released and disabled while the right arm cannot grab.
    /// </summary>
    private void EnforceRightArmDevice(RustState state)
    {
        // Avatars without a physGrabber are skipped entirely, so their disabled flag never
        // changes.
        if (_avatar.physGrabber == null) return;
        if (!state.CanUseGrabber)
        {
            if (!_wasRightArmDisabled || _avatar.physGrabber.grabbed)
            {
                if (_avatar.isLocal || SemiFunc.IsMasterClientOrSingleplayer())
                    _avatar.physGrabber.OverrideGrabRelease(-1, 0.35f);
                _wasRightArmDisabled = true;
            }
            _avatar.physGrabber.OverrideGrabDisable(0.3f);
        }
        else if (_wasRightArmDisabled)
        {
            _wasRightArmDisabled = false;
        }
    }

    /// <summary>
    /// With one leg left the player hops on jump. With no legs, movement input
    /// drives tumbling instead of walking.
    /// </summary>
    private void EnforceLocalLegLocomotion(RustState state, RustConfig cfg)
    {
        // Acts only on the avatar the local PlayerController currently drives.
        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.playerAvatarScript != _avatar) return;
        // This branch always returns, so one-legged players never run the rolling code on the same
        // tick; a tumbling one-legged player falls through to it.
        if (state.CanHopOnOneLeg && !_avatar.isTumbling)
        {
            if (SemiFunc.InputDown(InputKey.Jump)
                && controller.CollisionController != null
                && controller.CollisionController.Grounded
                && Time.time >= _nextOneLegHopTime
                && controller.InputDisableTimer <= 0f)
            {
                // Hops are at least 0.42 s apart. Full forward input with a speed multiplier of
                // 0.6 gives a push of 2.52 forward and 1.4 up; with no input the hop goes
                // half-strength forward.
                _nextOneLegHopTime = Time.time + 0.42f;
                Vector3 local = new Vector3(SemiFunc.InputMovementX(), 0f,
                                            SemiFunc.InputMovementY());
                Vector3 dir = local.sqrMagnitude > 0.01f
                    ? controller.transform.TransformDirection(local.normalized)
                    : controller.transform.forward * 0.5f;
                float speed = RustMechanics.LegSpeedMultiplier(
                    state,
                    Plugin.Instance?.Network.LegPenalty ?? cfg.MaxLegSpeedPenalty.Value);
                controller.ForceImpulse(dir * (4.2f * speed) + Vector3.up * 1.4f);
            }
            return;
        }
        if (state.MustRollWithoutLegs)
        {
            var input = new Vector2(SemiFunc.InputMovementX(), SemiFunc.InputMovementY());
            if (input.sqrMagnitude > 0.02f && controller.InputDisableTimer <= 0f
                && !GameDirector.instance.DisableInput
                && _avatar.tumble != null && _avatar.tumble.setup)
            {
                // The tumble UI disable and tumble override are renewed on every tick with input,
                // so the forced tumble lasts while the player keeps steering.
                if (!_avatar.isTumbling) _avatar.tumble.TumbleRequest(true);
                _avatar.tumble.OverrideTumbleUIDisable(0.25f);
                _avatar.tumble.TumbleOverrideTime(0.35f);
                if (Time.time >= _nextRollImpulseTime)
                {
                    _nextRollImpulseTime = Time.time + 0.14f;
                    Transform camera = _avatar.localCamera != null
                        ? _avatar.localCamera.GetOverrideTransform() : controller.transform;
                    // Camera vectors are flattened onto the ground, so the roll direction ignores
                    // looking up or down.
                    Vector3 forward = Vector3.ProjectOnPlane(camera.forward, Vector3.up).normalized;
                    Vector3 right = Vector3.ProjectOnPlane(camera.right, Vector3.up).normalized;
                    Vector3 dir = (forward * input.y + right * input.x).normalized;
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        _avatar.tumble.TumbleForce(dir * 2.15f);
                        // The torque axis lies flat and perpendicular to the motion, for example
                        // the right axis when rolling forward.
                        Vector3 torque = Vector3.Cross(Vector3.up, dir);
                        _avatar.tumble.TumbleTorque(torque * 1.85f);
                    }
                }
            }
            else if (!_avatar.isTumbling)
                controller.CrouchOverride(0.15f);
        }
    }

    /// <summary>
    /// Rendering-only cosmetic visibility: hides the cosmetic renderers parented
    /// under detached parts and restores exactly the ones that were hidden.
    /// </summary>
    private void SyncCosmeticPartVisibility(RustState state)
    {
        PlayerCosmetics cosmetics = _avatar ? _avatar.playerCosmetics : null;
        if (cosmetics == null || cosmetics.cosmeticParents == null) return;
        foreach (PlayerCosmetics.CosmeticParent parent in cosmetics.cosmeticParents)
        {
            if (parent == null || parent.parent == null) continue;
            // Cosmetic types not listed map to null and are never hidden.
            Part? part = parent.cosmeticType switch
            {
                SemiFunc.CosmeticType.ArmLRight or
                SemiFunc.CosmeticType.MaterialHorns => Part.LeftArm,
                SemiFunc.CosmeticType.ArmRRight or
                SemiFunc.CosmeticType.MaterialForearm or
                SemiFunc.CosmeticType.MaterialIvory => Part.RightArm,
                SemiFunc.CosmeticType.LegLRight or
                SemiFunc.CosmeticType.MaterialCorset => Part.LeftLeg,
                SemiFunc.CosmeticType.LegRRight or
                SemiFunc.CosmeticType.MaterialTail => Part.RightLeg,
                SemiFunc.CosmeticType.Head or
                SemiFunc.CosmeticType.MaterialHead or
                SemiFunc.CosmeticType.MaterialEyes or
                SemiFunc.CosmeticType.MaterialEyebrows or
                SemiFunc.CosmeticType.MaterialMouth => Part.Head,
                _ => null,
            };
            if (!part.HasValue) continue;
            bool hidden = state.Detached(part.Value);
            foreach (Renderer renderer in parent.parent.GetComponentsInChildren<Renderer>(true))
            {
                // Skips objects named with the RustyBots_ prefix, or parented under one, so this
                // class never hides its own models.
                if (renderer == null || renderer.name.StartsWith("RustyBots_", StringComparison.Ordinal)
                    || (renderer.transform.parent?.name.StartsWith("RustyBots_", StringComparison.Ordinal) ?? false)) continue;
                if (hidden)
                {
                    // Only renderers that are currently enabled are recorded, so restoring never
                    // turns on something the game had disabled itself.
                    if (renderer.enabled)
                    {
                        _hiddenCosmeticRenderers[renderer] = true;
                        renderer.enabled = false;
                    }
                }
                else if (_hiddenCosmeticRenderers.Remove(renderer))
                    renderer.enabled = true;
            }
        }
        // The crown follows the head; unlike the loop above, its renderers are not filtered by the
        // RustyBots_ prefix.
        if (cosmetics.playerCrown != null)
        {
            bool hide = state.Detached(Part.Head);
            foreach (Renderer renderer in cosmetics.playerCrown.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (hide && renderer.enabled)
                {
                    _hiddenCosmeticRenderers[renderer] = true;
                    renderer.enabled = false;
                }
                else if (!hide && _hiddenCosmeticRenderers.Remove(renderer))
                    renderer.enabled = true;
            }
        }
    }

    /// <summary>
    /// Source materials are put back on their renderers before the copies are destroyed, so no
    /// renderer is left pointing at a destroyed material.
    /// </summary>
    public void Cleanup()
    {
        RestoreGrabberLight();
        if (_wasLeftArmDisabled && _avatar != null && _avatar.flashlightController != null)
            _avatar.flashlightController.hideFlashlight = _savedHideFlashlight;
        _wasLeftArmDisabled = false;
        foreach (MeshRenderer mr in _limbRenderers)
            if (mr != null) mr.enabled = true;
        foreach (MeshRenderer mr in _headRenderers)
            if (mr != null) mr.enabled = true;
        foreach (var pair in _hiddenCosmeticRenderers)
            if (pair.Key != null) pair.Key.enabled = true;
        _hiddenCosmeticRenderers.Clear();
        foreach (var pair in _slotMaterials)
        {
            if (pair.Key != null && pair.Value.SourceMaterial != null)
                pair.Key.sharedMaterial = pair.Value.SourceMaterial;
            if (pair.Value.WrapperMaterial != null) UnityEngine.Object.Destroy(pair.Value.WrapperMaterial);
        }
        _slotMaterials.Clear();
        for (int i = 0; i < _stumpCaps.Length; i++)
            if (_stumpCaps[i] != null) UnityEngine.Object.Destroy(_stumpCaps[i]);
    }
}
