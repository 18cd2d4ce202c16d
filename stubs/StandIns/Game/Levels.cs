/*
 * Stand-in for the host game's run flow and level objects: managers, level generator, extraction,
 * truck, shop.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using StandIns;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { RunLevel, Shop, LobbyMenu, MainMenu }
    public static readonly Dictionary<ChangeLevelType, string> SceneNames = new Dictionary<ChangeLevelType, string>
    {
        [ChangeLevelType.RunLevel] = "Level - Factory", [ChangeLevelType.Shop] = "Level - Shop",
        [ChangeLevelType.LobbyMenu] = "Lobby Menu", [ChangeLevelType.MainMenu] = "Main Menu"
    };
    public static RunManager instance;
    public int levelsCompleted;
    public bool levelIsShop, levelPending;
    public ChangeLevelType levelCurrent = ChangeLevelType.MainMenu, levelNext;

    private void Awake() => instance = this;

    private void Update() { if (levelPending) { levelPending = false; LoadLevel(levelNext); } }

    // The level changes on the next frame, as a scene load does.
    public void ChangeLevel(bool completedLevel, bool levelFailed, ChangeLevelType changeLevelType)
    {
        if (completedLevel && levelCurrent == ChangeLevelType.RunLevel && changeLevelType != ChangeLevelType.RunLevel)
        { levelsCompleted++; if (StatsManager.instance) StatsManager.instance.SaveGame(StatsManager.instance.saveFileCurrent); }
        levelNext = changeLevelType;
        levelPending = true;
    }

    public void LoadLevel(ChangeLevelType level)
    {
        levelCurrent = level;
        levelIsShop = level == ChangeLevelType.Shop;
        if (MenuManager.instance) MenuManager.instance.PageCloseAll();
        if (level == ChangeLevelType.MainMenu && StatsManager.instance) StatsManager.instance.saveFileCurrent = ""; // no save is open at the main menu
        Engine.LoadScene(SceneNames[level]);
        GameWorld.BuildLevel(level);
    }

    public void ResetProgress()
    {
        levelsCompleted = 0;
        if (StatsManager.instance) StatsManager.instance.ResetAllStats();
    }

    public void LeavePhotonRoom()
    {
        PhotonRoom.Leave();
        ChangeLevel(false, false, ChangeLevelType.MainMenu);
    }
}

public class GameManager : MonoBehaviour
{
    public enum LobbyTypes { Private }
    public static GameManager instance;
    public int gameMode;
    public bool connectRandom;
    public LobbyTypes lobbyType;
    private void Awake() => instance = this;
    public static bool Multiplayer() => PhotonNetwork.InRoom;
    public void SetGameMode(int mode) => gameMode = mode;
    public void SetConnectRandom(bool random) => connectRandom = random;
    public void SetLobbyType(LobbyTypes type) => lobbyType = type;
}

// Camera shake: strength fades from full at distMin to none at distMax from the local player.
public class CameraShake
{
    public float strength, timer;
    public void ShakeDistance(float strength, float distMin, float distMax, Vector3 position, float time)
    {
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        float d = local ? Vector3.Distance(local.transform.position, position) : distMax;
        this.strength = Mathf.Max(this.strength, strength * (1f - Mathf.InverseLerp(distMin, distMax, d)));
        timer = Mathf.Max(timer, time);
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState = gameState.Load;
    public bool DisableInput;
    public CameraShake CameraImpact = new CameraShake();

    private void Awake() => instance = this;
    private void Update()
    {
        PlayerList.RemoveAll(p => !p);
        if ((CameraImpact.timer -= Time.deltaTime) <= 0f) CameraImpact.strength = CameraImpact.timer = 0f;
    }
}

// One per level: the level is generated a few frames after the scene loads.
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public int framesLeft = 2;
    public RunManager.ChangeLevelType level;

    private void Awake() => Instance = this;

    private void Update()
    {
        if (Generated || --framesLeft > 0) return;
        GameWorld.Populate(level);
        Generated = true;
        if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Main;
    }
}

public class LevelPoint : MonoBehaviour { public const float TruckRadius = 3f; public bool Truck; }

public class ExtractionPoint : MonoBehaviour
{
    public const float Radius = 2.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        if (!RoundDirector.instance) return;
        foreach (GameObject haul in RoundDirector.instance.dollarHaulList.ToArray())
        {
            if (!haul) continue;
            if (haul.TryGetComponent(out PhysGrabObject grab)) grab.DestroyPhysGrabObject();
            else Destroy(haul);
        }
        RoundDirector.instance.dollarHaulList.Clear();
    }
}

// Keeps the haul: the valuables lying in an extraction point.
public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool allExtractionPointsCompleted;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    private void Awake() => instance = this;

    private void Update()
    {
        ExtractionPoint[] points = FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
        dollarHaulList = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Where(v => points.Any(p => Vector3.Distance(p.transform.position, v.transform.position) <= ExtractionPoint.Radius))
            .Select(v => v.gameObject).ToList();
    }
}

public class TruckHealer : MonoBehaviour
{
    public enum State { Closed, Open }
    public static TruckHealer instance;
    public State currentState = State.Closed;
    private void Awake() => instance = this;
    // The truck opens to heal once every extraction point is done.
    private void Update() { if (RoundDirector.instance && RoundDirector.instance.allExtractionPointsCompleted) currentState = State.Open; }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public int totalCurrency;
    public Transform extractionPoint;
    private void Awake() => instance = this;
    private void Start() => totalCurrency = SemiFunc.StatGetRunCurrency();
}

public class CosmeticShopMachine : MonoBehaviour
{
    public static CosmeticShopMachine instance;
    private void Awake() => instance = this;
}

public class MetaManager : MonoBehaviour
{
    public class PlayerColor { public Color color; public PlayerColor(Color c) => color = c; }
    public static MetaManager instance;
    public List<PlayerColor> colors = new List<PlayerColor>
    {
        new PlayerColor(new Color(0.88f, 0.58f, 0.14f)), new PlayerColor(new Color(0.2f, 0.55f, 0.9f)),
        new PlayerColor(new Color(0.35f, 0.8f, 0.3f)), new PlayerColor(new Color(0.85f, 0.25f, 0.3f))
    };
    private void Awake() => instance = this;
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    public List<Photon.Realtime.Player> playersJoined = new List<Photon.Realtime.Player>();
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) { if (newPlayer != null) playersJoined.Add(newPlayer); }
}

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Vector3 overridePosition;
    public float overrideTimer;
    private void Awake() => instance = this;
    public void OverridePosition(Vector3 position, float time) { overridePosition = position; overrideTimer = time; transform.position = position; }
    private void Update() => overrideTimer = Mathf.Max(0f, overrideTimer - Time.deltaTime);
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public Vector3 aimTarget;
    public GameObject aimObject;
    public float aimTimer;
    public int aimPriority;
    private void Awake() => Instance = this;
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        aimTarget = position; aimTimer = time; aimObject = obj; aimPriority = priority;
        if (position != transform.position) transform.rotation = Quaternion.LookRotation(position - transform.position);
    }
    private void Update() => aimTimer = Mathf.Max(0f, aimTimer - Time.deltaTime);
}
