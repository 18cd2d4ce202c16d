/*
 * Keeps one locally driven practice companion in static state while the test lab is active. Spawn
 * builds an inactive PlayerAvatar under a new root that holds cloned body meshes and a
 * CharacterController. Tick must then run every frame to read keys, move it, fire sanding or
 * ripping at the local player, and apply its anatomy. Its rust state lives in the network layer
 * under a fixed id: Spawn repairs it, SetDead restores it on revive, and Remove deletes it. Remove
 * runs on any spawn failure and whenever the lab turns off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RustyBots;

internal static class TestCompanion
{
  private const string Id = "rustybots-local-p2";
  private static PlayerAvatar? _avatar;
  private static GameObject? _visual;
  private static AvatarAnatomy? _anatomy;
  private static CharacterController? _controller;
  private static Camera? _camera;
  private static float _verticalSpeed;
  private static float _nextAction;

  internal static PlayerAvatar? Avatar => _avatar;
  internal static int Health { get; private set; }
  internal static Part SelectedPart { get; private set; }

  /// <summary>
  /// Unity's bool check on a destroyed object is false, so a stale reference never matches.
  /// </summary>
  internal static bool Is(PlayerAvatar avatar) => _avatar && avatar == _avatar;

  /// <summary>
  /// Adds the companion after the given players only while the lab is active and it exists, so
  /// player loops also reach it.
  /// </summary>
  internal static IEnumerable<PlayerAvatar> WithLivePlayers(IEnumerable<PlayerAvatar> players)
  {
    foreach (var player in players) yield return player;
    if (RustyTestLab.IsActive && _avatar) yield return _avatar;
  }

  /// <summary>
  /// Returns false without building anything if there is no plugin, the lab is off, the local
  /// player lacks visuals, or a companion already exists.
  /// </summary>
  internal static bool Spawn(PlayerAvatar local)
  {
    var plugin = Plugin.Instance;
    if (plugin == null || !RustyTestLab.IsActive || !local || _avatar ||
      !local.playerAvatarVisuals || !local.playerAvatarVisuals.meshParent) return false;
    try
    {
      _visual = new GameObject("RustyBots Local P2");
      var playerLayer = LayerMask.NameToLayer("Player");
      if (playerLayer >= 0) _visual.layer = playerLayer;
      var avatarObject = new GameObject("RustyBots Local P2 Avatar");
      // Components added while this object is inactive do not get Awake until it is activated.
      avatarObject.SetActive(false);
      avatarObject.transform.SetParent(_visual.transform, false);
      _avatar = avatarObject.AddComponent<PlayerAvatar>();
      _avatar.steamID = Id;
      _avatar.playerName = "Local P2";
      _avatar.playerAvatarVisuals = avatarObject.AddComponent<PlayerAvatarVisuals>();
      _avatar.playerAvatarVisuals.playerAvatar = _avatar;
      _avatar.playerAvatarVisuals.isMenuAvatar = true;
      _avatar.playerAvatarVisuals.meshParent = _visual;
      // Places it 1.65 units to the local player's right and 0.12 up, facing the same way.
      var position = local.transform.position + local.transform.right * 1.65f + Vector3.up * 0.12f;
      _visual.transform.SetPositionAndRotation(position, local.transform.rotation);
      // Copying fails unless an active upper torso and an active head top were cloned, and then
      // everything built so far is torn down.
      if (!CopyVisualRig(local, plugin.GetOrCreateAnatomy(local), _avatar.playerAvatarVisuals, _visual.transform))
      {
        Remove();
        return false;
      }
      _controller = _visual.AddComponent<CharacterController>();
      _controller.height = 1.5f;
      _controller.radius = 0.27f;
      // With a height of 1.5 and a center at 0.76, the capsule's bottom sits 0.01 above the root.
      _controller.center = new Vector3(0f, 0.76f, 0f);
      _controller.stepOffset = 0.2f;
      _controller.detectCollisions = true;
      _anatomy = new AvatarAnatomy(_avatar);
      // A new companion always starts with its shared rust state fully repaired.
      plugin.Network.GetOrCreateState(Id).RepairAll();
      Health = 100;
      SelectedPart = Part.RightArm;
      _nextAction = 0f;
      _verticalSpeed = 0f;
      return true;
    }
    catch
    {
      // Clears the partly built companion before rethrowing, so a later Spawn is not blocked by a
      // leftover _avatar.
      Remove();
      throw;
    }
  }

  /// <summary>
  /// Clones each body mesh once by name, so the first found wins. Clones keep the same pose
  /// relative to the local player, use unrusted materials, and take world scale as local scale.
  /// </summary>
  private static bool CopyVisualRig(PlayerAvatar local, AvatarAnatomy sourceAnatomy, PlayerAvatarVisuals companionVisuals, Transform targetRoot)
  {
    var sourceRoot = local.playerAvatarVisuals.meshParent.transform;
    var copied = new HashSet<string>(StringComparer.Ordinal);
    bool torsoCopied = false;
    foreach (var renderer in sourceRoot.GetComponentsInChildren<MeshRenderer>(true))
    {
      if (!renderer || !IsBodyMesh(renderer.name) ||
        !renderer.TryGetComponent<MeshFilter>(out var sourceFilter) || !sourceFilter.sharedMesh ||
        !copied.Add(renderer.name)) continue;
      var clone = new GameObject(renderer.name);
      clone.transform.SetParent(targetRoot, false);
      clone.transform.localPosition = local.transform.InverseTransformPoint(renderer.transform.position);
      clone.transform.localRotation = Quaternion.Inverse(local.transform.rotation) * renderer.transform.rotation;
      clone.transform.localScale = renderer.transform.lossyScale;
      clone.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
      clone.AddComponent<MeshRenderer>().sharedMaterials = sourceAnatomy.GetUnrustedMaterials(renderer);
      // A clone is active only if every node from the renderer up to, but not including, the root
      // is active itself.
      bool active = IsBranchActive(renderer.transform, sourceRoot);
      clone.SetActive(active);
      if (AvatarAnatomy.IsUpperTorsoMesh(renderer.name) && active) torsoCopied = true;
      if (renderer.name == "mesh_head_top") companionVisuals.headUpTransform = clone.transform;
    }
    return torsoCopied && companionVisuals.headUpTransform && companionVisuals.headUpTransform.gameObject.activeSelf;
  }

  /// <summary>
  /// The root must be an ancestor of node, which holds for renderers found under it.
  /// </summary>
  private static bool IsBranchActive(Transform node, Transform root)
  {
    for (var cursor = node; cursor != root; cursor = cursor.parent)
      if (!cursor.gameObject.activeSelf) return false;
    return true;
  }

  private static bool IsBodyMesh(string name) => AvatarAnatomy.IsUpperTorsoMesh(name) || name is "mesh_arm_l" or
    "mesh_arm_r" or "mesh_leg_l" or "mesh_leg_r" or "mesh_eye_l" or "mesh_eye_r" or "mesh_body_bot" or
    "mesh_head_top" or "mesh_head_bot_sphere" or "mesh_head_bot_flat" or "mesh_pupil_l" or "mesh_pupil_r";

  /// <summary>
  /// Only the companion has an anatomy here, so any other avatar gets null.
  /// </summary>
  internal static AvatarAnatomy? GetAnatomy(PlayerAvatar avatar) => Is(avatar) ? _anatomy : null;

  internal static void SetDead(bool dead)
  {
    if (!_avatar) return;
    _avatar.deadSet = dead;
    _avatar.isDisabled = dead;
    Health = dead ? 0 : 100;
    // On revive, health resets to 100 and the head is restored in the shared state.
    if (!dead) Plugin.Instance?.Network.GetOrCreateState(Id).RestoreHeadOnRevive();
  }

  internal static void Damage(int damage)
  {
    // Dead companions ignore damage. Health clamps at zero: 30 health minus 45 damage gives 0,
    // which kills it.
    if (!_avatar || _avatar.deadSet) return;
    Health = Mathf.Max(0, Health - damage);
    if (Health == 0) SetDead(true);
  }

  internal static void ToggleCamera()
  {
    if (!_avatar || !_visual) return;
    if (_camera)
    {
      UnityEngine.Object.Destroy(_camera.gameObject);
      _camera = null;
      return;
    }
    _camera = new GameObject("RustyBots Local P2 Camera").AddComponent<Camera>();
    if (Camera.main) _camera.CopyFrom(Camera.main);
    _camera.targetTexture = null;
    // This is a picture-in-picture view spanning 0.69–0.99 of the screen's width and 0.66–0.97 of
    // its height. Depth 30 draws it over lower-depth cameras.
    _camera.rect = new Rect(0.69f, 0.66f, 0.3f, 0.31f);
    _camera.depth = 30f;
    _camera.nearClipPlane = 0.05f;
    _camera.enabled = true;
    UpdateCamera();
  }

  internal static void Tick(bool panelOpen)
  {
    if (!_avatar || !_visual || !_controller) return;
    // Turning the lab off removes the companion on its next tick.
    if (!RustyTestLab.IsActive || Plugin.Instance == null) { Remove(); return; }
    var state = Plugin.Instance.Network.GetOrCreateState(Id);
    if (!panelOpen && !_avatar.deadSet)
    {
      var wanted = new Vector3((Input.GetKey(KeyCode.L) ? 1f : 0f) - (Input.GetKey(KeyCode.J) ? 1f : 0f),
        0f, (Input.GetKey(KeyCode.I) ? 1f : 0f) - (Input.GetKey(KeyCode.K) ? 1f : 0f));
      // Moves with IJKL. Normalizing makes diagonals as fast as straight moves.
      var direction = wanted.normalized;
      // Two legs give 3, one leg gives 0.65, and any other count, including zero, gives 0.8.
      var speed = state.AttachedLegCount switch { 1 => 0.65f, 2 => 3f, _ => 0.8f };
      speed *= RustMechanics.LegSpeedMultiplier(state, Plugin.Instance.Network.LegPenalty);
      if (direction.sqrMagnitude > 0f) _visual.transform.rotation = Quaternion.LookRotation(direction);
      // When grounded, U jumps at 3 only with a leg attached. Otherwise a small downward speed
      // keeps the controller pressed to the ground.
      if (_controller.isGrounded) _verticalSpeed = Input.GetKeyDown(KeyCode.U) && state.AttachedLegCount > 0 ? 3f : -0.5f;
      else _verticalSpeed += Physics.gravity.y * Time.deltaTime;
      _controller.Move((direction * speed + Vector3.up * _verticalSpeed) * Time.deltaTime);
      TickActions(state);
    }
    // Anatomy and camera still update while the panel is open or the companion is dead.
    _anatomy?.ApplyTick(state, Plugin.Instance.ConfigData);
    UpdateCamera();
  }

  private static void TickActions(RustState state)
  {
    // O cycles through the five parts, and Head wraps back to LeftArm.
    if (Input.GetKeyDown(KeyCode.O)) SelectedPart = (Part)(((int)SelectedPart + 1) % PartInfo.Count);
    var sand = Input.GetKeyDown(KeyCode.P);
    var rip = Input.GetKeyDown(KeyCode.Y);
    if ((!sand && !rip) || Time.unscaledTime < _nextAction || !state.CanUseGrabber ||
      !RunManager.instance || !SemiFunc.RunIsLevel()) return;
    // The 0.6-second unscaled cooldown starts before the target and range checks, so a failed
    // attempt still waits.
    _nextAction = Time.unscaledTime + 0.6f;
    var target = SemiFunc.PlayerAvatarLocal();
    var plugin = Plugin.Instance;
    if (!target || target.deadSet || target.isDisabled || plugin == null || !_avatar) return;
    var position = plugin.GetPartWorldPosition(target, SelectedPart);
    if (Vector3.Distance(_avatar.transform.position, position) > 2.6f) { plugin.ShowLocalNotice("Local P2 is out of range."); return; }
    // P sands and Y rips. If both are pressed, sanding wins.
    if (sand) plugin.Network.ApplySandpaperOnHost(_avatar, target, SelectedPart, position);
    else plugin.Network.TryCoopRipPartOnHost(_avatar, target, SelectedPart, position, plugin.GetPartWorldRotation(target, SelectedPart));
  }

  private static void UpdateCamera()
  {
    if (!_camera || !_visual) return;
    var head = _visual.transform.position + Vector3.up * 0.8f;
    // The camera sits 0.9 up and 2.4 behind a pivot 0.8 above the root, about 2.56 away.
    var desired = Vector3.up * 0.9f - _visual.transform.forward * 2.4f;
    var cameraPosition = head + desired;
    if (Physics.Raycast(head, desired.normalized, out var hit, desired.magnitude, LayerMask.GetMask("Default")))
      cameraPosition = head + desired.normalized * Mathf.Max(0.12f, hit.distance - 0.12f);
    _camera.transform.SetPositionAndRotation(cameraPosition, Quaternion.LookRotation(head - cameraPosition));
  }

  internal static void Remove()
  {
    // Anatomy cleanup runs before the objects are destroyed. Each step skips pieces that are
    // missing, so this also handles a partly built companion.
    _anatomy?.Cleanup();
    if (_camera) UnityEngine.Object.Destroy(_camera.gameObject);
    // Destroying the root also destroys the child avatar object.
    if (_visual) UnityEngine.Object.Destroy(_visual);
    _camera = null; _visual = null; _avatar = null; _anatomy = null; _controller = null;
    Plugin.Instance?.Network?.RemovePracticeState(Id);
  }
}
