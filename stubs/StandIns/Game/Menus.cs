/*
 * Stand-in for the host game's menus: the menu manager, pages and their buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib;
using TMPro;
using UnityEngine;

public enum MenuPageIndex { Main, Lobby, Escape, Settings, Popup }

public class MenuPage : MonoBehaviour
{
    public enum PageState { Active, Inactive, Closing, Closed }
    public PageState currentPageState = PageState.Closed;
    public MenuPage pageUnderThisPage, parentPage;
    public MenuPageIndex menuPageIndex = MenuPageIndex.Popup;
    public string menuHeader = "";
}

public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;
    private void Awake() => instance = this;
}

public class MenuButton : MonoBehaviour
{
    public string buttonText = "";
    public Action onClick;
    public void OnSelect() => onClick?.Invoke();
}

// The menu canvas: keeps the open pages; game pages are built in code and MenuLib's builders run on them.
public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    public MenuPageIndex currentMenuPageIndex;
    public List<MenuPage> allPages = new List<MenuPage>(), addedPagesOnTop = new List<MenuPage>(), inactivePages = new List<MenuPage>();
    public bool textInputActive;

    private void Awake() => instance = this;

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        // A popup page asks its handler first; true lets the menu close it.
        var popup = currentMenuPage ? currentMenuPage.GetComponent<MenuLib.MonoBehaviors.REPOPopupPage>() : null;
        if (popup) { if (popup.onEscapePressed == null || popup.onEscapePressed()) PageClose(currentMenuPage); return; }
        if (SemiFunc.MenuLevel() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
        if (!currentMenuPage) PageOpenGame(MenuPageIndex.Escape);
        else if (currentMenuPage.menuPageIndex == MenuPageIndex.Escape) PageClose(currentMenuPage);
    }

    public void PageOpen(MenuPage page)
    {
        if (!page) return;
        if (currentMenuPage && currentMenuPage != page)
        {
            currentMenuPage.currentPageState = MenuPage.PageState.Inactive;
            if (!inactivePages.Contains(currentMenuPage)) inactivePages.Add(currentMenuPage);
            page.pageUnderThisPage = currentMenuPage;
        }
        if (!allPages.Contains(page)) allPages.Add(page);
        page.gameObject.SetActive(true);
        PageSetCurrent(page.menuPageIndex, page);
    }

    public void PageAddOnTop(MenuPage page)
    {
        if (!page) return;
        page.parentPage = currentMenuPage;
        if (!allPages.Contains(page)) allPages.Add(page);
        if (!addedPagesOnTop.Contains(page)) addedPagesOnTop.Add(page);
        page.gameObject.SetActive(true);
        page.currentPageState = MenuPage.PageState.Active;
    }

    public void PageSetCurrent(MenuPageIndex menuPageIndex, MenuPage page)
    {
        currentMenuPage = page;
        currentMenuPageIndex = menuPageIndex;
        if (!page) return;
        page.currentPageState = MenuPage.PageState.Active;
        inactivePages.Remove(page);
    }

    public void PageClose(MenuPage page)
    {
        if (!page) return;
        page.currentPageState = MenuPage.PageState.Closed;
        allPages.Remove(page);
        addedPagesOnTop.Remove(page);
        inactivePages.Remove(page);
        if (currentMenuPage == page)
        {
            MenuPage under = page.pageUnderThisPage;
            if (under && under.currentPageState != MenuPage.PageState.Closed) PageSetCurrent(under.menuPageIndex, under);
            else currentMenuPage = null;
        }
        page.gameObject.SetActive(false);
        Destroy(page.gameObject);
    }

    public void PageCloseAllAddedOnTop()
    {
        foreach (MenuPage page in addedPagesOnTop.ToList()) PageClose(page);
    }

    public void PageCloseAll()
    {
        foreach (MenuPage page in allPages.ToList()) PageClose(page);
        currentMenuPage = null;
    }

    // Builds one of the game's own pages: a header and a column of buttons, then MenuLib's elements for it.
    public MenuPage PageOpenGame(MenuPageIndex index)
    {
        (string label, Action action)[] buttons = index switch
        {
            MenuPageIndex.Main => new (string, Action)[] { ("Singleplayer", StartSingleplayer), ("Settings", () => PageOpenGame(MenuPageIndex.Settings)), ("Quit", Application.Quit) },
            MenuPageIndex.Lobby => new (string, Action)[] { ("Start Game", () => RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel)), ("Settings", () => PageOpenGame(MenuPageIndex.Settings)), ("Leave", () => RunManager.instance.LeavePhotonRoom()) },
            MenuPageIndex.Escape => new (string, Action)[] { ("Continue", () => PageClose(currentMenuPage)), ("Settings", () => PageOpenGame(MenuPageIndex.Settings)), ("Main Menu", () => RunManager.instance.LeavePhotonRoom()) },
            _ => new (string, Action)[] { ("Back", () => PageClose(currentMenuPage)) },
        };
        var go = new GameObject("Menu Page " + index, typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(transform, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(1920f, 1080f);
        MenuPage page = go.AddComponent<MenuPage>();
        page.menuPageIndex = index;
        page.menuHeader = index.ToString();
        if (index == MenuPageIndex.Main) go.AddComponent<MenuPageMain>();
        Text(go.transform, "Header", page.menuHeader, new Vector2(-560f, 300f));
        for (int i = 0; i < buttons.Length; i++)
        {
            var b = new GameObject("Menu Button - " + buttons[i].label, typeof(RectTransform));
            b.transform.SetParent(go.transform, false);
            var rt = (RectTransform)b.transform;
            rt.sizeDelta = new Vector2(200f, 30f);
            rt.anchoredPosition = new Vector2(-560f, 120f - 40f * i);
            MenuButton button = b.AddComponent<MenuButton>();
            button.buttonText = buttons[i].label;
            button.onClick = buttons[i].action;
            Text(b.transform, "Label", buttons[i].label, Vector2.zero);
        }
        PageOpen(page);
        List<Action<Transform>> builders = index switch
        {
            MenuPageIndex.Main => MenuAPI.MainMenuBuilders, MenuPageIndex.Lobby => MenuAPI.LobbyMenuBuilders,
            MenuPageIndex.Escape => MenuAPI.EscapeMenuBuilders, _ => MenuAPI.SettingsMenuBuilders
        };
        foreach (Action<Transform> build in builders.ToList()) build(go.transform);
        return page;
    }

    private static void Text(Transform parent, string name, string text, Vector2 position)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).anchoredPosition = position;
        go.AddComponent<TextMeshProUGUI>().text = text;
    }

    private static void StartSingleplayer()
    {
        RunManager.instance.ResetProgress();
        GameManager.instance.SetGameMode(0);
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
    }
}
