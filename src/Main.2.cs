/*
 * Keeps a saved list of favorite players, finds which public lobbies they are in, and shows that
 * in BoneMenu pages with join and wait buttons. OnInitializeMelon loads the favorites and panel
 * settings, creates the wrist panel and builds the menu. Scan hands the favorites to
 * FusionBridge.ScanFavorites, and its callback refills _status; RefreshPages then rebuilds both
 * list pages from _status and FavoritesStore. StartWait only queues a favorite whose last scanned
 * lobby is full. OnLateUpdate ticks the panel and the waitlist every frame, and TickWaitlist keeps
 * at most one FusionBridge poll in flight, whose results HandleWaitResults applies to _waitlist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace FavoritesMod;

/// <summary>
/// Fusion Favorites: save friends, then in any lobby pull up a BoneMenu panel to
/// see which of them are playing, which lobby they're in, and join with one button.
///
/// Menu: Main > Fusion Favorites.
/// </summary>
public class Main : MelonMod
{
    /// <summary>
    /// Assigned in OnInitializeMelon, so it is null until the mod has initialized.
    /// </summary>
    public static Main Instance { get; private set; }

    /// <summary>
    /// Created in BuildMenu. RefreshPages clears and refills _addPage and _favoritesPage, so
    /// calling it before BuildMenu would throw a NullReferenceException.
    /// </summary>
    private Page _root, _addPage, _favoritesPage;

    // The lobby each ONLINE favorite is in, keyed by PlayerId.
    private readonly Dictionary<string, LobbyStatus> _status = new();
    /// <summary>
    /// True from the moment Scan starts until the ScanFavorites callback runs. While it is set,
    /// another Scan call only shows a notice.
    /// </summary>
    private bool _scanning;

    // The wrist panel. Settings are saved and restored on their own, separate from the menu.
    private PanelSettings _panelSettings;
    /// <summary>
    /// Null until OnInitializeMelon creates it, which is why OnLateUpdate calls it with ?.
    /// </summary>
    private WristPanel _panel;
    private bool _panelErrorLogged;

    // Timing uses Time.unscaledTime. An error inside LateUpdate would repeat every frame,
    // so each one is logged once.
    private const float WaitPollSeconds = 6f;       // don't poll the server any faster than this
    private const float WaitMaxSeconds = 20f * 60f; // give up on a waitlist entry after 20 minutes
    private const int WaitMissesBeforeCancel = 2;   // one missed scan is not treated as a real failure
    /// <summary>
    /// True while a PollWaitlist request is waiting for its callback. The callback clears it, and
    /// TickWaitlist also clears it after 30 seconds.
    /// </summary>
    private bool _waitPolling;
    private float _waitPollStartedAt;
    /// <summary>
    /// The earliest unscaledTime at which the next poll may start. StartWait sets it to 0 so the
    /// next tick can poll at once.
    /// </summary>
    private float _nextWaitPoll;
    private bool _waitErrorLogged;

    // Scans run only when asked. ScanIsStale reports whether the last one is older than MinScanAge.
    private float _lastScanTime = -999f;
    private const float MinScanAge = 60f;

    /// <summary>Lobby data for favorites currently online. Key is the favorite's PlayerId.</summary>
    internal Dictionary<string, LobbyStatus> Status => _status;

    internal bool IsScanning => _scanning;
    /// <summary>
    /// For example, after a scan at 100 s this is false at 150 s (gap 50) and true at 161 s (gap
    /// 61).
    /// </summary>
    internal bool ScanIsStale => UnityEngine.Time.unscaledTime - _lastScanTime > MinScanAge;

    /// <summary>
    /// Order matters here. BuildMenu ends with RefreshPages, which reads FavoritesStore.Favorites,
    /// and its settings buttons use _panel and _panelSettings, so both stores are loaded and the
    /// panel is created first.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Instance = this;
        FavoritesStore.Load();

        _panelSettings = PanelSettingsStore.Load();
        _panel = new WristPanel(_panelSettings);

        BuildMenu();
        LoggerInstance.Msg($"Loaded {FavoritesStore.Favorites.Count} favorite(s).");
    }

    public override void OnLateUpdate()
    {
        // The panel update and the waitlist tick are in separate try blocks, so an exception in
        // one does not stop the other from running.
        try { _panel?.Update(); }
        catch (Exception ex)
        {
            if (!_panelErrorLogged)
            {
                _panelErrorLogged = true;
                LoggerInstance.Error($"Wrist panel error (logged once): {ex}");
            }
        }

        try { TickWaitlist(); }
        catch (Exception ex)
        {
            if (!_waitErrorLogged)
            {
                _waitErrorLogged = true;
                LoggerInstance.Error($"Waitlist error (logged once): {ex}");
            }
        }
    }

    // ----------------------------------------------------------- waitlist

    /// <summary>The favorites we're currently waiting for. Read-only; only this class changes it.</summary>
    internal IReadOnlyList<WaitEntry> WaitEntries => _waitlist;

    private readonly List<WaitEntry> _waitlist = new();

    /// <summary>
    /// Matches by PlayerId, not by object, so a different FavoritePlayer instance for the same
    /// player still counts as waiting.
    /// </summary>
    internal bool IsWaiting(FavoritePlayer fav) =>
        _waitlist.Any(w => w.Fav.PlayerId == fav.PlayerId);

    internal void StartWait(FavoritePlayer fav)
    {
        // Order of checks: a duplicate is refused first, then a scanned lobby is required, and
        // only a full lobby is queued.
        if (IsWaiting(fav)) { Notify($"Already waiting for {fav.Name}."); return; }

        // Needs a _status entry from the last scan with a non-empty LobbyKey. Without one there is
        // no lobby to watch.
        if (!_status.TryGetValue(fav.PlayerId, out var st) || string.IsNullOrEmpty(st.LobbyKey))
        {
            Notify("Scan first, so I know which lobby they're in."); return;
        }
        // A lobby with room skips the list and goes straight to FusionBridge.TryJoin, with Notify
        // used for its messages.
        if (!st.Full)
        {
            // There's room already, just join rather than sitting on a list.
            FusionBridge.TryJoin(fav, Notify);
            return;
        }

        // The entry takes its lobby key and name from the last scan. StartedAt is what the
        // 20-minute prune in TickWaitlist measures from.
        _waitlist.Add(new WaitEntry
        {
            Fav = fav, LobbyKey = st.LobbyKey, LobbyName = st.LobbyName,
            StartedAt = UnityEngine.Time.unscaledTime,
        });
        _nextWaitPoll = 0f;
        Notify($"Waiting for a spot in {fav.Name}'s lobby. I'll join when there's room, if they're still in it.");
        RefreshPages();
    }

    internal void CancelWait(FavoritePlayer fav)
    {
        // Removes every entry with this PlayerId but only notifies when one existed. The pages are
        // refreshed in both cases so the button label updates.
        if (_waitlist.RemoveAll(w => w.Fav.PlayerId == fav.PlayerId) > 0)
            Notify($"Stopped waiting for {fav.Name}.");
        RefreshPages();
    }

    private void TickWaitlist()
    {
        // With an empty list the in-flight flag is reset. A late callback is then harmless,
        // because HandleWaitResults skips entries no longer listed.
        if (_waitlist.Count == 0) { _waitPolling = false; return; }

        float now = UnityEngine.Time.unscaledTime;

        // Safety net in case the poll callback never arrives.
        if (_waitPolling && now - _waitPollStartedAt > 30f) _waitPolling = false;

        if (_waitPolling) return;
        if (now < _nextWaitPoll) return;

        // Prune entries that have been waiting too long, without bothering the network.
        bool prunedAny = false;
        // Walks backwards because RemoveAt shifts the later items down, which would skip an entry
        // in a forward loop.
        for (int i = _waitlist.Count - 1; i >= 0; i--)
        {
            // WaitMaxSeconds is 1200, so an entry started at 100 s is pruned on the first tick
            // after 1300 s.
            if (now - _waitlist[i].StartedAt > WaitMaxSeconds)
            {
                Notify($"Stopped waiting for {_waitlist[i].Fav.Name} (20 minutes passed).");
                _waitlist.RemoveAt(i);
                prunedAny = true;
            }
        }
        if (prunedAny) RefreshPages();
        // When pruning empties the list, no poll is sent.
        if (_waitlist.Count == 0) return;

        _waitPolling = true;
        _waitPollStartedAt = now;
        // The next poll is timed from the start of this one, not from when the reply arrives. A
        // reply that takes longer than 6 s still blocks the next poll through _waitPolling.
        _nextWaitPoll = now + WaitPollSeconds;

        // ToList passes a copy, so StartWait or CancelWait running while the request is out does
        // not change the list the poll is working on.
        FusionBridge.PollWaitlist(_waitlist.ToList(), results =>
        {
            _waitPolling = false;
            HandleWaitResults(results);
        });
    }

    /// <summary>
    /// Applies one poll's results, entry by entry. It only changes _waitlist and the pages, and it
    /// refreshes the pages once at the end if anything was removed.
    /// </summary>
    private void HandleWaitResults(List<(WaitEntry entry, WaitState state, Action join)> results)
    {
        bool changed = false;

        foreach (var (entry, state, join) in results)
        {
            // Skips results for entries that were cancelled or pruned while the poll was out.
            if (!_waitlist.Contains(entry)) continue;

            switch (state)
            {
                case WaitState.Waiting:
                    // Any good result resets the miss count, so only consecutive misses lead to a
                    // cancel.
                    entry.Misses = 0;
                    break;

                case WaitState.LobbyGone:
                case WaitState.FriendLeft:
                    // With WaitMissesBeforeCancel at 2, a LobbyGone result leaves Misses at 1 and
                    // keeps the entry. A FriendLeft on the next poll makes it 2 and removes it,
                    // unless a Waiting result came in between.
                    entry.Misses++;
                    if (entry.Misses >= WaitMissesBeforeCancel)
                    {
                        Notify(state == WaitState.FriendLeft
                            ? $"{entry.Fav.Name} left that lobby, so I stopped waiting."
                            : $"{entry.Fav.Name}'s lobby closed, so I stopped waiting.");
                        _waitlist.Remove(entry);
                        changed = true;
                    }
                    break;

                case WaitState.JoinNow:
                    // A user who is hosting is never moved. Say so and step out of the way.
                    if (FusionBridge.IsHostingServer())
                    {
                        Notify($"A spot opened in {entry.Fav.Name}'s lobby, but you're hosting, " +
                               "so I didn't move you. Join them yourself if you want.");
                        _waitlist.Remove(entry);
                        changed = true;
                        break;
                    }

                    Notify($"A spot opened! Joining {entry.Fav.Name}'s lobby...");
                    // The whole list is cleared before joining, because a join ends every other
                    // wait too. The return then skips the remaining results and the final refresh,
                    // which is why RefreshPages is called here.
                    _waitlist.Clear();
                    // A failed join is logged, and the exception does not reach the poll callback.
                    try { join?.Invoke(); }
                    catch (Exception ex) { LoggerInstance.Error("Waitlist join failed: " + ex.Message); }
                    RefreshPages();
                    return;
            }
        }

        if (changed) RefreshPages();
    }

    // ------------------------------------------------------------- menu

    private void BuildMenu()
    {
        // Root page under BoneMenu's main page. The add and favorites subpages are filled by
        // RefreshPages, not here.
        _root = Page.Root.CreatePage("Fusion Favorites", Color.cyan, 0, true);

        _root.CreateFunction("Scan for friends", Color.green, Scan);

        _addPage = _root.CreatePage("Add from this lobby", Color.white, 0, true);
        _favoritesPage = _root.CreatePage("My favorites", Color.yellow, 0, true);

        _root.CreateFunction("Refresh lists", Color.gray, RefreshPages);

        BuildPanelSettingsMenu();
        // Runs last because it fills _addPage and _favoritesPage, which are created just above.
        RefreshPages();
    }

    private void TogglePanel() => _panel.Toggle();

    /// <summary>Change a setting, save it, and confirm with the new size. Used by every panel-settings button.</summary>
    private void Tweak(string what, Action<PanelSettings> change)
    {
        // Changes the same PanelSettings object that was passed to the WristPanel constructor,
        // saves it to disk, and reports the resulting Scale.
        change(_panelSettings);
        PanelSettingsStore.Save(_panelSettings);
        Notify($"{what} (size {_panelSettings.Scale:0.0}x)");
    }

    /// <summary>
    /// Buttons for the wrist panel. Everything is saved, so it stays where you set it.
    /// </summary>
    private void BuildPanelSettingsMenu()
    {
        var page = _root.CreatePage("Wrist panel", Color.white, 0, true);

        page.CreateFunction("Open or close panel", Color.green, TogglePanel);

        // Each press moves the value by 0.01 and clamps it to 0.04–0.20 m, so a press at 0.20
        // leaves it at 0.20.
        page.CreateFunction("Wrist tap area bigger", Color.white,
            () => Tweak("Tap area bigger", p => p.TapRadius = Mathf.Clamp(p.TapRadius + 0.01f, 0.04f, 0.20f)));
        page.CreateFunction("Wrist tap area smaller", Color.white,
            () => Tweak("Tap area smaller", p => p.TapRadius = Mathf.Clamp(p.TapRadius - 0.01f, 0.04f, 0.20f)));

        // Steps of 0.1 clamped to 0.4–2.5, e.g. 2.45 + 0.1 = 2.55 becomes 2.5.
        page.CreateFunction("Bigger", Color.white,
            () => Tweak("Bigger", p => p.Scale = Mathf.Clamp(p.Scale + 0.1f, 0.4f, 2.5f)));
        page.CreateFunction("Smaller", Color.white,
            () => Tweak("Smaller", p => p.Scale = Mathf.Clamp(p.Scale - 0.1f, 0.4f, 2.5f)));

        page.CreateFunction("Move away from arm", Color.white,
            () => Tweak("Moved out", p => p.Up = Mathf.Clamp(p.Up + 0.01f, -0.10f, 0.30f)));
        page.CreateFunction("Move closer to arm", Color.white,
            () => Tweak("Moved in", p => p.Up = Mathf.Clamp(p.Up - 0.01f, -0.10f, 0.30f)));

        page.CreateFunction("Move toward elbow", Color.white,
            () => Tweak("Toward elbow", p => p.Along = Mathf.Clamp(p.Along + 0.01f, -0.20f, 0.30f)));
        page.CreateFunction("Move toward hand", Color.white,
            () => Tweak("Toward hand", p => p.Along = Mathf.Clamp(p.Along - 0.01f, -0.20f, 0.30f)));

        page.CreateFunction("Nudge left", Color.white,
            () => Tweak("Nudged left", p => p.Side = Mathf.Clamp(p.Side + 0.01f, -0.20f, 0.20f)));
        page.CreateFunction("Nudge right", Color.white,
            () => Tweak("Nudged right", p => p.Side = Mathf.Clamp(p.Side - 0.01f, -0.20f, 0.20f)));

        page.CreateFunction("Pointer higher", Color.cyan,
            () => Tweak("Pointer higher", p => p.PointerNudgeUp = Mathf.Clamp(p.PointerNudgeUp + 0.01f, -0.10f, 0.15f)));
        page.CreateFunction("Pointer lower", Color.cyan,
            () => Tweak("Pointer lower", p => p.PointerNudgeUp = Mathf.Clamp(p.PointerNudgeUp - 0.01f, -0.10f, 0.15f)));

        page.CreateFunction("Pointer farther ahead", Color.cyan,
            () => Tweak("Pointer ahead", p => p.PointerNudgeAhead = Mathf.Clamp(p.PointerNudgeAhead + 0.01f, -0.15f, 0.30f)));
        page.CreateFunction("Pointer closer to hand", Color.cyan,
            () => Tweak("Pointer back", p => p.PointerNudgeAhead = Mathf.Clamp(p.PointerNudgeAhead - 0.01f, -0.15f, 0.30f)));

        // These values match the property defaults in PanelSettings, and Tweak saves them straight
        // away.
        page.CreateFunction("Reset position and size", Color.red, () => Tweak("Reset", p =>
        {
            p.Scale = 1f; p.Up = 0f; p.Along = 0f; p.Side = 0f;
            p.PointerNudgeUp = 0.02f; p.PointerNudgeAhead = 0f; p.TapRadius = 0.08f;
        }));
    }

    internal void Scan()
    {
        if (_scanning) { Notify("Already scanning..."); return; }
        _scanning = true;
        // The stale timer starts when the scan begins, not when results arrive.
        _lastScanTime = UnityEngine.Time.unscaledTime;
        Notify("Scanning public lobbies...");

        FusionBridge.ScanFavorites(FavoritesStore.Favorites, found =>
        {
            _scanning = false;
            // Clearing before refilling means a favorite not found in this scan shows as offline,
            // rather than keeping old lobby data.
            _status.Clear();

            bool changed = false;
            foreach (var fav in FavoritesStore.Favorites)
            {
                // Only favorites still in the store when the callback runs are recorded. Found
                // entries for other players are ignored.
                if (!found.TryGetValue(fav.PlayerId, out var st)) continue;
                _status[fav.PlayerId] = st;
                fav.LastSeen = DateTime.UtcNow;
                fav.LastLevel = st.Level;
                fav.LastLobby = st.LobbyName;
                changed = true;
            }
            // The file is written once per scan, and only when at least one favorite's last-seen
            // data changed.
            if (changed) FavoritesStore.Save();

            Notify($"{_status.Count} of {FavoritesStore.Favorites.Count} favorites online");
            RefreshPages();
        });
    }

    internal void RefreshPages()
    {
        // Both pages are emptied and rebuilt from scratch, so every call reflects the current
        // _status, favorites and waitlist.
        _addPage.RemoveAll();
        _favoritesPage.RemoveAll();

        var here = FusionBridge.GetPlayersInCurrentLobby();
        if (here.Count == 0)
            _addPage.CreateFunction("(nobody else here)", Color.gray, () => { });

        foreach (var p in here)
        {
            var player = p;
            _addPage.CreateFunction($"Add {player.Name}", Color.white, () =>
            {
                // Add returns false for a player already saved, and the message then says the
                // saved name was refreshed.
                Notify(FavoritesStore.Add(player) ? $"Added {player.Name}" : $"{player.Name} was already saved (name refreshed)");
                RefreshPages();
            });
        }

        _favoritesPage.CreateFunction("Scan now", Color.green, Scan);

        if (FavoritesStore.Favorites.Count == 0)
        {
            _favoritesPage.CreateFunction("(no favorites yet)", Color.gray, () => { });
            return;
        }

        // Online first, then alphabetical.
        var ordered = FavoritesStore.Favorites
            .OrderByDescending(f => _status.ContainsKey(f.PlayerId))
            .ThenBy(f => f.Name);

        foreach (var fav in ordered.ToList())
        {
            bool online = _status.TryGetValue(fav.PlayerId, out var st);
            // An online favorite with an empty Level shows as "Name - online", and an offline one
            // shows just the name.
            string line = online ? $"{fav.Name} - {(string.IsNullOrEmpty(st.Level) ? "online" : st.Level)}" : fav.Name;
            var sub = _favoritesPage.CreatePage(line, online ? Color.green : Color.gray, 0, true);
            // Offline favorites get a null status, which makes BuildProfile show the offline
            // layout.
            BuildProfile(sub, fav, online ? st : null);
        }
    }

    /// <summary>
    /// Fills one favorite's subpage. Online shows join or wait controls plus the scanned lobby
    /// details, offline shows last-seen info and a join attempt, and both end with the note and
    /// Remove. The buttons with empty actions are just labels.
    /// </summary>
    private void BuildProfile(Page page, FavoritePlayer fav, LobbyStatus st)
    {
        if (st != null)
        {
            if (st.Full)
            {
                page.CreateFunction($"Lobby full ({st.Players}/{st.MaxPlayers})", Color.red, () => { });
                // The label depends on the waitlist when the page is built, so StartWait and
                // CancelWait call RefreshPages to swap it.
                if (IsWaiting(fav))
                {
                    page.CreateFunction("Waiting for a spot... (cancel)", Color.yellow, () => CancelWait(fav));
                }
                else
                {
                    page.CreateFunction("Wait for a spot", Color.yellow, () => StartWait(fav));
                }
            }
            else
            {
                page.CreateFunction("Join lobby", Color.green, () => FusionBridge.TryJoin(fav, Notify));
            }
            page.CreateFunction($"Map: {Or(st.Level, "unknown")}", Color.cyan, () => { });
            if (!string.IsNullOrEmpty(st.Gamemode))
            {
                page.CreateFunction($"Gamemode: {st.Gamemode}", Color.white, () => { });
            }
            page.CreateFunction($"Lobby: {Or(st.LobbyName, "unnamed")}", Color.white, () => { });
            page.CreateFunction($"Host: {Or(st.HostName, "unknown")}", Color.white, () => { });
            page.CreateFunction($"Players: {st.Players}/{st.MaxPlayers}", Color.white, () => { });
            page.CreateFunction($"Privacy: {Or(st.Privacy, "unknown")}", Color.white, () => { });
            page.CreateFunction($"Voice chat: {OnOff(st.Voice)}", Color.white, () => { });
            page.CreateFunction($"Mortality: {OnOff(st.Mortality)}", Color.white, () => { });
            page.CreateFunction($"Friendly fire: {OnOff(st.FriendlyFire)}", Color.white, () => { });
            page.CreateFunction($"Nametags: {OnOff(st.NameTags)}", Color.white, () => { });
            if (!string.IsNullOrEmpty(st.Version))
            {
                page.CreateFunction($"Fusion version: {st.Version}", Color.gray, () => { });
            }
            // At most six names are listed, e.g. nine players show six names plus " +3 more".
            if (st.PlayerNames.Count > 0)
            {
                var names = string.Join(", ", st.PlayerNames.Take(6));
                if (st.PlayerNames.Count > 6) names += $" +{st.PlayerNames.Count - 6} more";
                page.CreateFunction($"In lobby: {names}", Color.gray, () => { });
            }
            page.CreateFunction($"Scanned {Ago(st.ScannedAt)}", Color.gray, () => { });
        }
        else
        {
            page.CreateFunction("Not in a public lobby right now", Color.gray, () => { });

            if (fav.LastSeen.HasValue)
            {
                var level = string.IsNullOrEmpty(fav.LastLevel) ? "" : $" on {fav.LastLevel}";
                page.CreateFunction($"Last seen {Ago(fav.LastSeen.Value)}{level}", Color.gray, () => { });
            }

            page.CreateFunction("Try to join anyway", Color.white, () => FusionBridge.TryJoin(fav, Notify));
            page.CreateFunction("Scan again", Color.green, Scan);
        }

        if (!string.IsNullOrEmpty(fav.Note))
        {
            page.CreateFunction($"Note: {fav.Note}", Color.yellow, () => { });
        }

        page.CreateFunction("Remove", Color.red, () =>
        {
            // Removes the favorite from the store and also drops its status and any wait.
            // Otherwise the online count and sort order would still include the player.
            FavoritesStore.Remove(fav);
            // Dropping the status entry too keeps the online count and ordering from still
            // counting the removed player, and any wait for their lobby ends.
            _status.Remove(fav.PlayerId);
            CancelWait(fav);
            Notify($"Removed {fav.Name}");
            RefreshPages();
        });
    }

    /// <summary>
    /// Whitespace-only values also fall back, not just null or empty ones.
    /// </summary>
    private static string Or(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static string OnOff(bool v) => v ? "on" : "off";

    /// <summary>
    /// Whole units are truncated, e.g. 59 s gives "just now", and 90 min fails the minutes check
    /// (90 ≥ 60) and gives "1 h ago" since TotalHours is 1.5.
    /// </summary>
    internal static string Ago(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span.TotalSeconds < 60) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        return $"{(int)span.TotalDays} d ago";
    }

    internal static void Notify(string message)
    {
        // The message is logged before the popup is tried, so it is kept even when the BoneLib
        // notification throws and the exception is swallowed.
        MelonLogger.Msg(message);
        try
        {
            BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
            {
                Title = "Fusion Favorites",
                Message = message,
                PopupLength = 3f,
                ShowTitleOnPopup = true
            });
        }
        catch { }
    }
}
