/*
 * Stand-in game's input lines for the menus: print the open pages, press a button, set a toggle or
 * slider, answer the popup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace StandIns
{
    public static class MenuLines
    {
        private static void Say(string line) => Console.Out.WriteLine(line);
        // The rich-text tags the plug-in writes; TextMeshPro shows any other text in angle brackets as it is.
        internal const string RichTags = "</?(color|b|pos)(=[^>]*)?>";
        private static string Plain(string s) => Regex.Replace(s ?? "", RichTags, "").Replace("\r", "").Replace("\n", " / ").Trim();

        public static void RegisterInputLines()
        {
            InputLines.Register("menu", _ => Menu());
            InputLines.Register("click", Click);
            InputLines.Register("set", Set);
            InputLines.Register("popup", rest =>
            {
                MenuPopup popup = MenuAPI.OpenedPopup;
                string answer = rest.Trim().ToLowerInvariant();
                if (answer != "yes" && answer != "no") throw new ArgumentException("popup yes|no");
                if (popup == null) { Say("[menu] no popup is open"); return; }
                popup.Answer(answer == "yes");
                Say($"[menu] popup \"{Plain(popup.header)}\" answered {answer}");
            });
        }

        // Open pages, the topmost first: pages added on top, the current page, then the pages under it.
        private static List<MenuPage> OpenPages()
        {
            MenuManager mm = MenuManager.instance;
            if (!mm) return new List<MenuPage>();
            var pages = new List<MenuPage>(Enumerable.Reverse(mm.addedPagesOnTop));
            pages.Add(mm.currentMenuPage);
            pages.AddRange(Enumerable.Reverse(mm.allPages));
            return pages.Where(p => p && p.gameObject.activeInHierarchy && p.currentPageState != MenuPage.PageState.Closed).Distinct().ToList();
        }

        // A control: a MenuLib element, or one of the game's own buttons.
        private static IEnumerable<Component> Controls(MenuPage page) =>
            page.GetComponentsInChildren<Component>().Where(c => c is REPOElement || c is MenuButton);

        private static bool Clickable(Component c) => c is REPOButton || c is REPOToggle || c is MenuButton;
        private static string Label(Component c) => Plain(c is REPOElement e ? e.Label : ((MenuButton)c).buttonText);

        private static void Menu()
        {
            List<MenuPage> pages = OpenPages();
            if (pages.Count == 0) Say("[menu] no menu open");
            // Controls sharing a label are numbered in the order `click label #n` counts them.
            var nth = new Dictionary<Component, int>();
            foreach (var g in pages.SelectMany(Controls).Where(Clickable).GroupBy(Label).Where(g => g.Count() > 1))
                foreach (var (c, i) in g.Select((c, i) => (c, i))) nth[c] = i + 1;
            foreach (MenuPage page in Enumerable.Reverse(pages))
            {
                var popupPage = page.GetComponent<REPOPopupPage>();
                string header = popupPage ? Plain(popupPage.headerTMP.text) : page.menuHeader;
                Say($"[menu] page \"{header}\"{(page == MenuManager.instance.currentMenuPage ? " (current)" : "")}{(page.currentPageState == MenuPage.PageState.Inactive ? " (inactive)" : "")}");
                foreach (Component c in Controls(page))
                {
                    string kind = c switch { REPOButton _ => "button", MenuButton _ => "button", REPOToggle _ => "toggle", REPOSlider _ => "slider", REPOLabel _ => "label", _ => "preview" };
                    string value = c is REPOElement e && e.ValueText.Length > 0 ? " = " + e.ValueText : "";
                    Vector2 at = page.transform.InverseTransformPoint(c.transform.position);
                    string where = popupPage ? "" : string.Format(CultureInfo.InvariantCulture, " at ({0:0}, {1:0})", at.x, at.y);
                    string label = Label(c).Length > 0 ? $" \"{Label(c)}\"" : "";
                    Say($"[menu]   {kind}{label}{(nth.TryGetValue(c, out int n) ? " #" + n : "")}{value}{where}");
                }
            }
            foreach (Camera cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled && !c.CompareTag("MainCamera")))
                Say(string.Format(CultureInfo.InvariantCulture, "[menu] camera view \"{0}\" over the screen at ({1:0.00}, {2:0.00}) size ({3:0.00}, {4:0.00})", cam.name, cam.rect.x, cam.rect.y, cam.rect.width, cam.rect.height));
            if (MenuAPI.OpenedPopup != null) Say($"[menu] popup \"{Plain(MenuAPI.OpenedPopup.header)}\": {Plain(MenuAPI.OpenedPopup.content)} [yes|no]");
        }

        // `label` or `label #n` (the n-th control with that label); an exact label wins over one that contains the text.
        private static Component Find(string text, Func<Component, bool> fits)
        {
            int n = 1;
            Match m = Regex.Match(text, @"^(.*?)\s+#(\d+)$");
            if (m.Success) { text = m.Groups[1].Value; n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); }
            text = text.Trim();
            List<Component> all = OpenPages().SelectMany(Controls).Where(fits).ToList();
            List<Component> hits = all.Where(c => string.Equals(Label(c), text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) hits = all.Where(c => Label(c).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return n >= 1 && n <= hits.Count ? hits[n - 1] : null;
        }

        private static void Click(string rest)
        {
            Component c = Find(rest, Clickable);
            if (!c) { Say("[menu] no button \"" + rest.Trim() + "\""); return; }
            string label = Label(c);
            if (c is MenuButton b) b.OnSelect(); else ((REPOElement)c).Press();
            Say($"[menu] clicked \"{label}\"");
        }

        // The longest control label that starts the line names the control; the rest is the value.
        private static void Set(string rest)
        {
            rest = rest.Trim();
            REPOElement e = OpenPages().SelectMany(Controls).OfType<REPOElement>().Where(x => x is REPOToggle || x is REPOSlider)
                .Where(x => Label(x).Length > 0 && rest.StartsWith(Label(x) + " ", StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => Label(x).Length).FirstOrDefault();
            if (!e) { Say("[menu] no toggle or slider for \"" + rest + "\""); return; }
            string label = Label(e), value = rest.Substring(label.Length).Trim();
            Say(e.Set(value) ? $"[menu] set \"{label}\" = {e.ValueText}" : $"[menu] \"{label}\" does not take \"{value}\"");
        }
    }
}
