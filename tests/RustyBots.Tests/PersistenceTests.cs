/*
 * Job 14: the run's sidecar save beside the game's save: rust, coat and lost parts come back with a
 * load, an older game save and a corrupt sidecar load clean, and a practice run is never saved.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RustyBots.Tests;

public class PersistenceTests
{
    /// <summary>
    /// Takes the last "Coat=..." line in the output, so when a run prints status more than once,
    /// the latest status is the one compared: in the first test that is the status printed after
    /// "save job14".
    /// </summary>
    static string Status(string output) => Regex.Matches(output, @"Coat=.*").Last().Value.Trim();
    /// <summary>
    /// The game save sits at userdata/saves/&lt;name&gt;/&lt;name&gt;.es3 under the game folder,
    /// and the sidecar sits at BepInEx/config/RustyBots/saves/&lt;name&gt;.rustybots.json.
    /// </summary>
    static string GameSave(string name) => Path.Combine(GameSession.GameDir, "userdata", "saves", name, name + ".es3");
    static string Sidecar(string name) => Path.Combine(GameSession.GameDir, "BepInEx", "config", "RustyBots", "saves", name + ".rustybots.json");

    [Fact]
    public void RustCoatAndLostPartsComeBackWithTheSave()
    {
        string saved = Status(GameSession.Run("level menu", "level run", "/rb rust 50 leftarm", "/rb sand leftleg", "/rb sever rightleg", "/rb status", "save job14", "/rb status"));
        Assert.Matches(@"L-Arm:50r/0c .*L-Leg:0r/30c R-Leg:SEVERED", saved);
        // The revision file's path is derived from both the sidecar path and the game save path,
        // and it must exist once the game has saved.
        string revision = RunPersistence.RevisionPath(Sidecar("job14"), GameSave("job14"));
        Assert.True(File.Exists(revision));
        // Repairs first, so the load below is what has to bring the 50 rust back rather than state
        // left over from before.
        Assert.DoesNotMatch(@"L-Arm:50r", Status(GameSession.Run("/rb repair", "/rb status")));
        Assert.Equal(saved, Status(GameSession.Run("level menu", "load job14", "level run", "/rb status")));
        GameSession.Run("delete job14");
        // Deleting the save must remove the game save file and also the ".revisions" folder beside
        // the sidecar path.
        Assert.False(File.Exists(GameSave("job14")) || Directory.Exists(Sidecar("job14") + ".revisions"));
    }

    [Fact]
    public void OlderGameSaveBringsItsOwnRustAndCorruptSidecarLoadsClean()
    {
        GameSession.Run("level menu", "level run", "/rb rust 20 leftarm", "save older");
        // Keeps the bytes of the first save (20 rust on the left arm) so they can be put back
        // after a second save with 40 rust.
        byte[] backup = File.ReadAllBytes(GameSave("older"));
        GameSession.Run("/rb cash 5", "/rb rust 40 leftarm", "save older");
        // With the older game save restored, the load has to pick the revision tied to that save
        // and show 20, not the later 40.
        File.WriteAllBytes(GameSave("older"), backup);
        Assert.Contains("L-Arm:20r", Status(GameSession.Run("load older", "/rb status")));
        // Writes truncated JSON into the revision that belongs to this game save, so decoding it
        // fails.
        File.WriteAllText(RunPersistence.RevisionPath(Sidecar("older"), GameSave("older")), "{\"Version\":");
        string output = GameSession.Run("load older", "/rb status");
        Assert.Contains("Failed to load RustyBots sidecar save (starting clean)", output);
        // After the failed decode the run starts clean with no rust, and the error is logged
        // instead of thrown.
        Assert.Contains("L-Arm:0r", Status(output));
        GameSession.Run("delete older");
    }

    [Fact]
    public void PracticeRunSaveIsNeverWritten()
    {
        GameSession.Run("level menu");
        bool started = false;
        // Start runs through the panel's Invoke, and its result is captured so the check below can
        // see whether the practice run began.
        RustyTestPanel.Invoke(() => started = RustyTestLab.Start());
        GameSession.Run("frames 30", "level shop");
        // The practice run's save name is read after entering the shop, and it must carry the
        // RUSTYBOTS_LAB_ prefix.
        string lab = StatsManager.instance.saveFileCurrent;
        Assert.True(started && RustyTestLab.IsActive && lab.StartsWith("RUSTYBOTS_LAB_"));
        // None of the three save locations may exist for the practice run's name.
        Assert.False(File.Exists(GameSave(lab)) || File.Exists(Sidecar(lab)) || Directory.Exists(Sidecar(lab) + ".revisions"));
        RustyTestLab.Exit();
        GameSession.Run("level menu");
    }
}
