/*
 * Stand-in for the host game's StatsManager: team currency ($K), upgrades and the .es3 save files.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public static readonly string[] UpgradeNames = { "playerUpgradeStrength", "playerUpgradeRange", "playerUpgradeLaunch", "playerUpgradeStamina", "playerUpgradeSpeed" };

    public Dictionary<string, int> runStats = new Dictionary<string, int> { ["currency"] = 0 };
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>(), playerUpgradeRange = new Dictionary<string, int>(),
        playerUpgradeLaunch = new Dictionary<string, int>(), playerUpgradeStamina = new Dictionary<string, int>(), playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public string saveFileCurrent = "";

    private void Awake() => instance = this;

    private Dictionary<string, int> Upgrade(string name) => name switch
    {
        "playerUpgradeStrength" => playerUpgradeStrength, "playerUpgradeRange" => playerUpgradeRange, "playerUpgradeLaunch" => playerUpgradeLaunch,
        "playerUpgradeStamina" => playerUpgradeStamina, _ => playerUpgradeSpeed
    };

    public Dictionary<string, int> FetchPlayerUpgrades(string steamId)
    {
        var result = new Dictionary<string, int>();
        foreach (string n in UpgradeNames) result[n] = Upgrade(n).GetValueOrDefault(steamId ?? "", 0);
        return result;
    }

    public void ItemRemove(string instanceName) => itemsPurchased.Remove(instanceName ?? "");

    public void SaveFileCreate(string name, bool newRun)
    {
        saveFileCurrent = name;
        if (newRun) ResetAllStats();
        SaveGame(name);
    }

    public static string SavePath(string name) => Path.Combine(Application.persistentDataPath, "saves", name, name + ".es3");

    private class SaveData
    {
        public Dictionary<string, int> runStats, itemsPurchased;
        public int levelsCompleted;
        public Dictionary<string, Dictionary<string, int>> upgrades = new Dictionary<string, Dictionary<string, int>>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return;
        var data = new SaveData { runStats = runStats, itemsPurchased = itemsPurchased, levelsCompleted = RunManager.instance ? RunManager.instance.levelsCompleted : 0 };
        foreach (string n in UpgradeNames) data.upgrades[n] = Upgrade(n);
        string path = SavePath(fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // In this stub the file keeps the .es3 path but holds indented JSON written by
        // Newtonsoft.Json.
        File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        string path = SavePath(fileName);
        if (!File.Exists(path)) return;
        var data = JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(path));
        saveFileCurrent = fileName;
        runStats = data.runStats ?? new Dictionary<string, int> { ["currency"] = 0 };
        itemsPurchased = data.itemsPurchased ?? new Dictionary<string, int>();
        if (RunManager.instance) RunManager.instance.levelsCompleted = data.levelsCompleted;
        foreach (string n in UpgradeNames)
        {
            Dictionary<string, int> target = Upgrade(n);
            target.Clear();
            if (data.upgrades.TryGetValue(n, out var saved)) foreach (var kv in saved) target[kv.Key] = kv.Value;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
        string dir = Path.GetDirectoryName(SavePath(saveFileName));
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        if (saveFileCurrent == saveFileName) saveFileCurrent = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        runStats = new Dictionary<string, int> { ["currency"] = 0 };
        itemsPurchased.Clear();
        foreach (string n in UpgradeNames) Upgrade(n).Clear();
        if (RunManager.instance) RunManager.instance.levelsCompleted = 0;
    }
}
