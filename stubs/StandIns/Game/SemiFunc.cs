/*
 * Stand-in for the host game's SemiFunc helpers: level, role, input and currency queries.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Jump, Interact }

public static class SemiFunc
{
    public enum CosmeticType { ArmLRight, ArmRRight, LegLRight, LegRRight, Head, MaterialHorns, MaterialForearm, MaterialIvory, MaterialCorset, MaterialTail, MaterialHead, MaterialEyes, MaterialEyebrows, MaterialMouth }
    public enum itemVolume { small, medium }
    public enum itemType { healthPack, tool }
    public enum emojiIcon { Emoji_None }
    public enum itemSecretShopType { None }

    private static RunManager.ChangeLevelType? Level => RunManager.instance ? RunManager.instance.levelCurrent : null;
    public static bool IsMainMenu() => Level == RunManager.ChangeLevelType.MainMenu;
    public static bool RunIsLobbyMenu() => Level == RunManager.ChangeLevelType.LobbyMenu;
    public static bool MenuLevel() => IsMainMenu() || RunIsLobbyMenu();
    public static bool RunIsShop() => Level == RunManager.ChangeLevelType.Shop;
    public static bool RunIsLevel() => Level == RunManager.ChangeLevelType.RunLevel;

    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClient() => PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

    public static PlayerAvatar PlayerAvatarLocal() =>
        GameDirector.instance ? GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.isLocal) : null;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewId) =>
        GameDirector.instance ? GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.photonView && p.photonView.ViewID == viewId) : null;

    public static Enemy EnemyGetFromIndex(int index) =>
        Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None).FirstOrDefault(e => e.enemyIndex == index);

    /// <summary>
    /// In this stub input comes from fixed keys through Unity's legacy Input class: Space for Jump,
    /// E for any other key, and W, A, S and D for movement, so each axis gives only -1, 0 or 1.
    /// </summary>
    public static bool InputDown(InputKey key) => Input.GetKeyDown(key == InputKey.Jump ? KeyCode.Space : KeyCode.E);
    public static float InputMovementX() => (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
    public static float InputMovementY() => (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);

    public static int StatGetRunCurrency() => StatsManager.instance ? StatsManager.instance.runStats.GetValueOrDefault("currency") : 0;
    public static void StatSetRunCurrency(int value) { if (StatsManager.instance) StatsManager.instance.runStats["currency"] = value; }
}
