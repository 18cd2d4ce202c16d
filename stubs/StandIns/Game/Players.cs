/*
 * Stand-in for the host game's player: avatar, visuals, controller, health, tumble, grabber, death
 * head, enemies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

public class PlayerAvatar : MonoBehaviour
{
    public string steamID = "", playerName = "";
    public bool isLocal, isDisabled, deadSet, isTumbling;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public PhotonView photonView;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerLocalCamera localCamera;
    public FlashlightController flashlightController;
    public PlayerDeathHead playerDeathHead;
    public PlayerHealth playerHealth;
    public PlayerAvatarCollision playerAvatarCollision;

    private void OnDestroy() { if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this); }

    public void Spawn(Vector3 position, Quaternion rotation, bool isTumble)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (PlayerController.instance && PlayerController.instance.playerAvatarScript == this) PlayerController.instance.velocity = Vector3.zero;
        if (tumble) tumble.velocity = tumble.angularVelocity = Vector3.zero;
    }

    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = isDisabled = true;
        if (playerHealth) playerHealth.health = 0;
        if (playerDeathHead) playerDeathHead.Trigger();
    }

    public void Revive(bool revivedByTruck) { if (deadSet) ReviveRPC(revivedByTruck); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool revivedByTruck)
    {
        if (!deadSet) return;
        Vector3 at = playerDeathHead && playerDeathHead.physGrabObject ? playerDeathHead.physGrabObject.centerPoint : transform.position;
        deadSet = isDisabled = false;
        if (playerHealth) playerHealth.health = revivedByTruck ? playerHealth.maxHealth : Mathf.Max(1, playerHealth.maxHealth / 4);
        if (playerDeathHead) { playerDeathHead.triggered = false; playerDeathHead.gameObject.SetActive(false); }
        if (playerAvatarCollision && playerAvatarCollision.Collider) playerAvatarCollision.Collider.enabled = true;
        if (PlayerController.instance && PlayerController.instance.playerAvatarScript == this && PlayerController.instance.col) PlayerController.instance.col.enabled = true;
        Spawn(new Vector3(at.x, Mathf.Max(0f, at.y - 0.25f), at.z), transform.rotation, false);
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public GameObject meshParent;
    public Transform headUpTransform;
    public bool isMenuAvatar;
    public PlayerAvatarRightArm playerAvatarRightArm;
    public ShadowCastingMode localVisibility = ShadowCastingMode.ShadowsOnly;
    public float showSelfTimer;
    public Vector3 mountPivot;

    private void Update() { if (showSelfTimer > 0f) showSelfTimer -= Time.deltaTime; }

    public bool ShowSelfCheck() => showSelfTimer > 0f;
    public void ShowSelfOverride(float time) => showSelfTimer = time;

    public void ApplyLocalVisibilityBody()
    {
        if (meshParent) foreach (Renderer r in meshParent.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = localVisibility;
    }

    public void MountOffsetOverride(Vector3 position, Quaternion rotation, Vector3 pivot)
    {
        if (!meshParent) return;
        meshParent.transform.localPosition = position;
        meshParent.transform.localRotation = rotation;
        mountPivot = pivot;
    }
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform grabberClawParent;
    public Light grabberLight;
}

public class PlayerCosmetics : MonoBehaviour
{
    [Serializable]
    public class CosmeticParent { public GameObject parent; public SemiFunc.CosmeticType cosmeticType; }
    public int[] colorsEquipped = new int[6];
    public List<CosmeticParent> cosmeticParents = new List<CosmeticParent>();
    public GameObject playerCrown;
}

public class FlashlightController : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool hideFlashlight, LightActive = true;
    public Light spotlight, halo;
    public MeshRenderer mesh, meshShadows;
    public float baseIntensity = 1.5f;

    private void Update()
    {
        LightActive = !hideFlashlight && playerAvatar && !playerAvatar.isDisabled;
        if (spotlight) { spotlight.enabled = LightActive; spotlight.intensity = baseIntensity; }
        if (halo) halo.enabled = LightActive;
        if (mesh) mesh.enabled = !hideFlashlight;
        if (meshShadows) meshShadows.enabled = !hideFlashlight;
    }
}

// The first-person camera: at eye height above the player, turning with the player but not rolling with a tumble.
public class PlayerLocalCamera : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float eyeHeight = 1.45f, yaw;
    public Transform GetOverrideTransform() => transform;

    private void LateUpdate()
    {
        Transform body = playerAvatar ? playerAvatar.transform : transform.parent;
        if (!body) return;
        if (!playerAvatar || !playerAvatar.isTumbling) yaw = body.eulerAngles.y;
        transform.SetPositionAndRotation(body.position + Vector3.up * eyeHeight, Quaternion.Euler(0f, yaw, 0f));
    }
}
public class PlayerAvatarCollision : MonoBehaviour { public Collider Collider; }
public class PlayerCollision : MonoBehaviour { public bool Grounded = true; public float fallDistance; }

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public PlayerCollision CollisionController;
    public Collider col;
    public float MoveSpeed = 3f, SprintSpeed = 5f, CrouchSpeed = 1f;
    public float InputDisableTimer, crouchOverrideTimer, lastSpeedUsed;
    public Vector3 velocity;
    public float peakHeight;

    private void Awake() => instance = this;

    public void ForceImpulse(Vector3 force) => velocity += force;
    public void CrouchOverride(float time) => crouchOverrideTimer = Mathf.Max(crouchOverrideTimer, time);

    // Walks the player from W/A/S/D; the speed is read from MoveSpeed, SprintSpeed or CrouchSpeed each step.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        InputDisableTimer = Mathf.Max(0f, InputDisableTimer - dt);
        crouchOverrideTimer = Mathf.Max(0f, crouchOverrideTimer - dt);
        float speed = Input.GetKey(KeyCode.LeftControl) || crouchOverrideTimer > 0f ? CrouchSpeed : Input.GetKey(KeyCode.LeftShift) ? SprintSpeed : MoveSpeed;
        lastSpeedUsed = speed;
        PlayerAvatar avatar = playerAvatarScript;
        if (!avatar || avatar.isDisabled || avatar.isTumbling) return;
        bool blocked = InputDisableTimer > 0f || GameDirector.instance && GameDirector.instance.DisableInput;
        Vector3 input = blocked ? Vector3.zero : Vector3.ClampMagnitude(new Vector3(SemiFunc.InputMovementX(), 0f, SemiFunc.InputMovementY()), 1f);
        Vector3 move = Quaternion.Euler(0f, transform.eulerAngles.y, 0f) * input * speed;
        if (!CollisionController.Grounded) velocity += Physics.gravity * dt;
        Vector3 pos = transform.position + (move + velocity) * dt;
        if (pos.y > 0f || velocity.y > 0f)
        {
            CollisionController.Grounded = false;
            peakHeight = Mathf.Max(peakHeight, pos.y);
        }
        else
        {
            pos.y = 0f;
            if (!CollisionController.Grounded)
            {
                CollisionController.Grounded = true;
                CollisionController.fallDistance = peakHeight;
                if (peakHeight > 3f && avatar.tumble) avatar.tumble.ImpactLanding(peakHeight, Mathf.RoundToInt((peakHeight - 2f) * 8f));
            }
            peakHeight = 0f;
            velocity = new Vector3(velocity.x, 0f, velocity.z) * Mathf.Max(0f, 1f - 12f * dt);
        }
        transform.position = pos;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float impactHurtTimer, overrideTimer, uiDisableTimer, tumbleYaw;
    public int impactHurtDamage;
    public bool setup;
    public List<Collider> colliders = new List<Collider>();
    public Vector3 velocity, angularVelocity;

    private void Start() => setup = true;

    public void TumbleRequest(bool isTumbling)
    {
        if (!playerAvatar || playerAvatar.isTumbling == isTumbling) return;
        playerAvatar.isTumbling = isTumbling;
        if (isTumbling) tumbleYaw = playerAvatar.transform.eulerAngles.y;
        else playerAvatar.transform.rotation = Quaternion.Euler(0f, tumbleYaw, 0f);
    }

    public void OverrideTumbleUIDisable(float time) => uiDisableTimer = Mathf.Max(uiDisableTimer, time);
    public void TumbleOverrideTime(float time) => overrideTimer = Mathf.Max(overrideTimer, time);
    public void TumbleForce(Vector3 force) => velocity += force;
    public void TumbleTorque(Vector3 torque) => angularVelocity += torque;

    // Rolls the tumbling body: it slides with its velocity and turns about its torque axis.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        impactHurtTimer = Mathf.Max(0f, impactHurtTimer - dt);
        overrideTimer = Mathf.Max(0f, overrideTimer - dt);
        uiDisableTimer = Mathf.Max(0f, uiDisableTimer - dt);
        if (!playerAvatar || !playerAvatar.isTumbling) { velocity = angularVelocity = Vector3.zero; return; }
        Transform t = playerAvatar.transform;
        Vector3 pos = t.position + velocity * dt;
        t.position = new Vector3(pos.x, Mathf.Max(0f, pos.y), pos.z);
        if (angularVelocity.sqrMagnitude > 1e-6f)
            t.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg * dt, angularVelocity.normalized) * t.rotation;
        velocity *= Mathf.Max(0f, 1f - 3f * dt);
        angularVelocity *= Mathf.Max(0f, 1f - 3f * dt);
        if (overrideTimer <= 0f && velocity.sqrMagnitude < 0.01f) TumbleRequest(false);
    }

    // A hard landing after a fall: the impact may hurt while impactHurtTimer runs.
    public void ImpactLanding(float fallDistance, int damage)
    {
        if (PlayerController.instance && PlayerController.instance.playerAvatarScript == playerAvatar)
            PlayerController.instance.CollisionController.fallDistance = fallDistance;
        impactHurtTimer = 0.5f;
        impactHurtDamage = damage;
        BreakImpact();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakImpact()
    {
        if (impactHurtTimer > 0f && impactHurtDamage > 0 && playerAvatar && playerAvatar.playerHealth)
            playerAvatar.playerHealth.Hurt(impactHurtDamage, true);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool playEffects, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (damage <= 0 || !playerAvatar || playerAvatar.deadSet || playerAvatar.isDisabled) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool playEffects, int enemyIndex)
    {
        if (playerAvatar && playerAvatar.isLocal) Hurt(damage, playEffects, enemyIndex);
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool triggered;
    public PhysGrabObject physGrabObject;

    // The player's head drops off as a grabbable object where the head was.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger()
    {
        triggered = true;
        Transform head = playerAvatar && playerAvatar.playerAvatarVisuals ? playerAvatar.playerAvatarVisuals.headUpTransform : null;
        if (head) transform.position = head.position;
        gameObject.SetActive(true);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public float grabStrength = 1f, grabRange = 4f, grabDistance = 1f, grabDisableTimer;
    // The camera only turns left and right, so the hold point keeps the grabbed handle's height above or below the eyes.
    private float grabHeight;
    public Vector3 physGrabPointPullerPosition;
    public StaticGrabObject grabbedStaticGrabObject;

    public bool GrabStatic(StaticGrabObject target)
    {
        if (grabDisableTimer > 0f || !target || !target.enabled) return false;
        Release();
        grabbed = true;
        grabbedStaticGrabObject = target;
        target.playerGrabbing.Add(this);
        target.grabbed = true;
        grabHeight = playerAvatar && playerAvatar.localCamera ? target.transform.position.y - playerAvatar.localCamera.GetOverrideTransform().position.y : 0f;
        PlayerAvatarRightArm arm = playerAvatar && playerAvatar.playerAvatarVisuals ? playerAvatar.playerAvatarVisuals.playerAvatarRightArm : null;
        if (arm && arm.grabberClawParent) arm.grabberClawParent.gameObject.SetActive(true);
        return true;
    }

    public void Release()
    {
        if (grabbedStaticGrabObject) grabbedStaticGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedStaticGrabObject = null;
    }

    public void OverrideGrabRelease(int photonViewId, float time)
    {
        PhotonView held = grabbedStaticGrabObject ? grabbedStaticGrabObject.GetComponent<PhotonView>() : null;
        if (!grabbed || photonViewId != -1 && (!held || held.ViewID != photonViewId)) return;
        Release();
        grabDisableTimer = Mathf.Max(grabDisableTimer, time);
    }

    public void OverrideGrabDisable(float time) => grabDisableTimer = Mathf.Max(grabDisableTimer, time);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        grabDisableTimer = Mathf.Max(0f, grabDisableTimer - Time.fixedDeltaTime);
        if (grabbed && (grabDisableTimer > 0f || !grabbedStaticGrabObject)) Release();
        if (grabbed && playerAvatar && playerAvatar.localCamera)
        {
            Transform cam = playerAvatar.localCamera.GetOverrideTransform();
            physGrabPointPullerPosition = cam.position + cam.forward * grabDistance + Vector3.up * grabHeight;
        }
        int strength = StatsManager.instance && playerAvatar ? StatsManager.instance.playerUpgradeStrength.GetValueOrDefault(playerAvatar.steamID ?? "", 0) : 0;
        grabStrength = 1f + strength * 0.2f;
    }
}

public class Enemy : MonoBehaviour { public int enemyIndex; }
public class EnemyParent : MonoBehaviour { }

// Spins in place; its hurt collider hurts whoever it touches.
public class EnemySpinny : MonoBehaviour
{
    public float spinSpeed = 90f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        transform.rotation = Quaternion.Euler(0f, spinSpeed * Time.deltaTime, 0f) * transform.rotation;
        if (TryGetComponent(out HurtCollider hurt)) hurt.HurtTouching();
    }
}

public class HurtCollider : MonoBehaviour
{
    public PlayerAvatar playerCausingHurt;
    public Enemy enemyHost;
    public int playerDamage = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        if (_player && _player.playerHealth) _player.playerHealth.Hurt(playerDamage, true, enemyHost ? enemyHost.enemyIndex : -1);
    }

    // Hurts every living player (not the one swinging it) whose body box overlaps this collider; returns how many.
    public int HurtTouching()
    {
        Collider own = GetComponent<Collider>();
        if (!own || !own.enabled || !GameDirector.instance) return 0;
        Bounds a = own.bounds;
        int hit = 0;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList.ToArray())
        {
            Collider body = p && p != playerCausingHurt && !p.deadSet && p.playerAvatarCollision ? p.playerAvatarCollision.Collider : null;
            if (!body || !body.enabled) continue;
            Bounds b = body.bounds;
            if (a.min.x > b.max.x || b.min.x > a.max.x || a.min.y > b.max.y || b.min.y > a.max.y || a.min.z > b.max.z || b.min.z > a.max.z) continue;
            PlayerHurt(p);
            hit++;
        }
        return hit;
    }
}
