/*
 * Stand-in game's input lines for the host game: chat, console, suggestions, levels and what the
 * player sees.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DebugCommandHandler;
using TMPro;
using UnityEngine;

namespace StandIns
{
    public static class GameLines
    {
        private static void Say(string line) => Console.Out.WriteLine(line);
        private static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        private static string F(Vector3 v) => $"({F(v.x)}, {F(v.y)}, {F(v.z)})";
        private static string F(Color c) => $"({F(c.r)}, {F(c.g)}, {F(c.b)})";

        public static void RegisterInputLines()
        {
            InputLines.Register("/", rest => ChatManager.instance.ChatSend("/" + rest));
            InputLines.Register("console", Console_);
            InputLines.Register("suggest", rest => { foreach (string s in CommandRegistry.Suggest(rest)) Say(s); });
            InputLines.Register("level", Level, true);
            InputLines.Register("hud", _ => Hud());
            InputLines.Register("avatar", Avatar);
            InputLines.Register("objects", _ => Objects());
            InputLines.Register("goto", Goto);
        }

        private static void Console_(string text)
        {
            DebugConsoleUI ui = DebugConsoleUI.instance;
            ui.enableObject.SetActive(true);
            Say("[console] " + ui.Submit(text));
            ui.enableObject.SetActive(false);
        }

        private static void Level(string rest)
        {
            RunManager.ChangeLevelType type = rest.Trim().ToLowerInvariant() switch
            {
                "menu" => RunManager.ChangeLevelType.MainMenu, "lobby" => RunManager.ChangeLevelType.LobbyMenu,
                "run" => RunManager.ChangeLevelType.RunLevel, "shop" => RunManager.ChangeLevelType.Shop,
                _ => throw new ArgumentException("level menu|lobby|run|shop")
            };
            RunManager.instance.ChangeLevel(type == RunManager.ChangeLevelType.Shop, false, type);
            for (int i = 0; i < 600 && !Ready(type); i++) Engine.Step();
            Engine.RunFrames(2); // 2/60 s > 1/50 s: at least one physics step, so the player's speed is current
            Say($"[game] level {rest.Trim().ToLowerInvariant()} ready ({Engine.SceneName})");
        }

        private static bool Ready(RunManager.ChangeLevelType type) =>
            !RunManager.instance.levelPending && RunManager.instance.levelCurrent == type && LevelGenerator.Instance && LevelGenerator.Instance.Generated
            && GameDirector.instance.currentState == GameDirector.gameState.Main && (SemiFunc.MenuLevel() || SemiFunc.PlayerAvatarLocal());

        private static void Hud()
        {
            if (!HUDCanvas.instance) { Say("[hud] no HUD"); return; }
            int shown = 0;
            foreach (SemiUI panel in HUDCanvas.instance.GetComponentsInChildren<SemiUI>())
            {
                if (panel.hidden) continue;
                string text = string.Join(" | ", panel.GetComponentsInChildren<TextMeshProUGUI>().Select(t => Regex.Replace(Regex.Replace(t.text ?? "", "<pos=[^>]*>", "  "), MenuLines.RichTags, "").Trim().Replace("\r", "").Replace("\n", " / ")).Where(t => t.Length > 0));
                Say($"[hud] {panel.name}: {text}");
                shown++;
            }
            if (shown == 0) Say("[hud] nothing shown");
        }

        private static PlayerAvatar FindPlayer(string name) =>
            GameDirector.instance.PlayerList.Concat(Engine.AllGameObjects().Select(g => g.GetComponent<PlayerAvatar>())) // also the lab's Local P2
                .FirstOrDefault(p => p && string.Equals(p.playerName, name, StringComparison.OrdinalIgnoreCase));

        private static Color ColorOf(Renderer r)
        {
            Material m = r.sharedMaterial;
            if (!m) return Color.clear;
            return m.HasProperty("_AlbedoColor") ? m.GetColor("_AlbedoColor") : m.color;
        }

        private static void Avatar(string rest)
        {
            PlayerAvatar a = rest.Trim().Length > 0 ? FindPlayer(rest.Trim()) : SemiFunc.PlayerAvatarLocal();
            if (!a && rest.Trim().Length == 0) a = PlayerRig.Local; // out of a level the local avatar waits, inactive
            if (!a) { Say("[avatar] no such player"); return; }
            Say($"[avatar] {a.playerName}{(a.isLocal ? " (local)" : "")} at {F(a.transform.position)}: health {(a.playerHealth ? a.playerHealth.health : 0)}, deadSet {a.deadSet}, disabled {a.isDisabled}, tumbling {a.isTumbling}");
            PlayerController pc = PlayerController.instance;
            string speed = pc && pc.playerAvatarScript == a ? F(pc.lastSpeedUsed) : "-";
            Say($"[avatar] speed {speed}, grabStrength {(a.physGrabber ? F(a.physGrabber.grabStrength) : "-")}");
            GameObject mesh = a.playerAvatarVisuals ? a.playerAvatarVisuals.meshParent : null;
            if (mesh)
            {
                foreach (MeshRenderer r in mesh.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (InStump(r.transform, mesh.transform)) continue;
                    Say($"[avatar] mesh {r.name} {(r.enabled ? "on" : "off")}{(r.gameObject.activeInHierarchy ? "" : " inactive")} {F(ColorOf(r))} {(r.sharedMaterial ? r.sharedMaterial.name : "-")}");
                }
                foreach (Transform t in mesh.GetComponentsInChildren<Transform>(true).Where(t => t.name.Contains("Stump")))
                    Say($"[avatar] stump {t.name} {(t.gameObject.activeInHierarchy ? "shown" : "hidden")}");
            }
            PlayerAvatarRightArm arm = a.playerAvatarVisuals ? a.playerAvatarVisuals.playerAvatarRightArm : null;
            if (arm) Say($"[avatar] claw {(arm.grabberClawParent && arm.grabberClawParent.gameObject.activeInHierarchy ? "shown" : "hidden")}, grabber light {(arm.grabberLight && arm.grabberLight.enabled ? "on" : "off")}");
            FlashlightController fc = a.flashlightController;
            if (fc) Say($"[avatar] flashlight {(fc.LightActive && fc.spotlight && fc.spotlight.enabled ? "on" : "off")}{(fc.hideFlashlight ? " (hidden)" : "")}");
        }

        private static bool InStump(Transform t, Transform root)
        {
            for (; t && t != root; t = t.parent) if (t.name.Contains("Stump")) return true;
            return false;
        }

        private static void Objects()
        {
            int n = 0;
            foreach (ValuableObject v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            { Say($"[objects] valuable \"{v.name}\" ${v.dollarValueCurrent:0} at {F(v.transform.position)}"); n++; }
            foreach (ItemAttributes i in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            { Say($"[objects] item \"{(i.item ? i.item.itemName : i.name)}\" value {i.value} at {F(i.transform.position)}"); n++; }
            foreach (StaticGrabObject g in UnityEngine.Object.FindObjectsByType<StaticGrabObject>(FindObjectsSortMode.None))
            { Say($"[objects] handle \"{g.name}\" {g.hoverText} at {F(g.transform.position)}"); n++; }
            foreach (GameObject s in Engine.RootObjects().Where(r => r.activeInHierarchy && r.name.Contains("Station") && !r.GetComponent<ItemAttributes>()))
            { Say($"[objects] station \"{s.name}\" at {F(s.transform.position)}"); n++; }
            if (n == 0) Say("[objects] none");
        }

        private static void Goto(string rest)
        {
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            if (!local) { Say("[game] no local player"); return; }
            string[] p = rest.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Vector3 target;
            if (p.Length == 3 && p.All(x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                target = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
            else
            {
                string name = rest.Trim();
                Transform t = FindPlayer(name)?.transform ?? Engine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase))?.transform
                    ?? Engine.RootObjects().FirstOrDefault(g => g.activeInHierarchy && g.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)?.transform;
                if (!t) { Say("[game] nothing called " + name); return; }
                Vector3 beside = t.position + t.right * 1f;
                target = new Vector3(beside.x, 0f, beside.z);
            }
            local.Spawn(target, local.transform.rotation, false);
            Say($"[game] you are at {F(target)}");
        }
    }
}
