/*
 * Builds and runs the add-on's popup menus. Entry buttons in the game's main, lobby, escape and
 * settings menus open one of three views: a hub, a settings editor or a test lab. Each view is a
 * left and a right popup page opened side by side. All views share static state: the set of pages
 * this class created, the current pair, the active view and the game page that was showing before.
 * Every open goes through PrepareForOpen, which records that game page and destroys the previous
 * pair before new pages are built. CloseAll closes the owned pages and gives focus back to the
 * recorded game page if it is still open. Sliders write config entries, save them and broadcast on
 * the host. Test lab actions rebuild the whole view afterwards so the values shown stay current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace RustyBots;

internal static class RustyMenu
{
	/// <summary>
	/// Option labels for the Body Part slider, indexed by part slot. The slider clamps its index to
	/// this length, and part actions cast the same index to Part clamped to 0..4, one value per
	/// entry.
	/// </summary>
	private static readonly string[] PartLabels = new string[] { "Left Arm", "Right Arm", "Left Leg", "Right Leg", "Head" };

	/// <summary>
	/// Every popup page this class created. IsOpen and IsOwnedMenuPage read it, and both teardown
	/// paths clear it. Entries can turn into destroyed Unity objects, which IsOpen prunes.
	/// </summary>
	private static readonly HashSet<REPOPopupPage> _ownedPages = new HashSet<REPOPopupPage>();

	/// <summary>
	/// Set by PrepareForOpen and reset to None by CloseAll. ToggleTestLab compares against it to
	/// decide whether F10 closes or opens.
	/// </summary>
	private static ActiveView _activeView = ActiveView.None;

	private const string MenuButtonLabel = "RustyBots";

	/// <summary>
	/// The pair set by OpenPair. Both close paths add it to the page list in case it is missing
	/// from the set.
	/// </summary>
	private static REPOPopupPage _leftPage;

	private static REPOPopupPage _rightPage;

	/// <summary>
	/// The game's own menu page that was current when the first view opened. It becomes current
	/// again on close or rebuild. It is captured only while no owned page is open, so moving
	/// between hub, settings and lab keeps the original page.
	/// </summary>
	private static MenuPage _underlyingVanillaPage;

	/// <summary>
	/// Whether the current view was reached from the hub. RefreshTestLab passes it back in, so a
	/// rebuilt lab keeps its Hub button.
	/// </summary>
	private static bool _openedFromHub;

	private enum ActiveView
	{
		None,
		Hub,
		Settings,
		TestLab
	}

	/// <summary>
	/// True while any owned page is in a state other than Closed or Closing. Pages that are
	/// animating shut already count as closed.
	/// </summary>
	internal static bool IsOpen
	{
		get
		{
			// Unity's bool conversion is false for destroyed objects. Dropping such entries first
			// means they neither count as open nor throw when menuPage is read.
			_ownedPages.RemoveWhere((REPOPopupPage p) => !p || !p.menuPage);
			foreach (REPOPopupPage page in _ownedPages)
			{
				if (page.menuPage.currentPageState != MenuPage.PageState.Closed && page.menuPage.currentPageState != MenuPage.PageState.Closing)
					return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Used by PrepareForOpen so that one of this class's own pages is never recorded as the game
	/// page to return to.
	/// </summary>
	private static bool IsOwnedMenuPage(MenuPage mp)
	{
		if (!mp)
			return false;
		foreach (REPOPopupPage page in _ownedPages)
		{
			if (page && page.menuPage == mp)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Adds the same entry button to four game menus. The main, lobby and escape menus open the
	/// hub. The settings-menu button opens settings directly with fromHub false, so that page shows
	/// Close instead of Back.
	/// </summary>
	internal static void Register()
	{
		MenuAPI.AddElementToMainMenu(delegate(Transform parent)
		{
			AddEntryButton(parent, OpenHub);
		});
		MenuAPI.AddElementToLobbyMenu(delegate(Transform parent)
		{
			AddEntryButton(parent, OpenHub);
		});
		MenuAPI.AddElementToEscapeMenu(delegate(Transform parent)
		{
			AddEntryButton(parent, OpenHub);
		});
		MenuAPI.AddElementToSettingsMenu(delegate(Transform parent)
		{
			AddEntryButton(parent, delegate
			{
				OpenSettings(fromHub: false);
			});
		});
	}

	/// <summary>
	/// Closes the menu only when the lab itself is showing. If the hub or settings is open, the lab
	/// replaces it as a standalone view.
	/// </summary>
	internal static void ToggleTestLab()
	{
		if (IsOpen && _activeView == ActiveView.TestLab)
			CloseAll();
		else
			OpenTestLab(fromHub: false);
	}

	/// <summary>
	/// Every view opener calls this before building pages, so at most one owned pair exists at a
	/// time.
	/// </summary>
	private static void PrepareForOpen(ActiveView nextView, bool fromHub)
	{
		if (!IsOpen)
		{
			// The current game page is captured only when none of our pages is open, and only if
			// it is not ours and not already closing. Otherwise the page recorded earlier is kept.
			MenuPage currentMenuPage = MenuManager.instance ? MenuManager.instance.currentMenuPage : null;
			_underlyingVanillaPage = currentMenuPage && !IsOwnedMenuPage(currentMenuPage) && currentMenuPage.currentPageState != MenuPage.PageState.Closed && currentMenuPage.currentPageState != MenuPage.PageState.Closing ? currentMenuPage : null;
		}
		// The old pair is destroyed at once rather than closed with animation, so the new pair
		// never overlaps it.
		TeardownOwnedPagesImmediate();
		_activeView = nextView;
		_openedFromHub = fromHub;
	}

	/// <summary>
	/// Unlike CloseAll, this removes owned pages from every MenuManager list, including allPages,
	/// and destroys them outright. It then sets the recorded game page as current by assigning the
	/// fields directly, without calling PageSetCurrent.
	/// </summary>
	private static void TeardownOwnedPagesImmediate()
	{
		// The pair fields are merged into a snapshot of the set before the set is cleared, so
		// every page is destroyed even if one was never added to the set.
		List<REPOPopupPage> pages = _ownedPages.ToList();
		if (_leftPage && !pages.Contains(_leftPage))
			pages.Add(_leftPage);
		if (_rightPage && !pages.Contains(_rightPage))
			pages.Add(_rightPage);
		_ownedPages.Clear();
		_leftPage = null;
		_rightPage = null;
		MenuManager manager = MenuManager.instance;
		foreach (REPOPopupPage page in pages)
		{
			if (!page)
				continue;
			if (page.menuPage)
			{
				// Links to neighbouring pages and the manager's references are cleared before
				// destruction, so no list or page keeps pointing at a destroyed object.
				page.menuPage.pageUnderThisPage = null;
				page.menuPage.parentPage = null;
				if (manager)
				{
					manager.allPages.Remove(page.menuPage);
					manager.addedPagesOnTop.Remove(page.menuPage);
					manager.inactivePages.Remove(page.menuPage);
					if (manager.currentMenuPage == page.menuPage)
						manager.currentMenuPage = null;
				}
			}
			// Destroy only takes effect at the end of the frame. Deactivating first hides the page
			// immediately.
			page.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(page.gameObject);
		}
		if (manager)
		{
			// If the recorded game page still exists it becomes current again. Otherwise the
			// record is forgotten and the manager is left with no current page.
			if (_underlyingVanillaPage && _underlyingVanillaPage.gameObject)
			{
				manager.currentMenuPage = _underlyingVanillaPage;
				manager.currentMenuPageIndex = _underlyingVanillaPage.menuPageIndex;
			}
			else
			{
				_underlyingVanillaPage = null;
				manager.currentMenuPage = null;
			}
		}
	}

	internal static void CloseAll()
	{
		CloseAll(null);
	}

	/// <summary>
	/// extraPage lets a page's own Back button or Escape handler pass itself in, so it closes even
	/// when it is no longer tracked.
	/// </summary>
	private static void CloseAll(REPOPopupPage extraPage)
	{
		List<REPOPopupPage> pages = _ownedPages.ToList();
		if (_leftPage && !pages.Contains(_leftPage))
			pages.Add(_leftPage);
		if (_rightPage && !pages.Contains(_rightPage))
			pages.Add(_rightPage);
		if (extraPage && !pages.Contains(extraPage))
			pages.Add(extraPage);
		// A local copy is kept because the field is cleared below, before any page closes.
		MenuPage underlyingVanillaPage = _underlyingVanillaPage;
		// All tracking state is reset before pages close, so IsOpen and the view fields already
		// read as closed while the pages animate out.
		_ownedPages.Clear();
		_leftPage = null;
		_rightPage = null;
		_underlyingVanillaPage = null;
		_activeView = ActiveView.None;
		_openedFromHub = false;
		MenuManager manager = MenuManager.instance;
		foreach (REPOPopupPage page in pages)
		{
			if (page)
			{
				if (page.menuPage)
				{
					page.menuPage.pageUnderThisPage = null;
					page.menuPage.parentPage = null;
					if (manager)
					{
						// Pages are taken out only of the inactive and added-on-top lists and then
						// closed with ClosePage, so they close through the normal path. Pages
						// without a menuPage are destroyed directly.
						manager.inactivePages.Remove(page.menuPage);
						manager.addedPagesOnTop.Remove(page.menuPage);
						if (manager.currentMenuPage == page.menuPage)
							manager.currentMenuPage = null;
					}
					page.ClosePage(false);
				}
				else
				{
					UnityEngine.Object.Destroy(page.gameObject);
				}
			}
		}
		if (!manager)
			return;
		// A game page that is still open is taken out of the inactive list and made current with
		// PageSetCurrent, so it takes input again. Otherwise the current page is cleared and any
		// added pages are closed, which leaves no menu showing.
		if (underlyingVanillaPage && underlyingVanillaPage.gameObject && underlyingVanillaPage.currentPageState != MenuPage.PageState.Closed && underlyingVanillaPage.currentPageState != MenuPage.PageState.Closing)
		{
			manager.inactivePages.Remove(underlyingVanillaPage);
			manager.PageSetCurrent(underlyingVanillaPage.menuPageIndex, underlyingVanillaPage);
		}
		else
		{
			manager.currentMenuPage = null;
			manager.PageCloseAllAddedOnTop();
		}
	}

	/// <summary>
	/// The button is created under parent and then moved next to the existing button column.
	/// </summary>
	private static void AddEntryButton(Transform parent, Action onClick)
	{
		PlaceUnderColumn(parent, MenuAPI.CreateREPOButton(MenuButtonLabel, onClick, parent).rectTransform);
	}

	/// <summary>
	/// Finds the column where most of the parent's buttons sit and places our button one row gap
	/// below the lowest of them. If that would hang past the bottom of the root canvas, the button
	/// goes one gap above the highest instead.
	/// </summary>
	private static void PlaceUnderColumn(Transform parent, RectTransform ours)
	{
		// Collects the parent-local positions of every MenuButton except ours and any button
		// inside it.
		List<Vector2> positions = (from b in parent.GetComponentsInChildren<MenuButton>()
			select (RectTransform)b.transform into r
			where r != ours && !r.IsChildOf(ours)
			select (Vector2)parent.InverseTransformPoint(r.position)).ToList();
		// With no other buttons there is no column to match, so the created position is kept.
		if (positions.Count == 0)
			return;
		// x positions are bucketed into bins 10 units wide, and the mean x of the fullest bin is
		// taken as the column. For example, buttons at x = 100, 102, 99 and 300 fall into bins 10,
		// 10, 10 and 30, giving a column at about 100.33.
		float columnX = (from g in positions.GroupBy((Vector2 p) => Mathf.Round(p.x / 10f))
			orderby g.Count() descending
			select g).First().Average((Vector2 p) => p.x);
		// Only buttons within 15 units of the column are kept, ordered by rising local y, so the
		// first entry is the lowest.
		List<Vector2> column = (from p in positions
			where Mathf.Abs(p.x - columnX) < 15f
			orderby p.y
			select p).ToList();
		// The gaps between neighbouring buttons are taken, gaps of 1 or less are dropped as
		// overlapping, and the smallest remaining gap is the row spacing. For example, y = 0, 30,
		// 60, 100 gives gaps 30, 30, 40, so the spacing is 30. A lone button falls back to 30.
		List<float> gaps = (from g in column.Zip(column.Skip(1), (Vector2 a, Vector2 b) => b.y - a.y)
			where g > 1f
			orderby g
			select g).ToList();
		float rowGap = gaps.Count > 0 ? gaps[0] : 30f;
		// The leftmost x in the column is used, so our button lines up with the column's edge
		// instead of its average.
		float x = column.Min((Vector2 p) => p.x);
		ours.position = parent.TransformPoint(new Vector2(x, column[0].y - rowGap));
		Canvas rootCanvas = parent.GetComponentInParent<Canvas>()?.rootCanvas;
		if (rootCanvas)
		{
			RectTransform canvasRect = (RectTransform)rootCanvas.transform;
			// The button's centre minus half its height, in canvas space, is compared with the
			// canvas bottom. If it falls below, the button is placed above the topmost button.
			if (canvasRect.InverseTransformPoint(ours.position).y - ours.rect.height * 0.5f < canvasRect.rect.yMin)
				ours.position = parent.TransformPoint(new Vector2(x, column[column.Count - 1].y + rowGap));
		}
	}

	/// <summary>
	/// Builds the hub. The left page holds the version and room tag, navigation, quick toggles,
	/// practice actions and the current prices. The right page holds an avatar preview and status.
	/// </summary>
	internal static void OpenHub()
	{
		// Returns without doing anything when the plugin instance is missing.
		if (!Plugin.Instance)
			return;
		PrepareForOpen(ActiveView.Hub, fromHub: false);
		RustConfig cfg = Plugin.Instance.ConfigData;
		RustNetworkManager net = Plugin.Instance.Network;
		// Counts as in game only outside menu and lobby levels and after the level has finished
		// generating.
		bool inGame = !SemiFunc.MenuLevel() && !SemiFunc.RunIsLobbyMenu() && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
		// The practice lab tag wins over everything else. Then comes a Photon room with its player
		// count, then a solo run, and the main menu otherwise.
		string room = (RustyTestLab.IsActive
			? "<color=#66F2FF>PRACTICE LAB</color>"
			: (PhotonNetwork.InRoom
				? ("<color=#7CF09A>CO-OP · " + PhotonNetwork.CurrentRoom.PlayerCount + " PLAYERS</color>")
				: (inGame ? "<color=#FFCC44>SOLO RUN</color>" : "<color=#B8C2CC>MAIN MENU</color>")));

		REPOPopupPage page = CreateLeftPage("RustyBots", 4f);
		page.maskPadding = new Padding(0f, 0f, 0f, 40f);
		AddWrappedLabel(page, "<b>v0.1.0</b>   " + room, 15f, 2f, 6f);
		AddScrollButton(page, "Mod Settings", delegate { OpenSettings(fromHub: true); });
		AddScrollButton(page, "Test Lab  [F10]", delegate { OpenTestLab(fromHub: true); });

		AddSectionHeader(page, "Quick Controls");
		// Hub toggles save the config but never broadcast, unlike the settings sliders.
		page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOToggle("Status HUD", delegate(bool v)
		{
			cfg.ShowStatusHud.Value = v;
			Plugin.Instance?.Config.Save();
		}, sv, Vector2.zero, "ON", "OFF", cfg.ShowStatusHud.Value).rectTransform);
		// The debug hotkey toggle is offered only to the host or in single player.
		if (SemiFunc.IsMasterClientOrSingleplayer())
			page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOToggle("Debug Hotkeys (F7-F9)", delegate(bool v)
			{
				cfg.EnableDebugHotkeys.Value = v;
				Plugin.Instance?.Config.Save();
			}, sv, Vector2.zero, "ON", "OFF", cfg.EnableDebugHotkeys.Value).rectTransform);

		// Start buttons appear when a practice run can start and no suite is running or pending.
		// An End button appears during an active practice run. Otherwise this section is left out.
		if (RustyTestLab.CanStart && !InGameAutoTester.IsRunningOrPending)
		{
			AddSectionHeader(page, "Practice & Verification");
			AddScrollButton(page, "Start Practice Run", delegate
			{
				// The menu is closed first, then the action runs through RustyTestPanel.Invoke.
				CloseAll();
				RustyTestPanel.Invoke(delegate { RustyTestLab.Start(); });
			});
			AddScrollButton(page, "Run Auto Suite", delegate
			{
				CloseAll();
				RustyTestPanel.Invoke(delegate { InGameAutoTester.StartSuite(null); });
			});
		}
		else if (RustyTestLab.IsActive)
		{
			AddSectionHeader(page, "Practice Session");
			AddScrollButton(page, "End Practice Run", delegate
			{
				CloseAll();
				RustyTestPanel.Invoke(RustyTestLab.Exit);
			});
		}

		AddSectionHeader(page, "Active Economy");
		// The repair station cost comes from ShopRepairStationBay for the current state, while the
		// other two prices are raw config values. The penalty caps are read from the network
		// manager, not from local config.
		int packCost = ShopRepairStationBay.CurrentCostK(cfg);
		AddWrappedLabel(page, "<color=#C9D2DC>Repair Station: <color=#FFCC44>$" + packCost + "K</color>   ·   " +
			"Cleaner: <color=#66F2FF>$" + cfg.StainlessShopPriceK.Value + "K</color>\n" +
			"Sandpaper: <color=#FF9944>$" + cfg.SandpaperShopPriceK.Value + "K</color>   ·   " +
			"Max Penalties: <color=#FF7744>-" + net.LegPenalty.ToString("P0") + " SPD / -" + net.ArmPenalty.ToString("P0") + " GRAB</color></color>",
			12.5f, 2f, 4f);

		// Added with AddElement, so it sits outside the scroll view. The page passes itself to
		// CloseAll so it closes even if untracked.
		page.AddElement(delegate(Transform p)
		{
			MenuAPI.CreateREPOButton("Back", delegate { CloseAll(page); }, p, new Vector2(66f, 18f));
		});

		REPOPopupPage right = CreateRightPage("Semibot Status", 3f);
		// The large top padding leaves the avatar preview, added outside the scroll view,
		// uncovered by the scroll content.
		right.maskPadding = new Padding(0f, 178f, 0f, 14f);
		right.AddElement(delegate(Transform p)
		{
			REPOAvatarPreview preview = MenuAPI.CreateREPOAvatarPreview(p, new Vector2(458f, 116f), true, new Color(0.04f, 0.05f, 0.07f, 0.88f));
			preview.previewSize = new Vector2(180f, 220f);
			preview.rectTransform.localScale = new Vector3(0.6f, 0.6f, 1f);
		});
		PopulateSemibotStatusScroll(right, inGame, cfg, net);
		OpenPair(page, right);
	}

	/// <summary>
	/// With a local avatar that has a Steam ID in a live level, this shows per-part diagnostics,
	/// body multipliers and, in a room, the other players. Otherwise it shows the static field
	/// manual.
	/// </summary>
	private static void PopulateSemibotStatusScroll(REPOPopupPage page, bool inGame, RustConfig cfg, RustNetworkManager net)
	{
		PlayerAvatar localAvatar = SemiFunc.PlayerAvatarLocal();
		if (inGame && localAvatar && !string.IsNullOrEmpty(localAvatar.steamID))
		{
			// Rust state is looked up by Steam ID, which is why an empty ID skips the diagnostics.
			RustState trackedState = net.GetOrCreateState(localAvatar.steamID);
			AddSectionHeader(page, localAvatar.playerName + " · Body Diagnostics");
			foreach (Part part in PartInfo.All)
			{
				string status;
				if (trackedState.Detached(part))
				{
					status = "<color=#FF4433><b>SEVERED</b></color>";
				}
				else
				{
					float rust = trackedState.Rust(part);
					// Rust colour bands: 65 and above is orange, 25 up to 65 is yellow, and below
					// 25 is green. For example, 30 rust shows yellow.
					string rustColor = rust >= 65f ? "#FF6A22" : rust >= 25f ? "#FFCC44" : "#7CF09A";
					float coat = trackedState.PartCleaner(part);
					// The coat note appears only above 0.1, so tiny leftovers are not shown as "+0
					// coat".
					string coatNote = coat > 0.1f ? "  <color=#66F2FF>(+" + coat.ToString("0") + " coat)</color>" : "";
					status = "<color=" + rustColor + "><b>" + rust.ToString("0") + "% rust</b></color>" + coatNote;
				}
				AddWrappedLabel(page, "<color=#9AA6B2>" + PartInfo.DisplayName(part) + ":</color>  " + status, 13.5f, 1f, 1f);
			}
			// These multipliers use the synced penalty caps and are shown as percentages. For
			// example, 0.8 shows as 80%.
			float moveSpeed = RustMechanics.LegSpeedMultiplier(trackedState, net.LegPenalty);
			float grabStrength = RustMechanics.ArmGrabMultiplier(trackedState, net.ArmPenalty);
			AddWrappedLabel(page, "<color=#66F2FF>Whole-Body Coat: " + trackedState.WholeBodyCleaner.ToString("0") + "</color>\n" +
				"<color=#D0D7DE>Move Speed: " + moveSpeed.ToString("P0") + "   ·   Grab Strength: " + grabStrength.ToString("P0") + "</color>", 13f, 6f, 4f);

			// The squad list is shown only in a Photon room. It skips the local player and any
			// avatar without a Steam ID.
			if (PhotonNetwork.InRoom && GameDirector.instance)
			{
				AddSectionHeader(page, "Squad Overview");
				foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
				{
					if (player && player != localAvatar && !string.IsNullOrEmpty(player.steamID))
						AddWrappedLabel(page, RustyTestPanel.FormatAvatarState(player, player.playerName), 12.5f, 2f, 2f);
				}
			}
		}
		else
		{
			AddSectionHeader(page, "Field Manual");
			AddWrappedLabel(page, "<color=#FFCC44>Corrosion:</color> Active levels build rust per part, slowing legs and weakening grabber strength.\n" +
				"<color=#FF6A22>5 Detachable Parts:</color> Arms, legs, and head can sever into quota valuables priced by upgrades.\n" +
				"<color=#66F2FF>Shop Gear:</color> Stainless Cleaner coats the whole bot; Rust Sandpaper scrubs a teammate's limb.\n" +
				"<color=#7CF09A>Repair Station:</color> Walk or roll onto the Shop bay pad and press [E] to restore all limbs.\n" +
				"<color=#9AA6B2>Commands: /rb help   ·   Panel: F10</color>", 12.5f, 2f, 6f);
		}
	}

	/// <summary>
	/// Builds the rule editor on the left and a summary derived from the current config on the
	/// right.
	/// </summary>
	internal static void OpenSettings(bool fromHub)
	{
		if (!Plugin.Instance)
			return;
		PrepareForOpen(ActiveView.Settings, fromHub);
		RustConfig cfg = Plugin.Instance.ConfigData;
		bool host = SemiFunc.IsMasterClientOrSingleplayer();

		REPOPopupPage left = CreateLeftPage("RustyBots Settings", 2.5f);
		left.maskPadding = new Padding(0f, 0f, 0f, 40f);
		// Clients still get working sliders, but their changes are only saved locally because the
		// broadcast runs for the host alone.
		if (!host)
			AddWrappedLabel(left, "<color=#FFCC44>Connected as client · Host settings control gameplay rules.</color>", 12.5f, 2f, 6f);

		AddSectionHeader(left, "Corrosion");
		// Each slider's min and max clamp what is written back. A stored value outside the range
		// is shown clamped until the slider is moved.
		AddFloatSlider(left, "Rust Per Minute", "Passive corrosion per attached part during active levels.", cfg.RustUnitsPerMinute, 0f, 60f, 1, "", "/m");
		// Percent sliders store fractions. For example, 40 on the slider saves 0.4.
		AddPercentSlider(left, "Max Leg Slow", "Maximum movement speed penalty at 100 rust on legs.", cfg.MaxLegSpeedPenalty, 0, 85);
		AddPercentSlider(left, "Max Arm Weaken", "Maximum grab strength reduction at 100 rust on arms.", cfg.MaxArmGrabPenalty, 0, 85);

		AddSectionHeader(left, "Part Detachment");
		AddPercentSlider(left, "Monster Base Chance", "Base probability a monster hit severs the struck part.", cfg.MonsterSeverChance, 0, 100);
		AddPercentSlider(left, "Monster Rust Bonus", "Extra sever probability added as part rust reaches 100.", cfg.MonsterSeverRustBonus, 0, 100);
		AddPercentSlider(left, "Physics Hit Chance", "Chance a heavy thrown object from a teammate severs a part.", cfg.PhysicsHitSeverChance, 0, 100);
		AddFloatSlider(left, "Min Fall Distance", "Fall height in metres before leg detachment can trigger.", cfg.MinFallSeverDistance, 5f, 40f, 1, "", "m");
		AddPercentSlider(left, "Fall Leg Chance", "Chance a qualifying heavy fall detaches an attached leg.", cfg.FallSeverChance, 0, 100);
		AddFloatSlider(left, "Sever Cooldown", "Minimum seconds between involuntary detachments per bot.", cfg.SeverCooldownSeconds, 0.5f, 30f, 1, "", "s");

		AddSectionHeader(left, "Co-op Limb Rip");
		AddFloatSlider(left, "Pull Threshold", "Accumulated grabber tension required to yank a limb off.", cfg.CoopRipPullThreshold, 0.5f, 15f, 1, "", "");
		AddIntSlider(left, "Rip Shock Damage", "HP damage dealt when a teammate forcibly rips a limb off.", cfg.CoopRipShockDamage, 0, 50, "", " HP");

		AddSectionHeader(left, "Shop Items");
		// Precision 0 makes these sliders whole units even though the entries are floats.
		AddFloatSlider(left, "Stainless Units", "Cleaning + anti-rust reserve units per Stainless Cleaner.", cfg.StainlessUnits, 5f, 300f, 0, "", "");
		AddIntSlider(left, "Stainless Price", "Shop price of Stainless Cleaner in thousands.", cfg.StainlessShopPriceK, 1, 50, "$", "K");
		AddFloatSlider(left, "Sandpaper Units", "Part-specific cleaning + coat units per Rust Sandpaper.", cfg.SandpaperUnits, 5f, 300f, 0, "", "");
		AddIntSlider(left, "Sandpaper Min HP", "Minimum HP scrape damage dealt by Rust Sandpaper.", cfg.SandpaperMinDamage, 1, 20, "", " HP");
		AddIntSlider(left, "Sandpaper Max HP", "Maximum HP scrape damage dealt by Rust Sandpaper.", cfg.SandpaperMaxDamage, 1, 20, "", " HP");
		AddIntSlider(left, "Sandpaper Price", "Shop price of Rust Sandpaper in thousands.", cfg.SandpaperShopPriceK, 1, 50, "$", "K");

		AddSectionHeader(left, "Repair Station");
		AddIntSlider(left, "Base Cost (Lvl 1)", "Repair Station base cost on Level 1 in thousands.", cfg.RepairStationBaseCostK, 1, 100, "$", "K");
		AddIntSlider(left, "Per-Level Step", "Extra cost added per completed level in thousands.", cfg.RepairStationPerLevelCostK, 0, 50, "+$", "K");

		AddSectionHeader(left, "HUD & Debug");
		AddToggle(left, "Status HUD", cfg.ShowStatusHud);
		AddToggle(left, "Debug Hotkeys (F7-F9)", cfg.EnableDebugHotkeys);

		// From the hub this button reopens the hub. Otherwise it closes the whole menu.
		left.AddElement(delegate(Transform p)
		{
			MenuAPI.CreateREPOButton(fromHub ? "Back" : "Close", delegate
			{
				if (fromHub) OpenHub();
				else CloseAll(left);
			}, p, new Vector2(66f, 18f));
		});
		left.AddElement(delegate(Transform p)
		{
			// Asks for confirmation before resetting every config key.
			MenuAPI.CreateREPOButton("Defaults", delegate { ConfirmResetDefaults(fromHub); }, p, new Vector2(212f, 18f));
		});

		REPOPopupPage right = CreateRightPage("Rule Summary", 3f);
		right.maskPadding = new Padding(0f, 0f, 0f, 20f);
		// Level indexes 0, 2 and 4 are labelled Level 1, 3 and 5 below.
		int baseK = RustMechanics.RepairStationCostK(0, cfg.RepairStationBaseCostK.Value, cfg.RepairStationPerLevelCostK.Value);
		int lv3K = RustMechanics.RepairStationCostK(2, cfg.RepairStationBaseCostK.Value, cfg.RepairStationPerLevelCostK.Value);
		int maxK = RustMechanics.RepairStationCostK(4, cfg.RepairStationBaseCostK.Value, cfg.RepairStationPerLevelCostK.Value);
		// Minutes to reach 100 rust at the set rate. For example, 4 per minute gives 25 minutes. A
		// rate of 0.01 or less counts as off and gives 0 instead of a huge figure.
		float mins100 = cfg.RustUnitsPerMinute.Value > 0.01f ? 100f / cfg.RustUnitsPerMinute.Value : 0f;
		AddSectionHeader(right, "Corrosion Balance");
		// The remaining speed at 100 rust is 1 minus the penalty. For example, a penalty of 0.35
		// shows as 65%.
		AddWrappedLabel(right, "Rate: <color=#FFCC44>" + cfg.RustUnitsPerMinute.Value.ToString("0.0") + " / min</color>\n" +
			((mins100 > 0f) ? ("0 -> 100 Rust: <color=#FF8844>" + mins100.ToString("0.0") + " min</color>\n") : "Passive corrosion: <color=#7CF09A>OFF</color>\n") +
			"Speed @ 100 Rust: <color=#FF8844>" + (1f - cfg.MaxLegSpeedPenalty.Value).ToString("P0") + "</color>\n" +
			"Grab @ 100 Rust: <color=#FF8844>" + (1f - cfg.MaxArmGrabPenalty.Value).ToString("P0") + "</color>", 13f, 2f, 6f);
		AddSectionHeader(right, "Detachment Probabilities");
		// Chance and bonus are clamped to 1. For example, 0.3 plus 0.8 shows as 100%, not 110%.
		AddWrappedLabel(right, "Monster Hit (0% rust): <color=#FFCC44>" + cfg.MonsterSeverChance.Value.ToString("P0") + "</color>\n" +
			"Monster Hit (100% rust): <color=#FF5533>" + Mathf.Clamp01(cfg.MonsterSeverChance.Value + cfg.MonsterSeverRustBonus.Value).ToString("P0") + "</color>\n" +
			"Heavy Fall (>= " + cfg.MinFallSeverDistance.Value.ToString("0.0") + "m): <color=#FF8844>" + cfg.FallSeverChance.Value.ToString("P0") + "</color>\n" +
			"Co-op Rip Threshold: <color=#66F2FF>" + cfg.CoopRipPullThreshold.Value.ToString("0.0") + "</color> (-" + cfg.CoopRipShockDamage.Value + " HP)", 13f, 2f, 6f);
		AddSectionHeader(right, "Repair Station Scaling");
		AddWrappedLabel(right, "Level 1: <color=#7CF09A>$" + baseK + "K</color>   ·   Level 3: <color=#FFCC44>$" + lv3K + "K</color>   ·   Level 5: <color=#FF8844>$" + maxK + "K</color>\n" +
			"Cleaner: <color=#66F2FF>$" + cfg.StainlessShopPriceK.Value + "K</color> (" + cfg.StainlessUnits.Value.ToString("0") + "u)   ·   " +
			"Sandpaper: <color=#FF9944>$" + cfg.SandpaperShopPriceK.Value + "K</color> (" + cfg.SandpaperUnits.Value.ToString("0") + "u)", 13f, 2f, 6f);
		AddWrappedLabel(right, "<color=#9AA6B2>Changes save immediately to BepInEx/config and sync to clients when you are host.</color>", 12f, 8f, 4f);
		OpenPair(left, right);
	}

	/// <summary>
	/// On confirm, every key in the plugin's config file is set back to its default, the file is
	/// saved, the full state is broadcast when hosting, and settings reopen. Cancel does nothing.
	/// </summary>
	private static void ConfirmResetDefaults(bool fromHub)
	{
		MenuAPI.OpenPopup("Reset RustyBots?", new Color(1f, 0.35f, 0.2f), "Restore all RustyBots settings to their default values?", delegate
		{
			if (Plugin.Instance != null)
			{
				// The loop runs over a copy of the keys, because values are assigned while it
				// runs.
				foreach (ConfigDefinition key in Plugin.Instance.Config.Keys.ToList())
				{
					ConfigEntryBase entry = Plugin.Instance.Config[key];
					entry.BoxedValue = entry.DefaultValue;
				}
				Plugin.Instance.Config.Save();
				if (SemiFunc.IsMasterClientOrSingleplayer())
					Plugin.Instance.Network.BroadcastFullState();
				Plugin.Instance.ShowLocalNotice("RustyBots settings restored to defaults.");
			}
			// Settings reopen with the same fromHub value, so Back or Close is kept and the
			// sliders show the restored values.
			OpenSettings(fromHub);
		}, delegate { });
	}

	internal static void OpenTestLab(bool fromHub)
	{
		if (!Plugin.Instance)
			return;
		PrepareForOpen(ActiveView.TestLab, fromHub);
		REPOPopupPage left = BuildTestLabLeftPage(fromHub);
		REPOPopupPage right = BuildTestLabRightPage();
		OpenPair(left, right);
	}

	/// <summary>
	/// Pages are built once with their values captured at build time, so every lab action rebuilds
	/// both pages. Selections such as part, group and target live in RustyTestPanel, so they
	/// survive the rebuild.
	/// </summary>
	private static void RefreshTestLab()
	{
		OpenTestLab(_openedFromHub);
	}

	/// <summary>
	/// Builds the lab's control page: a progress summary, suite and practice actions, room details,
	/// body controls for the chosen avatar, and item and currency tools.
	/// </summary>
	private static REPOPopupPage BuildTestLabLeftPage(bool fromHub)
	{
		RustNetworkManager net = Plugin.Instance.Network;

		REPOPopupPage page = CreateLeftPage("Test Lab", 3f);
		page.maskPadding = new Padding(0f, 0f, 0f, 40f);
		// The summary counts marked scenarios against all scenarios and shows the auto tester's
		// last result.
		AddWrappedLabel(page, "<color=#FFCC44>" + RustyTestPanel.Results.Count + " / " + RustyTestPanel.Scenarios.Length + "</color> scenarios marked  ·  " +
			"Auto: <color=#66F2FF>" + InGameAutoTester.LastResult + "</color>", 13f, 2f, 4f);
		// The notice is shown only when it is non-empty. Actions set it and then rebuild the view
		// so it appears.
		if (RustyTestPanel.Notice.Length > 0)
			AddWrappedLabel(page, "<color=#7CF09A>" + RustyTestPanel.Notice + "</color>", 12.5f, 0f, 4f);

		AddSectionHeader(page, "Suite & Practice");
		if (RustyTestLab.CanStart && !InGameAutoTester.IsRunningOrPending)
		{
			AddScrollButton(page, "Start Practice Run", delegate
			{
				CloseAll();
				RustyTestPanel.Invoke(delegate { RustyTestLab.Start(); });
			});
			AddScrollButton(page, "Run Integration Suite", delegate
			{
				CloseAll();
				RustyTestPanel.Invoke(delegate { InGameAutoTester.StartSuite(null); });
			});
		}
		else if (RustyTestLab.IsActive)
		{
			AddScrollButton(page, "End Practice Run", delegate
			{
				CloseAll();
				RustyTestPanel.Invoke(RustyTestLab.Exit);
			});
		}
		// Component checks run directly before the rebuild. Report export runs through
		// RustyTestPanel.Invoke.
		AddScrollButton(page, "Run Component Checks", delegate
		{
			RustyTestPanel.RunComponentChecks();
			RefreshTestLab();
		});
		AddScrollButton(page, "Save Report (.md)", delegate
		{
			RustyTestPanel.Invoke(delegate
			{
				RustyTestPanel.ExportReport();
				RefreshTestLab();
			});
		});

		if (PhotonNetwork.InRoom)
		{
			AddSectionHeader(page, "Photon Room");
			// The station pad position is listed only once the pad exists. Prices read "pending"
			// until the network manager reports them ready.
			AddWrappedLabel(page, "Actors: " + PhotonNetwork.CurrentRoom.PlayerCount + "  ·  Local #" + PhotonNetwork.LocalPlayer.ActorNumber +
				"  ·  Host #" + PhotonNetwork.MasterClient?.ActorNumber + "\nLeg -" + net.LegPenalty.ToString("P0") + " · Arm -" + net.ArmPenalty.ToString("P0") +
				" · Prices " + (net.StationPriceReady ? "ready" : "pending") + (ShopRepairStationBay.IsSpawned ? ("\nStation pad " + ShopRepairStationBay.PadPosition.ToString("F1")) : ""), 12f, 2f, 4f);
			if (GameDirector.instance)
			{
				foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
				{
					if (player && player.photonView)
						AddWrappedLabel(page, RustyTestPanel.FormatAvatarState(player, player.playerName + " #" + player.photonView.OwnerActorNr), 12f, 1f, 1f);
				}
			}
		}
		else if (!RustyTestLab.IsActive)
		{
			AddWrappedLabel(page, "<color=#9AA6B2>Start a Practice Run from the Main Menu to spawn Local P2 and sandbox controls.</color>", 12.5f, 6f, 4f);
		}

		// Controls
		bool canControl = (RustyTestLab.IsActive || SemiFunc.IsMasterClientOrSingleplayer()) &&
			LevelGenerator.Instance && LevelGenerator.Instance.Generated && !SemiFunc.MenuLevel() && !SemiFunc.RunIsLobbyMenu() && !InGameAutoTester.IsRunningOrPending;
		// canControl, set above, requires a practice run or host rights, a generated level that is
		// neither a menu nor a lobby, and no suite running. Controls are built only when it holds
		// and a local avatar exists.
		PlayerAvatar localAvatar = SemiFunc.PlayerAvatarLocal();
		if (canControl && localAvatar)
		{
			if (RustyTestLab.IsActive)
			{
				AddSectionHeader(page, "Local P2 Companion");
				AddWrappedLabel(page, "<color=#9AA6B2>Close (F10) to control P2 · I/J/K/L move · U jump · O part · Y pull · P sand</color>", 11.5f, 0f, 4f);
				// Without a companion only the Add button is shown. Spawn failure sets a notice
				// and a warning, while success also switches the target to P2.
				if (!TestCompanion.Avatar)
				{
					AddScrollButton(page, "Add Local P2", delegate
					{
						RustyTestPanel.Invoke(delegate
						{
							if (!TestCompanion.Spawn(localAvatar))
							{
								RustyTestPanel.Notice = "Wait until your Semibot has spawned and try again.";
								Plugin.LogWarning(RustyTestPanel.Notice);
							}
							else
							{
								RustyTestPanel.TargetP2 = true;
								RustyTestPanel.Notice = "Local P2 is ready.";
							}
							RefreshTestLab();
						});
					});
				}
				else
				{
					AddScrollButton(page, "Toggle P2 Camera", delegate { RustyTestPanel.Invoke(TestCompanion.ToggleCamera); });
					AddScrollButton(page, "Remove Local P2", delegate
					{
						RustyTestPanel.Invoke(delegate
						{
							TestCompanion.Remove();
							RustyTestPanel.Notice = "Removed Local P2.";
							RefreshTestLab();
						});
					});
					// The toggle shows P2 when on and P1 when off. Changing it rebuilds the view
					// so headers and actions follow the new target.
					page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOToggle("Target Avatar", delegate(bool v)
					{
						RustyTestPanel.TargetP2 = v;
						RefreshTestLab();
					}, sv, Vector2.zero, "P2", "P1", RustyTestPanel.TargetP2).rectTransform);
				}
			}

			PlayerAvatar companionAvatar = TestCompanion.Avatar;
			// The companion is chosen only when it exists and TargetP2 is set. Otherwise the local
			// avatar is used. The choice is fixed when the page is built, so actions act on the
			// avatar captured here.
			PlayerAvatar selected = companionAvatar != null && companionAvatar && RustyTestPanel.TargetP2 ? companionAvatar : localAvatar;
			AddSectionHeader(page, "Body Controls (" + (TestCompanion.Is(selected) ? "Local P2" : "P1") + ")");
			AddWrappedLabel(page, RustyTestPanel.FormatAvatarState(localAvatar, "P1"), 12f, 1f, 1f);
			PlayerAvatar companion = TestCompanion.Avatar;
			if (companion != null && companion)
				AddWrappedLabel(page, RustyTestPanel.FormatAvatarState(companion, "P2 (" + TestCompanion.Health + " HP)"), 12f, 1f, 2f);
			// The stored index is clamped so the slider's starting label is always a valid entry.
			int index = Mathf.Clamp(RustyTestPanel.SelectedPartIndex, 0, PartLabels.Length - 1);
			page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOSlider("Body Part", "Target part for rust, detach, and practice pull actions.", delegate(int idx)
			{
				RustyTestPanel.SelectedPartIndex = Mathf.Clamp(idx, 0, PartLabels.Length - 1);
			}, sv, PartLabels, PartLabels[index], default(Vector2), "", "", REPOSlider.BarBehavior.UpdateWithValue).rectTransform);
			AddScrollButton(page, "+60 Rust to Part", delegate
			{
				RustyTestPanel.Invoke(delegate
				{
					// The cast clamps to 0..4, the five entries of PartLabels.
					Part part = (Part)Mathf.Clamp(RustyTestPanel.SelectedPartIndex, 0, 4);
					// The rust is applied through the state keyed by the target's Steam ID, then
					// broadcast so every client sees the new value.
					net.GetOrCreateState(selected.steamID).Corrode(part, 60f);
					net.BroadcastFullState();
					RustyTestPanel.Notice = "Added +60 rust to " + PartInfo.DisplayName(part) + ".";
					RefreshTestLab();
				});
			});
			AddScrollButton(page, "Detach Selected Part", delegate
			{
				RustyTestPanel.Invoke(delegate
				{
					Part part = (Part)Mathf.Clamp(RustyTestPanel.SelectedPartIndex, 0, 4);
					// A false result from SeverAndSpawnOnHost is reported as the part already
					// being detached.
					RustyTestPanel.Notice = (net.SeverAndSpawnOnHost(selected, part, "practice lab")
						? ("Detached " + PartInfo.DisplayName(part) + ".")
						: "Part already detached.");
					RefreshTestLab();
				});
			});
			AddScrollButton(page, "Restore All Limbs & Rust", delegate
			{
				RustyTestPanel.Invoke(delegate
				{
					net.GetOrCreateState(selected.steamID).RepairAll();
					// Restoring the companion also clears its dead flag.
					if (TestCompanion.Is(selected))
						TestCompanion.SetDead(false);
					net.BroadcastFullState();
					RustyTestPanel.Notice = "Restored all limbs and cleared rust.";
					RefreshTestLab();
				});
			});
			if (TestCompanion.Avatar)
			{
				AddScrollButton(page, "Practice Co-op Pull", delegate
				{
					RustyTestPanel.Invoke(delegate
					{
						Part part = (Part)Mathf.Clamp(RustyTestPanel.SelectedPartIndex, 0, 4);
						// The puller is the other avatar: P1 pulls when P2 is the target, and P2
						// pulls otherwise.
						PlayerAvatar puller = TestCompanion.Is(selected) ? localAvatar : TestCompanion.Avatar;
						// The pull needs the two avatars within 3 units. Because &&
						// short-circuits, no rip is attempted when they are farther apart.
						RustyTestPanel.Notice = ((Vector3.Distance(puller.transform.position, selected.transform.position) <= 3f && net.TryCoopRipPartOnHost(puller, selected, part, Plugin.Instance.GetPartWorldPosition(selected, part), Plugin.Instance.GetPartWorldRotation(selected, part)))
							? "Pull applied."
							: "Pull rejected (check distance, part & cooldown).");
						RefreshTestLab();
					});
				});
			}

			AddSectionHeader(page, "Spawn & Shop");
			AddScrollButton(page, "Spawn Stainless Cleaner", delegate { RustyTestPanel.SpawnItem(ShopItems.StainlessItem, localAvatar); });
			AddScrollButton(page, "Spawn Rust Sandpaper", delegate { RustyTestPanel.SpawnItem(ShopItems.SandpaperItem, localAvatar); });
			AddScrollButton(page, "Spawn Repair Pod", delegate { RustyTestPanel.SpawnItem(ShopItems.RepairPodItem, localAvatar); });
			AddScrollButton(page, "Grant $50K Currency", delegate
			{
				RustyTestPanel.Invoke(delegate
				{
					// The value 50 is shown as $50K. It is set both in run stats and, if a shop
					// manager exists, as the shop's total.
					SemiFunc.StatSetRunCurrency(50);
					if (ShopManager.instance)
						ShopManager.instance.totalCurrency = 50;
					RustyTestPanel.Notice = "Set team currency to $50K.";
					RefreshTestLab();
				});
			});
			// The shop jump is offered only while the run is not already in a shop level.
			if (!SemiFunc.RunIsShop())
			{
				AddScrollButton(page, "Go to Shop Level", delegate
				{
					CloseAll();
					RustyTestPanel.Invoke(delegate { RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop); });
				});
			}
		}

		page.AddElement(delegate(Transform p)
		{
			MenuAPI.CreateREPOButton("Close", delegate { CloseAll(page); }, p, new Vector2(66f, 18f));
		});
		// The Hub button appears only when the lab was opened from the hub.
		if (fromHub)
		{
			page.AddElement(delegate(Transform p)
			{
				MenuAPI.CreateREPOButton("Hub", OpenHub, p, new Vector2(205f, 18f));
			});
		}
		return page;
	}

	/// <summary>
	/// Builds the scenario checklist for the selected group, with mark and clear buttons, and then
	/// the component check lines.
	/// </summary>
	private static REPOPopupPage BuildTestLabRightPage()
	{
		REPOPopupPage right = CreateRightPage("Scenarios", 3f);
		right.maskPadding = new Padding(0f, 0f, 0f, 20f);
		// A stored group index outside the list is clamped, so the filter always names a real
		// group.
		int index = Mathf.Clamp(RustyTestPanel.SelectedGroupIndex, 0, RustyTestPanel.Groups.Length - 1);
		string group = RustyTestPanel.Groups[index];
		right.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOSlider("Group", "Filter manual & co-op verification checklist by category.", delegate(int idx)
		{
			int clamped = Mathf.Clamp(idx, 0, RustyTestPanel.Groups.Length - 1);
			// Only an actual change triggers a rebuild, so moving the slider onto the same value
			// does not rebuild the pages.
			if (clamped != RustyTestPanel.SelectedGroupIndex)
			{
				RustyTestPanel.SelectedGroupIndex = clamped;
				RefreshTestLab();
			}
		}, sv, RustyTestPanel.Groups, group, default(Vector2), "", "", REPOSlider.BarBehavior.UpdateWithValue).rectTransform);

		for (int i = 0; i < RustyTestPanel.Scenarios.Length; i++)
		{
			RustyTestPanel.Scenario scenario = RustyTestPanel.Scenarios[i];
			if (scenario.Group != group)
				continue;
			// The index is copied into a local, because a for-loop variable is shared by every
			// closure made in the loop.
			int scenarioIndex = i;
			// Scenarios that need a room but lack two actors get no mark buttons. They show "Needs
			// 2 Clients" unless a result is already stored.
			bool lacksActors = scenario.NeedsRoom && !RustyTestPanel.HasTwoActors;
			string result;
			// Any stored result containing PASS shows green and everything else red. For example,
			// "Manual FAIL" shows red.
			string status = (RustyTestPanel.Results.TryGetValue(scenarioIndex, out result) ? (result.Contains("PASS", StringComparison.Ordinal) ? ("<color=#7CF09A>" + result + "</color>") : ("<color=#FF4433>" + result + "</color>")) : (lacksActors ? "<color=#FFCC44>Needs 2 Clients</color>" : "<color=#8B96A2>Pending</color>"));
			AddWrappedLabel(right, "<b>" + scenario.Name + "</b>  ·  " + status, 13.5f, 8f, 1f);
			AddWrappedLabel(right, "<color=#BCC5CE>" + scenario.Steps + "</color>", 11.5f, 0f, 3f);
			if (!lacksActors)
			{
				AddScrollButton(right, "  [PASS] Mark Passed", delegate
				{
					RustyTestPanel.Results[scenarioIndex] = "Manual PASS";
					RefreshTestLab();
				});
				AddScrollButton(right, "  [FAIL] Mark Failed", delegate
				{
					RustyTestPanel.Results[scenarioIndex] = "Manual FAIL";
					RefreshTestLab();
				});
			}
			// Clear is shown only when a result exists for the scenario.
			if (RustyTestPanel.Results.ContainsKey(scenarioIndex))
			{
				AddScrollButton(right, "  Clear Status", delegate
				{
					RustyTestPanel.Results.Remove(scenarioIndex);
					RefreshTestLab();
				});
			}
		}
		if (RustyTestPanel.ComponentResults.Count > 0)
		{
			AddSectionHeader(right, "Component Checks");
			foreach (string check in RustyTestPanel.ComponentResults)
			{
				// Component lines starting with PASS show green and all others red.
				AddWrappedLabel(right, check.StartsWith("PASS", StringComparison.Ordinal) ? "<color=#7CF09A>" + check + "</color>" : "<color=#FF4433>" + check + "</color>", 12f, 1f, 1f);
			}
		}
		return right;
	}

	/// <summary>
	/// Every created page is registered at once, so Escape or a rebuild can find it. Its Escape
	/// handler closes the whole menu and passes the page itself in.
	/// </summary>
	private static REPOPopupPage CreateLeftPage(string header, float spacing)
	{
		REPOPopupPage page = MenuAPI.CreateREPOPopupPage(header, REPOPopupPage.PresetSide.Left, false, true, spacing);
		_ownedPages.Add(page);
		page.onEscapePressed = () => { CloseAll(page); return false; };
		return page;
	}

	private static REPOPopupPage CreateRightPage(string header, float spacing)
	{
		REPOPopupPage page = MenuAPI.CreateREPOPopupPage(header, REPOPopupPage.PresetSide.Right, false, false, spacing);
		_ownedPages.Add(page);
		page.onEscapePressed = () => { CloseAll(page); return false; };
		return page;
	}

	/// <summary>
	/// The pair fields are set before the pages open, so a close triggered during opening still
	/// reaches both pages.
	/// </summary>
	private static void OpenPair(REPOPopupPage left, REPOPopupPage right)
	{
		_leftPage = left;
		_rightPage = right;
		_ownedPages.Add(left);
		_ownedPages.Add(right);
		left.OpenPage(false);
		right.OpenPage(true);
	}

	/// <summary>
	/// Headers are upper-cased, bold and orange at size 15, with 10 units of space above.
	/// </summary>
	private static void AddSectionHeader(REPOPopupPage page, string title)
	{
		page.AddElementToScrollView(delegate(Transform sv)
		{
			REPOLabel label = MenuAPI.CreateREPOLabel("<color=#FFB43B>" + title.ToUpperInvariant() + "</color>", sv);
			label.labelTMP.fontSize = 15f;
			label.labelTMP.fontStyle = FontStyles.Bold;
			return label.rectTransform;
		}, 10f, 2f);
	}

	/// <summary>
	/// The text's height is measured at a width of 268, and the label is sized to it so the scroll
	/// layout reserves the whole wrapped block. For example, a preferred height of 40 gives 44, and
	/// short text never drops below 18.
	/// </summary>
	private static void AddWrappedLabel(REPOPopupPage page, string text, float fontSize = 13f, float topPadding = 2f, float bottomPadding = 2f)
	{
		page.AddElementToScrollView(delegate(Transform sv)
		{
			REPOLabel label = MenuAPI.CreateREPOLabel(text, sv);
			TextMeshProUGUI labelTMP = label.labelTMP;
			labelTMP.fontSize = fontSize;
			labelTMP.textWrappingMode = TextWrappingModes.Normal;
			labelTMP.overflowMode = TextOverflowModes.Overflow;
			labelTMP.richText = true;
			Vector2 preferredValues = labelTMP.GetPreferredValues(text, 268f, 0f);
			label.rectTransform.sizeDelta = new Vector2(268f, Mathf.Max(18f, preferredValues.y + 4f));
			return label.rectTransform;
		}, topPadding, bottomPadding);
	}

	private static void AddScrollButton(REPOPopupPage page, string text, Action onClick)
	{
		page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOButton(text, onClick, sv).rectTransform, 2f, 2f);
	}

	/// <summary>
	/// Toggles save the config but, unlike sliders, never broadcast.
	/// </summary>
	private static void AddToggle(REPOPopupPage page, string title, ConfigEntry<bool> entry)
	{
		page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOToggle(title, delegate(bool v)
		{
			entry.Value = v;
			Plugin.Instance?.Config.Save();
		}, sv, Vector2.zero, "ON", "OFF", entry.Value).rectTransform);
	}

	/// <summary>
	/// Every slider move clamps the value, saves the file and, on the host or in single player,
	/// broadcasts the full state.
	/// </summary>
	private static void AddFloatSlider(REPOPopupPage page, string title, string description, ConfigEntry<float> entry, float min, float max, int precision, string prefix = "", string postfix = "")
	{
		page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOSlider(title, description, delegate(float v)
		{
			entry.Value = Mathf.Clamp(v, min, max);
			Plugin.Instance?.Config.Save();
			if (SemiFunc.IsMasterClientOrSingleplayer())
				Plugin.Instance?.Network.BroadcastFullState();
		}, sv, Vector2.zero, min, max, precision, Mathf.Clamp(entry.Value, min, max), prefix, postfix, REPOSlider.BarBehavior.UpdateWithValue).rectTransform);
	}

	private static void AddIntSlider(REPOPopupPage page, string title, string description, ConfigEntry<int> entry, int min, int max, string prefix = "", string postfix = "")
	{
		page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOSlider(title, description, delegate(int v)
		{
			entry.Value = Mathf.Clamp(v, min, max);
			Plugin.Instance?.Config.Save();
			if (SemiFunc.IsMasterClientOrSingleplayer())
				Plugin.Instance?.Network.BroadcastFullState();
		}, sv, Vector2.zero, min, max, Mathf.Clamp(entry.Value, min, max), prefix, postfix, REPOSlider.BarBehavior.UpdateWithValue).rectTransform);
	}

	/// <summary>
	/// The stored fraction times 100 is rounded and clamped for display. For example, 0.25 shows
	/// 25, while 1.2 on a 0–85 slider shows 85.
	/// </summary>
	private static void AddPercentSlider(REPOPopupPage page, string title, string description, ConfigEntry<float> entry, int minPct, int maxPct)
	{
		int currentPct = Mathf.Clamp(Mathf.RoundToInt(entry.Value * 100f), minPct, maxPct);
		page.AddElementToScrollView((Transform sv) => MenuAPI.CreateREPOSlider(title, description, delegate(int pct)
		{
			entry.Value = Mathf.Clamp(pct, minPct, maxPct) / 100f;
			Plugin.Instance?.Config.Save();
			if (SemiFunc.IsMasterClientOrSingleplayer())
				Plugin.Instance?.Network.BroadcastFullState();
		}, sv, Vector2.zero, minPct, maxPct, currentPct, "", "%", REPOSlider.BarBehavior.UpdateWithValue).rectTransform);
	}
}
