/*
 * Stand-in for MenuLib (MenuLib, MenuLib.Structs): menu builders for the game's menus, control
 * factories and the confirmation popup.
 */
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        // Run by the game each time it opens that menu, with the menu's transform.
        public static readonly List<Action<Transform>> MainMenuBuilders = new List<Action<Transform>>();
        public static readonly List<Action<Transform>> LobbyMenuBuilders = new List<Action<Transform>>();
        public static readonly List<Action<Transform>> EscapeMenuBuilders = new List<Action<Transform>>();
        public static readonly List<Action<Transform>> SettingsMenuBuilders = new List<Action<Transform>>();
        public static MenuPopup OpenedPopup { get; internal set; }

        public static void AddElementToMainMenu(Action<Transform> builder) => MainMenuBuilders.Add(builder);
        public static void AddElementToLobbyMenu(Action<Transform> builder) => LobbyMenuBuilders.Add(builder);
        public static void AddElementToEscapeMenu(Action<Transform> builder) => EscapeMenuBuilders.Add(builder);
        public static void AddElementToSettingsMenu(Action<Transform> builder) => SettingsMenuBuilders.Add(builder);

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            var b = REPOElement.Create<REPOButton>(text, parent, localPosition);
            b.onClick = onClick;
            return b;
        }

        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default,
            string leftText = "ON", string rightText = "OFF", bool defaultValue = false)
        {
            var t = REPOElement.Create<REPOToggle>(text, parent, localPosition);
            t.onToggle = onToggle;
            t.leftText = leftText;
            t.rightText = rightText;
            t.state = defaultValue;
            return t;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default) =>
            REPOElement.Create<REPOLabel>(text, parent, localPosition);

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onOptionChanged, Transform parent, string[] options,
            string defaultOption, Vector2 localPosition = default, string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = default)
        {
            var s = Slider(text, description, parent, localPosition, 0f, options.Length - 1, 0, Math.Max(0, Array.IndexOf(options, defaultOption)), prefix, postfix, barBehavior);
            s.options = options;
            s.onIntChanged = onOptionChanged;
            return s;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent, Vector2 localPosition,
            float min, float max, int precision, float defaultValue, string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = default)
        {
            var s = Slider(text, description, parent, localPosition, min, max, precision, defaultValue, prefix, postfix, barBehavior);
            s.onFloatChanged = onValueChanged;
            return s;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent, Vector2 localPosition,
            int min, int max, int defaultValue, string prefix = "", string postfix = "", REPOSlider.BarBehavior barBehavior = default)
        {
            var s = Slider(text, description, parent, localPosition, min, max, 0, defaultValue, prefix, postfix, barBehavior);
            s.onIntChanged = onValueChanged;
            return s;
        }

        private static REPOSlider Slider(string text, string description, Transform parent, Vector2 localPosition, float min, float max, int precision,
            float value, string prefix, string postfix, REPOSlider.BarBehavior barBehavior)
        {
            var s = REPOElement.Create<REPOSlider>(text, parent, localPosition);
            s.description = description;
            s.min = min;
            s.max = max;
            s.precision = precision;
            s.value = Mathf.Clamp(value, min, max);
            s.prefix = prefix ?? "";
            s.postfix = postfix ?? "";
            s.barBehavior = barBehavior;
            return s;
        }

        /// <summary>
        /// The background flag and colour are ignored here and the preview is a bare element,
        /// unlike MenuLib, where they give the preview a background image and colour.
        /// </summary>
        public static REPOAvatarPreview CreateREPOAvatarPreview(Transform parent, Vector2 localPosition = default, bool backgroundImage = false,
            Color backgroundColor = default) => REPOElement.Create<REPOAvatarPreview>("", parent, localPosition);

        /// <summary>
        /// The dimmer and cached flags are ignored here, unlike MenuLib, which uses them for the
        /// page's background dimmer and for keeping the page after it closes.
        /// </summary>
        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide, bool dimmer = false,
            bool cached = false, float spacing = 0f) => REPOPopupPage.Create(headerText, presetSide, spacing);

        /// <summary>
        /// Only records the popup and its callbacks, unlike MenuLib, which shows a popup page;
        /// nothing is drawn, and the popup is answered through MenuPopup.Answer.
        /// </summary>
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked, Action onRightClicked) =>
            OpenedPopup = new MenuPopup { header = header, headerColor = headerColor, content = content, onLeftClicked = onLeftClicked, onRightClicked = onRightClicked };
    }

    // The open confirmation popup; the left button answers yes, the right one no.
    public sealed class MenuPopup
    {
        public string header, content;
        public Color headerColor;
        public Action onLeftClicked, onRightClicked;

        public void Answer(bool left)
        {
            if (MenuAPI.OpenedPopup == this) MenuAPI.OpenedPopup = null;
            (left ? onLeftClicked : onRightClicked)?.Invoke();
        }
    }
}

namespace MenuLib.Structs
{
    public struct Padding
    {
        public float left, top, right, bottom;
        public Padding(float left, float top, float right, float bottom) { this.left = left; this.top = top; this.right = right; this.bottom = bottom; }
    }
}
