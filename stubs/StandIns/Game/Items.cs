/*
 * Stand-in for the host game's grabbable objects, valuables and items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool heldByLocalPlayer;
    public Vector3 centerPoint { get; set; }
    public float deactivateTimer = -1f;

    private void Awake() { rb = GetComponent<Rigidbody>(); centerPoint = transform.position; }

    private void Update()
    {
        FollowHolder();
        centerPoint = transform.position;
        if (deactivateTimer >= 0f && (deactivateTimer -= Time.deltaTime) < 0f) gameObject.SetActive(false);
    }

    public void OverrideDeactivate(float time) => deactivateTimer = time;

    // Held by the local player: kept at grab distance in front of the player's camera.
    public void FollowHolder()
    {
        PlayerAvatar local = heldByLocalPlayer ? SemiFunc.PlayerAvatarLocal() : null;
        if (!local || !local.localCamera) return;
        Transform cam = local.localCamera.GetOverrideTransform();
        transform.position = cam.position + cam.forward * (local.physGrabber ? local.physGrabber.grabDistance : 1f);
    }

    public void DestroyPhysGrabObject()
    {
        if (PhotonNetwork.InRoom) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class StaticGrabObject : MonoBehaviour
{
    public Transform colliderTransform, uiPosition;
    public string hoverText = "";
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    private void Update()
    {
        playerGrabbing.RemoveAll(g => !g || g.grabbedStaticGrabObject != this);
        grabbed = playerGrabbing.Count > 0;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour { public bool destroyDisable; }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class NotValuableObject : MonoBehaviour { public bool hasHealth = true; }
public class PropLight : MonoBehaviour { }
public class SemiIconMaker : MonoBehaviour { }
public class ItemEquippable : MonoBehaviour { }

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
    private void Update()
    {
        inTruck = false;
        foreach (LevelPoint p in FindObjectsByType<LevelPoint>(FindObjectsSortMode.None))
            if (p.Truck && Vector3.Distance(p.transform.position, transform.position) <= LevelPoint.TruckRadius) inTruck = true;
    }
}

public static class ValuableVolume { public enum Type { Tiny, Small, Medium } }
public class Value : ScriptableObject { public float valueMin, valueMax; }
public class Durability : ScriptableObject { public float fragility, durability; }
public class PhysAttribute : ScriptableObject { public float mass; }

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public Value valuePreset;
    public Durability durabilityPreset;
    public PhysAttribute physAttributePreset;
    public int dollarValueOverride;
    public float dollarValueOriginal, dollarValueCurrent;

    private void Start()
    {
        if (dollarValueOverride > 0) dollarValueOriginal = dollarValueOverride;
        else if (valuePreset) dollarValueOriginal = Mathf.Round(UnityEngine.Random.Range(valuePreset.valueMin, valuePreset.valueMax));
        dollarValueCurrent = dollarValueOriginal;
    }
}

public class ColorPresets : ScriptableObject { }

public class Item : ScriptableObject
{
    public enum Status { Live }
    public Status status;
    public bool disabled, maxPurchase, physicalItem = true;
    public string itemName = "", description = "";
    public SemiFunc.itemType itemType;
    public SemiFunc.emojiIcon emojiIcon;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public ColorPresets colorPreset;
    public int maxAmount = 1, maxAmountInShop = 1, minPlayerCount = 1;
    public Value value;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    private static int _instances;
    public Item item;
    public int value;
    public PhotonView photonView;
    public string instanceName;
    public Sprite icon;
    public bool disableUI;

    private void Awake() => photonView = GetComponent<PhotonView>();

    private void Start()
    {
        if (item && string.IsNullOrEmpty(instanceName)) instanceName = item.name + "/" + ++_instances;
        if (StatsManager.instance && !string.IsNullOrEmpty(instanceName)) StatsManager.instance.itemsPurchased[instanceName] = 1;
        GetValue();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetValue()
    {
        if (item && item.value) value = Mathf.RoundToInt(UnityEngine.Random.Range(item.value.valueMin, item.value.valueMax));
    }

    public void GetValueRPC(int _value) => value = _value;
    public void DisableUI(bool disable) => disableUI = disable;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState, playSound, disabled;
    public int playerTogglePhotonID = -1;

    // E switches on an item the local player holds.
    private void Update()
    {
        PhysGrabObject grab = GetComponent<PhysGrabObject>();
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (grab && grab.heldByLocalPlayer && local && local.photonView && SemiFunc.InputDown(InputKey.Interact)) ToggleItem(true, local.photonView.ViewID);
    }

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled && toggle) return;
        toggleState = toggle;
        if (player >= 0) playerTogglePhotonID = player;
    }

    public void ToggleDisable(bool disable) { disabled = disable; if (disable) toggleState = false; }
}

[Serializable]
public class Sound
{
    public string name = "";
    public int timesPlayed;
    public Vector3 lastPosition;
    public Sound(string name) => this.name = name;
    public void Play(Vector3 position) { timesPlayed++; lastPosition = position; }
}

public class ItemHealthPack : MonoBehaviour
{
    public Sound soundUse = new Sound("Health Pack Use"), soundReject = new Sound("Health Pack Reject");
}
