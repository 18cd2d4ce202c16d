/*
 * Stand-in for MenuLib's controls and popup pages (MenuLib.MonoBehaviors): GameObjects with a label
 * that can be pressed or set.
 */
using System;
using System.Globalization;
using MenuLib.Structs;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
        public RectTransform rectTransform => (RectTransform)transform;
        public string Label => labelTMP ? labelTMP.text : "";
        public virtual string ValueText => "";
        public virtual void Press() { }
        public virtual bool Set(string value) => false;

        internal static T Create<T>(string text, Transform parent, Vector2 localPosition) where T : REPOElement
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchoredPosition = localPosition;
            rt.sizeDelta = new Vector2(250f, 30f);
            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            T e = go.AddComponent<T>();
            e.labelTMP = label.AddComponent<TextMeshProUGUI>();
            e.labelTMP.text = text;
            return e;
        }
    }

    public sealed class REPOButton : REPOElement
    {
        public Action onClick;
        public override void Press() => onClick?.Invoke();
    }

    public sealed class REPOLabel : REPOElement { }

    public sealed class REPOToggle : REPOElement
    {
        public Action<bool> onToggle;
        public string leftText, rightText;
        public bool state;
        public override string ValueText => state ? leftText : rightText;
        public override void Press() => Apply(!state);

        public override bool Set(string value)
        {
            value = value.Trim();
            bool on = Is(value, "on") || Is(value, "true") || Is(value, leftText), off = Is(value, "off") || Is(value, "false") || Is(value, rightText);
            if (on == off) return false;
            Apply(on);
            return true;
        }

        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        private void Apply(bool value) { state = value; onToggle?.Invoke(value); }
    }

    // An option slider (options set) or a number slider from min to max at the given decimal precision.
    public sealed class REPOSlider : REPOElement
    {
        public enum BarBehavior { UpdateWithValue }
        public string description, prefix = "", postfix = "";
        public string[] options;
        public float value, min, max;
        public int precision;
        public BarBehavior barBehavior;
        public Action<int> onIntChanged;
        public Action<float> onFloatChanged;

        public override string ValueText => options != null ? options[(int)value] : prefix + value.ToString("F" + precision, CultureInfo.InvariantCulture) + postfix;

        public override bool Set(string text)
        {
            text = text.Trim();
            float v;
            if (options != null)
            {
                int i = Array.FindIndex(options, o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase));
                if (i < 0 && !(int.TryParse(text, out i) && i >= 0 && i < options.Length)) return false;
                v = i;
            }
            else
            {
                if (prefix.Length > 0 && text.StartsWith(prefix)) text = text.Substring(prefix.Length);
                if (postfix.Trim().Length > 0 && text.EndsWith(postfix.Trim())) text = text.Substring(0, text.Length - postfix.Trim().Length);
                if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
                v = (float)Math.Round(Mathf.Clamp(v, min, max), precision);
            }
            value = v;
            if (onFloatChanged != null) onFloatChanged(v);
            else onIntChanged?.Invoke(Mathf.RoundToInt(v));
            return true;
        }
    }

    public sealed class REPOAvatarPreview : REPOElement
    {
        public Vector2 previewSize = new Vector2(184f, 345f);
    }

    // A popup page: a header, a scroll view stacking its elements top-down, and elements placed outside it.
    public sealed class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }
        public MenuPage menuPage;
        public Padding maskPadding;
        public Func<bool> onEscapePressed;
        public TextMeshProUGUI headerTMP;
        public RectTransform scrollView;
        public PresetSide side;
        public float spacing, scrollHeight;

        internal static REPOPopupPage Create(string header, PresetSide side, float spacing)
        {
            var go = new GameObject("Popup Page - " + header, typeof(RectTransform));
            go.SetActive(false);
            if (MenuManager.instance) go.transform.SetParent(MenuManager.instance.transform, false);
            var page = go.AddComponent<REPOPopupPage>();
            page.menuPage = go.AddComponent<MenuPage>();
            page.side = side;
            page.spacing = spacing;
            var head = new GameObject("Header", typeof(RectTransform));
            head.transform.SetParent(go.transform, false);
            page.headerTMP = head.AddComponent<TextMeshProUGUI>();
            page.headerTMP.text = header;
            var scroll = new GameObject("Scroll View", typeof(RectTransform));
            scroll.transform.SetParent(go.transform, false);
            page.scrollView = (RectTransform)scroll.transform;
            return page;
        }

        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f)
        {
            RectTransform rt = builder?.Invoke(scrollView);
            if (!rt) return;
            scrollHeight += topPadding;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -scrollHeight);
            scrollHeight += rt.rect.height + bottomPadding + spacing;
        }

        public void AddElement(Action<Transform> builder) => builder?.Invoke(transform);

        public void OpenPage(bool openOnTop)
        {
            gameObject.SetActive(true);
            MenuManager mm = MenuManager.instance;
            if (!mm) return;
            if (openOnTop) mm.PageAddOnTop(menuPage);
            else mm.PageOpen(menuPage);
        }

        /// <summary>
        /// The flag is ignored here, unlike MenuLib, which also closes the pages added on top of
        /// this one when it is true.
        /// </summary>
        public void ClosePage(bool closePagesAddedOnTop)
        {
            if (MenuManager.instance && menuPage) MenuManager.instance.PageClose(menuPage);
            else Destroy(gameObject);
        }
    }
}
