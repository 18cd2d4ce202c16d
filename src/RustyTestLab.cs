/*
 * Runs a throwaway solo test session from the main menu. Start checks CanStart, then creates a
 * uniquely named save, resets progress and picks a private lobby with no random matching. It then
 * loads a run level. The remembered save name is the only shared state: IsActive and OwnsSave
 * compare against it. Exit removes the test companion, and it leaves the room only while that
 * session is still active.
 */
using System;
using Photon.Pun;

namespace RustyBots;

internal static class RustyTestLab
{
    private static string? _saveName;

    /// <summary>
    /// True only while the loaded save is the one Start created and the game is not in multiplayer.
    /// </summary>
    internal static bool IsActive =>
        _saveName != null
        && StatsManager.instance
        && StatsManager.instance.saveFileCurrent == _saveName
        && GameManager.instance && !GameManager.Multiplayer();

    internal static bool OwnsSave(string name) => _saveName != null && name == _saveName;

    internal static bool CanStart =>
        RunManager.instance && StatsManager.instance && GameManager.instance
        && MenuPageMain.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated
        && SemiFunc.IsMainMenu() && !PhotonNetwork.InRoom;

    internal static bool Start()
    {
        if (!CanStart) return false;
        // The GUID suffix gives each session its own save name, so OwnsSave matches only this
        // session's file.
        _saveName = "RUSTYBOTS_LAB_" + Guid.NewGuid().ToString("N");
        RunManager.instance.ResetProgress();
        GameManager.instance.SetGameMode(0);
        GameManager.instance.SetConnectRandom(false);
        GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Private);
        StatsManager.instance.SaveFileCreate(_saveName, true);
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
        return true;
    }

    internal static void Exit()
    {
        TestCompanion.Remove();
        if (IsActive && RunManager.instance && !SemiFunc.IsMainMenu())
        {
            RunManager.instance.LeavePhotonRoom();
        }
    }
}
