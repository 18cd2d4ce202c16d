/*
 * Stand-in for the host game's HUD and text UI: SemiUI panels, HUD canvas, chat and the debug
 * console.
 */
using System;
using System.Collections.Generic;
using DebugCommandHandler;
using TMPro;
using UnityEngine;

// A HUD panel that slides to hidePosition while hidden, with spring shake/scale, text flash and scoot offsets.
public class SemiUI : MonoBehaviour
{
    public bool animateTheEntireObject, hidden;
    public Vector2 hidePosition, showPosition, scootPosition;
    public List<GameObject> doNotDisable = new List<GameObject>();
    public TextMeshProUGUI uiText;
    public float shakeAmount, shakeFrequency, shakeTime, shakeTimer, scaleAmount, scaleFrequency, scaleTime, scaleTimer, flashTimer, scootTimer;
    public Color flashColor, textColor;
    public bool started;

    public void Hide() => hidden = true;
    public void Show() => hidden = false;
    public void SemiUISpringShakeY(float amount, float frequency, float time) { shakeAmount = amount; shakeFrequency = frequency; shakeTime = shakeTimer = time; }
    public void SemiUISpringScale(float amount, float frequency, float time) { scaleAmount = amount; scaleFrequency = frequency; scaleTime = scaleTimer = time; }
    public void SemiUIScoot(Vector2 offset, float time) { scootPosition = offset; scootTimer = time; }

    public void SemiUITextFlashColor(Color color, float time)
    {
        if (!uiText) return;
        if (flashTimer <= 0f) textColor = uiText.color;
        flashColor = color;
        flashTimer = time;
    }

    public virtual void Update()
    {
        var rt = transform as RectTransform;
        if (!rt) return;
        if (!started) { started = true; showPosition = rt.anchoredPosition; }
        float dt = Time.deltaTime;
        float shake = shakeTimer > 0f ? shakeAmount * Mathf.Sin((shakeTime - shakeTimer) * shakeFrequency * 2f * Mathf.PI) * shakeTimer / shakeTime : 0f;
        float scale = scaleTimer > 0f ? scaleAmount * Mathf.Sin((scaleTime - scaleTimer) * scaleFrequency * 2f * Mathf.PI) * scaleTimer / scaleTime : 0f;
        shakeTimer = Mathf.Max(0f, shakeTimer - dt);
        scaleTimer = Mathf.Max(0f, scaleTimer - dt);
        scootTimer = Mathf.Max(0f, scootTimer - dt);
        Vector2 target = showPosition + (hidden ? hidePosition : scootPosition) + new Vector2(0f, shake);
        rt.anchoredPosition = Vector2.Lerp(rt.anchoredPosition, target, Mathf.Clamp01(dt * 12f));
        rt.localScale = Vector3.one * (1f + scale);
        if (flashTimer > 0f && uiText)
        {
            flashTimer -= dt;
            uiText.color = flashTimer > 0f ? flashColor : textColor;
        }
    }
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    public RectTransform rect;
    private void Awake() { instance = this; rect = transform as RectTransform; }
}

public class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
    public TextMeshProUGUI uiText;
    private void Awake() => instance = this;
    private void Update()
    {
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (uiText && local && local.playerHealth) uiText.text = local.playerHealth.health.ToString();
    }
}

public class EnergyUI : MonoBehaviour
{
    public static EnergyUI instance;
    public TextMeshProUGUI uiText;
    private void Awake() => instance = this;
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public TextMeshProUGUI uiText;
    private void Awake() => instance = this;
}

public class StatsUI : MonoBehaviour
{
    public static StatsUI instance;
    public GameObject scanlineObject;
    private void Awake() => instance = this;
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<ItemAttributes> spots = new List<ItemAttributes>();
    private void Awake() => instance = this;
    public int InventorySpotsOccupied() => spots.FindAll(s => s).Count;
}

// Chat: "/name args" runs a chat command; other text is said aloud.
public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    private void Awake() => instance = this;

    public void ChatSend(string text)
    {
        text = (text ?? "").Trim();
        if (!text.StartsWith("/"))
        {
            PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
            // In this stub text that is not a command is only written to standard output; it is
            // not spoken, as the comment above the class says, and nothing is sent to other
            // players.
            Console.Out.WriteLine($"[chat] {(local ? local.playerName : "You")}: {text}");
            return;
        }
        string command = text.Substring(1).Trim();
        if (!CommandRegistry.Execute(command, false))
            Console.Out.WriteLine($"[chat] Unknown command: {command.Split(' ')[0]}");
    }
}

// The debug console: runs a console command and shows its response text.
public class DebugConsoleUI : MonoBehaviour
{
    public static DebugConsoleUI instance;
    public TextMeshProUGUI responseText;
    public GameObject enableObject;
    private void Awake() => instance = this;

    public string Submit(string text)
    {
        responseText.text = "";
        if (!CommandRegistry.Execute(text, true)) responseText.text = "Unknown command: " + (text ?? "").Trim().Split(' ')[0];
        return responseText.text;
    }
}
