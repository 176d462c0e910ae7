/*
 * Drives a MelonLoader mod that keeps favourite players, finds them in public lobbies and reacts
 * to what it finds. Every frame, OnLateUpdate ticks the helper systems, the wrist panel, the
 * recently-met recorder, the full-lobby waitlist and the periodic scan, each guarded separately.
 * RunScan hands the favourites to FusionBridge.ScanFavorites and, in its callback, rebuilds
 * _status, offers follows, saves what it saw and runs the online-alert check. The waitlist, the
 * alerts and the BoneMenu pages all read _status, so a scan must finish before waiting or lobby
 * details are available. Every setting change goes through Apply or Tweak, which save at once, and
 * every message to the user goes through Notify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using MelonLoader;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using LabFusion.Voice;

namespace FavoritesMod
{
    /// <summary>
    /// The one MelonMod entry point. It publishes itself through Instance so that static helpers
    /// such as Notify can reach the current settings.
    /// </summary>
    public class Main : MelonMod
    {
        /// <summary>
        /// Set first in OnInitializeMelon. Until it is set, Notify falls back to its defaults:
        /// important-only, with no haptics.
        /// </summary>
        public static Main Instance { get; private set; }

        private Page _root;
        private Page _addPage;
        private Page _favoritesPage;
        private Page _invitePage;

        /// <summary>
        /// Holds the latest scan results, keyed by player id. Only favourites found online are
        /// present, so ContainsKey serves as the online test throughout this class.
        /// </summary>
        private readonly Dictionary<string, LobbyStatus> _status =
            new Dictionary<string, LobbyStatus>();
        /// <summary>
        /// Blocks overlapping scans until the ScanFavorites callback clears it.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// A start value of -999 makes the first scan count as stale and lets the auto-scan
        /// interval pass at once. At time 0 the gap is 0 - (-999) = 999 seconds, which is above
        /// MinScanAge and above any interval.
        /// </summary>
        private float _lastScanTime = -999f;

        private PanelSettings _panelSettings;
        private WristPanel _panel;
        /// <summary>
        /// This flag and the matching waitlist and alert flags allow only the first error of each
        /// kind into the log. An error that repeats every frame therefore does not flood it.
        /// </summary>
        private bool _panelErrorLogged;

        // A favourite in a full lobby can be waited for: the mod watches the
        // lobby and joins when there is room again.
        private readonly List<WaitEntry> _waitlist = new List<WaitEntry>();
        /// <summary>
        /// The minimum gap in seconds between two waitlist polls. The next poll is scheduled when a
        /// poll starts, not when its callback returns.
        /// </summary>
        private const float WaitPollSeconds = 6f;
        // Give up after 20 minutes, so a forgotten entry cannot join much
        // later when nobody is thinking about it any more.
        private const float WaitMaxSeconds = 20f * 60f;
        private const int WaitMissesBeforeCancel = 2;
        /// <summary>
        /// Marks a waitlist poll in flight. _waitPollStartedAt lets TickWaitlist abandon a poll
        /// whose callback has not come back after 30 seconds.
        /// </summary>
        private bool _waitPolling;
        private float _waitPollStartedAt;
        private float _nextWaitPoll;
        private bool _waitErrorLogged;

        // Important favourites who are online right now. Alerts fire when
        // someone appears here, not on every scan, so being online does not
        // mean one notification per checking period.
        private readonly HashSet<string> _importantOnline = new HashSet<string>();
        /// <summary>
        /// Counts consecutive scans in which an important favourite was not found. The count resets
        /// to zero whenever they are found.
        /// </summary>
        private readonly Dictionary<string, int> _importantMisses =
            new Dictionary<string, int>();
        private bool _alertErrorLogged;

        /// <summary>
        /// The next unscaled time at which TickRecentPlayers records the players in the current
        /// lobby.
        /// </summary>
        private float _nextRecentCapture;

        // Players met this long ago still count as "with you recently", so a
        // change of lobby shows a follow prompt rather than nothing at all.
        private const double FollowTogetherMinutes = 15.0;
        /// <summary>
        /// Maps each player id to the lobby key a follow prompt was last shown for, so each new
        /// lobby is offered only once.
        /// </summary>
        private readonly Dictionary<string, string> _followOfferedKey =
            new Dictionary<string, string>();
        /// <summary>
        /// The favourite from the most recent follow offer. It stays exposed through FollowMoved
        /// until ClearFollowMoved resets it.
        /// </summary>
        private FavoritePlayer _followMoved;

        /// <summary>
        /// The order matters. Instance is set before anything can call Notify, and the settings
        /// load before the WristPanel that takes them is built.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Instance = this;
            FavoritesStore.Load();
            _panelSettings = PanelSettingsStore.Load();
            _panel = new WristPanel(_panelSettings);
            // The handler registration and the history load each have their own try. A failure in
            // either only logs a warning, and the menu is still built.
            try
            {
                // Register Messenger's netcode handler.
                ModuleMessageManager.LoadHandlers(Assembly.GetExecutingAssembly());
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Messenger network handler unavailable: " + e.Message);
            }
            try
            {
                MessengerStore.Load();
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Messenger history unavailable: " + e.Message);
            }
            // Runs last because its RefreshPages call reads the loaded favourites and the current
            // lobby.
            BuildMenu();
            LoggerInstance.Msg($"Loaded {FavoritesStore.Favorites.Count} favorite(s).");
        }

        /// <summary>
        /// Read-only access for other code. WaitEntries exposes the live list, so it changes as
        /// entries are added or dropped.
        /// </summary>
        internal Dictionary<string, LobbyStatus> Status => _status;
        internal bool IsScanning => _scanning;
        /// <summary>
        /// True when more than MinScanAge (60 s) has passed since the last scan started. For
        /// example, a scan started at 100 s is stale from 160 s on.
        /// </summary>
        internal bool ScanIsStale => Time.unscaledTime - _lastScanTime > MinScanAge;
        internal IReadOnlyList<WaitEntry> WaitEntries => _waitlist;
        /// <summary>
        /// Flips the flag, saves it at once and rebuilds the pages so the star and the button label
        /// match.
        /// </summary>
        internal void ToggleImportant(FavoritePlayer fav)
        {
            fav.Important = !fav.Important;
            FavoritesStore.Save();
            if (fav.Important)
            {
                // Someone already online in the last scan is recorded silently. The next scan then
                // sees no transition and does not fire an "is online" alert for them.
                if (_status.ContainsKey(fav.PlayerId)) _importantOnline.Add(fav.PlayerId);
                Notify(fav.Name + " is now important. You'll get an alert when they're online.");
            }
            else
            {
                // Un-marking clears both trackers, so marking again later starts from a clean
                // state.
                _importantOnline.Remove(fav.PlayerId);
                _importantMisses.Remove(fav.PlayerId);
                Notify(fav.Name + " is no longer important.");
            }
            RefreshPages();
        }

        /// <summary>
        /// Each step has its own try, so one failing subsystem cannot stop the rest from ticking.
        /// The first four swallow errors without logging, while the recently-met step logs every
        /// failure.
        /// </summary>
        public override void OnLateUpdate()
        {
            try { FusionBridge.PollEosDirectMessages(); } catch {}
            try { Messenger.TickOutbox(); } catch {}
            try { CallSystem.Tick(); } catch {}
            try { LobbyInviteSystem.Tick(); } catch {}
            try
            {
                _panel?.Update();
            }
            catch (Exception e)
            {
                if (!_panelErrorLogged)
                {
                    _panelErrorLogged = true;
                    LoggerInstance.Error($"Wrist panel error (logged once): {e}");
                }
            }
            try { TickRecentPlayers(); }
            catch (Exception e) { LoggerInstance.Warning("Recently met scan failed: " + e.Message); }
            try
            {
                TickWaitlist();
            }
            catch (Exception e)
            {
                if (!_waitErrorLogged)
                {
                    _waitErrorLogged = true;
                    LoggerInstance.Error($"Waitlist error (logged once): {e}");
                }
            }
            try
            {
                TickAutoScan();
            }
            catch (Exception e)
            {
                if (!_alertErrorLogged)
                {
                    _alertErrorLogged = true;
                    LoggerInstance.Error($"Online alerts error (logged once): {e}");
                }
            }
        }

        /// <summary>
        /// Starts a quiet scan on a timer, but only when something would use the result: online
        /// alerts, global follow mode, or a per-favourite follow.
        /// </summary>
        private void TickAutoScan()
        {
            if (!_panelSettings.OnlineAlerts && !_panelSettings.FollowFriends &&
                !FavoritesStore.Favorites.Any(f => f.Follow))
                return;
            // An auto scan never starts while a scan or a waitlist poll is already running.
            if (_scanning || _waitPolling) return;
            // No watched friend at all (no alerts, not following anyone):
            // nothing to check, so no scanning and no lookup requests.
            if (!FavoritesStore.Favorites.Any(f => f.Important || f.Follow) &&
                !_panelSettings.FollowFriends)
                return;
            // The interval is at least one minute. AlertIntervalMinutes 2 gives 120 seconds, and 0
            // or less is raised to 1, giving 60 seconds.
            float interval = 60f * Mathf.Max(1, _panelSettings.AlertIntervalMinutes);
            // Measured from the start of the last scan, manual ones included, so a manual scan
            // also pushes the next auto scan back.
            if (Time.unscaledTime - _lastScanTime < interval) return;
            if (!FusionBridge.CanScan) return;
            // A quiet scan sends no progress notes and leaves the menu pages as they are.
            RunScan(quiet: true);
        }

        // Alert on the transition to online, not while someone stays online.
        // Being offline takes a few missed scans in a row, so one failed
        // lookup does not re-arm the alert.
        private void CheckImportantAlerts()
        {
            // Visits every favourite, so the trackers of un-marked players are cleaned up on each
            // pass.
            foreach (FavoritePlayer fav in FavoritesStore.Favorites)
            {
                if (!fav.Important)
                {
                    _importantOnline.Remove(fav.PlayerId);
                    _importantMisses.Remove(fav.PlayerId);
                    continue;
                }
                if (_status.TryGetValue(fav.PlayerId, out LobbyStatus st))
                {
                    _importantMisses[fav.PlayerId] = 0;
                    // HashSet.Add returns true only when the id was absent, which is the
                    // offline-to-online transition. With OnlineAlerts off the set is still
                    // updated, so turning alerts on later does not alert for people already
                    // online.
                    if (_importantOnline.Add(fav.PlayerId) && _panelSettings.OnlineAlerts)
                    {
                        // For example, a Level of "Hub" with 3 of 8 players gives "Name is online
                        // on Hub (3/8)". An empty level drops the " on ..." part.
                        string map = string.IsNullOrEmpty(st.Level) ? "" : " on " + st.Level;
                        NotifyImportant(fav.Name + " is online" + map +
                            $" ({st.Players}/{st.MaxPlayers})");
                    }
                }
                else
                {
                    // The first miss sets the count to 1 and keeps the player marked online. A
                    // second miss in a row sets it to 2 and removes them, so their next sighting
                    // alerts again.
                    int misses = _importantMisses.TryGetValue(fav.PlayerId, out int m) ? m + 1 : 1;
                    _importantMisses[fav.PlayerId] = misses;
                    if (misses >= 2) _importantOnline.Remove(fav.PlayerId);
                }
            }
        }

        // ---- full-lobby wait ------------------------------------------

        internal bool IsWaiting(FavoritePlayer fav) =>
            _waitlist.Any(w => w.Fav.PlayerId == fav.PlayerId);

        /// <summary>
        /// Decides between joining now and waiting. Both paths depend on a previous scan having
        /// placed the favourite in _status.
        /// </summary>
        internal void StartWait(FavoritePlayer fav)
        {
            if (IsWaiting(fav))
            {
                Notify("Already waiting for " + fav.Name + ".");
                return;
            }
            // The lobby key from the last scan identifies the lobby to watch. Without a scan
            // result there is nothing to wait on.
            if (!_status.TryGetValue(fav.PlayerId, out LobbyStatus st) ||
                string.IsNullOrEmpty(st.LobbyKey))
            {
                NotifyImportant("Scan first, so I know which lobby they're in.");
                return;
            }
            if (!st.Full)
            {
                // Not full: just join.
                FusionBridge.TryJoin(fav, NotifyImportant, Notify);
                return;
            }
            // The lobby key and name are captured now. The entry stays tied to this lobby even if
            // later scans see the friend somewhere else.
            _waitlist.Add(new WaitEntry
            {
                Fav = fav,
                LobbyKey = st.LobbyKey,
                LobbyName = st.LobbyName,
                StartedAt = Time.unscaledTime
            });
            // Zero lets the next TickWaitlist poll right away instead of waiting out the poll gap.
            _nextWaitPoll = 0f;
            Notify("Waiting for a spot in " + fav.Name + "'s lobby. " +
                   "I'll join when there's room, if they're still in it.");
            RefreshPages();
        }

        /// <summary>
        /// Removes every entry for this player id. The note appears only if something was removed,
        /// but the pages are rebuilt either way.
        /// </summary>
        internal void CancelWait(FavoritePlayer fav)
        {
            if (_waitlist.RemoveAll(w => w.Fav.PlayerId == fav.PlayerId) > 0)
                Notify("Stopped waiting for " + fav.Name + ".");
            RefreshPages();
        }

        /// <summary>
        /// Runs every frame but polls at most every WaitPollSeconds, and only one poll is in flight
        /// at a time. Expired entries are dropped before each poll.
        /// </summary>
        private void TickWaitlist()
        {
            if (_waitlist.Count == 0)
            {
                // With nothing to wait for, any in-flight flag is dropped so that a later entry is
                // not blocked.
                _waitPolling = false;
                return;
            }
            float now = Time.unscaledTime;
            // A poll whose callback has not returned within 30 seconds is treated as lost, so
            // polling can resume.
            if (_waitPolling && now - _waitPollStartedAt > 30f) _waitPolling = false;
            if (_waitPolling || now < _nextWaitPoll) return;

            // Drop anything that has been waiting too long.
            bool removedAny = false;
            // Walks backwards so that RemoveAt does not shift entries still to be checked.
            for (int i = _waitlist.Count - 1; i >= 0; i--)
            {
                if (now - _waitlist[i].StartedAt > WaitMaxSeconds)
                {
                    NotifyImportant("Stopped waiting for " +
                        _waitlist[i].Fav.Name + " (20 minutes passed).");
                    _waitlist.RemoveAt(i);
                    removedAny = true;
                }
            }
            if (removedAny) RefreshPages();
            // When every entry has expired, no poll is sent.
            if (_waitlist.Count == 0) return;

            _waitPolling = true;
            _waitPollStartedAt = now;
            _nextWaitPoll = now + WaitPollSeconds;
            // The poll gets a copy of the list, so entries added or removed meanwhile do not
            // change what is polled. HandleWaitResults rechecks membership when the results
            // arrive.
            FusionBridge.PollWaitlist(_waitlist.ToList(), results =>
            {
                _waitPolling = false;
                HandleWaitResults(results);
            });
        }

        /// <summary>
        /// Each result pairs an entry with its state and a join action that is run only when a spot
        /// is open.
        /// </summary>
        private void HandleWaitResults(List<(WaitEntry entry,
            WaitState state, Action join)> results)
        {
            bool removedAny = false;
            foreach (var (entry, state, join) in results)
            {
                // Skips entries that were cancelled, expired or cleared while the poll was
                // running.
                if (!_waitlist.Contains(entry)) continue;
                switch (state)
                {
                    case WaitState.Waiting:
                        // A good result resets the miss count, so only consecutive misses cancel a
                        // wait.
                        entry.Misses = 0;
                        break;
                    case WaitState.LobbyGone:
                    case WaitState.FriendLeft:
                        entry.Misses++;
                        // Two misses in a row, at least one poll gap (6 s) apart, are needed
                        // before giving up. A single failed lookup therefore does not end the
                        // wait.
                        if (entry.Misses >= 2)
                        {
                            NotifyImportant(state == WaitState.FriendLeft
                                ? entry.Fav.Name + " left that lobby, so I stopped waiting."
                                : entry.Fav.Name + "'s lobby closed, so I stopped waiting.");
                            _waitlist.Remove(entry);
                            removedAny = true;
                        }
                        break;
                    case WaitState.JoinNow:
                        // Hosting the lobby themselves: moving would abandon
                        // everyone in it, so we step aside.
                        if (FusionBridge.IsHostingServer())
                        {
                            NotifyImportant("A spot opened in " + entry.Fav.Name +
                                "'s lobby, but you're hosting, so I didn't move you. " +
                                "Join them yourself if you want.");
                            _waitlist.Remove(entry);
                            removedAny = true;
                            break;
                        }
                        NotifyImportant("A spot opened! Joining " + entry.Fav.Name +
                            "'s lobby...");
                        // Joining one lobby ends every other wait. The whole list is cleared
                        // before the join runs, and the method returns without looking at the
                        // remaining results.
                        _waitlist.Clear();
                        try { join?.Invoke(); }
                        catch (Exception e) { LoggerInstance.Error(
                            "Waitlist join failed: " + e.Message); }
                        RefreshPages();
                        return;
                }
            }
            if (removedAny) RefreshPages();
        }


        // ---- recently met players -------------------------------------

        // Recorded on its own timer rather than only inside a lobby scan, so
        // nobody already met is missed just because no scan ran at the right
        // moment.
        private void TickRecentPlayers()
        {
            // Runs at most every 2 seconds. Each player currently in the lobby is passed to
            // RecentPlayersStore.Touch.
            if (Time.unscaledTime < _nextRecentCapture) return;
            _nextRecentCapture = Time.unscaledTime + 2f;
            foreach (LobbyPlayer p in FusionBridge.GetPlayersInCurrentLobby())
                RecentPlayersStore.Touch(p);
        }

        /// <summary>
        /// True when the recently-met list holds this favourite with the same id and network layer,
        /// last met at most 15 minutes ago by the UTC clock. For example, someone met 14 minutes
        /// ago counts, but someone met 16 minutes ago does not.
        /// </summary>
        private static bool WasWithMeRecently(FavoritePlayer fav)
        {
            var now = DateTime.UtcNow;
            return RecentPlayersStore.Players.Any(p =>
                p.PlayerId == fav.PlayerId && p.NetworkLayer == fav.NetworkLayer &&
                (now - p.LastMet).TotalMinutes <= FollowTogetherMinutes);
        }

        internal FavoritePlayer FollowMoved => _followMoved;
        internal void ClearFollowMoved() { _followMoved = null; }

        // ---- the menu ---------------------------------------------------

        private void BuildMenu()
        {
            // The three sub-pages are kept in fields because RefreshPages empties and refills
            // them. The settings pages are built once and never rebuilt.
            _root = Page.Root.CreatePage("Fusion Favorites", Color.cyan);
            _root.CreateFunction("Scan for friends", Color.green, Scan);

            _addPage = _root.CreatePage("Add from this lobby", Color.white);
            _favoritesPage = _root.CreatePage("My favorites", Color.yellow);
            _invitePage = _root.CreatePage("Invite friends", Color.cyan);

            _root.CreateFunction("Refresh lists", Color.gray, RefreshPages);
            BuildPanelSettingsMenu();
            BuildStyleMenu();
            RefreshPages();
        }

        private void TogglePanel() { _panel.Toggle(); }

        /// <summary>
        /// Changes the shared settings object in place, saves it at once and confirms with the
        /// current scale. For example, one step up from 1.0 shows "Bigger (size 1.1x)".
        /// </summary>
        private void Tweak(string what, Action<PanelSettings> change)
        {
            change(_panelSettings);
            PanelSettingsStore.Save(_panelSettings);
            Notify($"{what} (size {_panelSettings.Scale:0.0}x)");
        }

        /// <summary>
        /// Works like Tweak but without the size suffix. It is used for the colour and notification
        /// settings.
        /// </summary>
        private void Apply(string what, Action<PanelSettings> change)
        {
            change(_panelSettings);
            PanelSettingsStore.Save(_panelSettings);
            Notify(what);
        }

        private void BuildStyleMenu()
        {
            Page style = _root.CreatePage("Colors & notifications", Color.magenta);
            foreach (ThemePresets.Preset preset in ThemePresets.All)
            {
                // A local copy, so each button's closure keeps its own preset.
                ThemePresets.Preset p = preset;
                // Picking a fixed colour, or nudging hue, saturation or brightness, turns rainbow
                // off so that the chosen colour shows.
                style.CreateFunction(p.Name, p.ToColor(), () => Apply("Color: " + p.Name,
                    s => { s.Rainbow = false; s.ThemeHue = p.H; s.ThemeSat = p.S; s.ThemeVal = p.V; }));
            }
            // Mathf.Repeat wraps the hue into 0 to 1. For example, 0.99 + 0.03 becomes 0.02, and
            // 0.01 - 0.03 becomes 0.98.
            style.CreateFunction("Hue next", Color.white, () => Apply("Hue changed",
                s => { s.Rainbow = false; s.ThemeHue = Mathf.Repeat(s.ThemeHue + 0.03f, 1f); }));
            style.CreateFunction("Hue previous", Color.white, () => Apply("Hue changed",
                s => { s.Rainbow = false; s.ThemeHue = Mathf.Repeat(s.ThemeHue - 0.03f, 1f); }));
            // Brightness stays between 0.25 and 1, while saturation may go down to 0.
            style.CreateFunction("Brighter", Color.white, () => Apply("Brighter",
                s => { s.Rainbow = false; s.ThemeVal = Mathf.Clamp(s.ThemeVal + 0.08f, 0.25f, 1f); }));
            style.CreateFunction("Darker", Color.white, () => Apply("Darker",
                s => { s.Rainbow = false; s.ThemeVal = Mathf.Clamp(s.ThemeVal - 0.08f, 0.25f, 1f); }));
            style.CreateFunction("More vivid", Color.white, () => Apply("More vivid",
                s => { s.Rainbow = false; s.ThemeSat = Mathf.Clamp01(s.ThemeSat + 0.1f); }));
            style.CreateFunction("Less vivid", Color.white, () => Apply("Less vivid",
                s => { s.Rainbow = false; s.ThemeSat = Mathf.Clamp01(s.ThemeSat - 0.1f); }));
            style.CreateFunction("Rainbow on or off", Color.cyan, () => Apply("Rainbow toggled",
                s => s.Rainbow = !s.Rainbow));
            // Rainbow speed moves in steps of 0.05 within the range 0.05 to 1.
            style.CreateFunction("Rainbow faster", Color.cyan, () => Apply("Rainbow faster",
                s => s.RainbowSpeed = Mathf.Clamp(s.RainbowSpeed + 0.05f, 0.05f, 1f)));
            style.CreateFunction("Rainbow slower", Color.cyan, () => Apply("Rainbow slower",
                s => s.RainbowSpeed = Mathf.Clamp(s.RainbowSpeed - 0.05f, 0.05f, 1f)));
            style.CreateFunction("Online alerts on or off", Color.green, () =>
                Apply("Online alerts toggled", s => s.OnlineAlerts = !s.OnlineAlerts));
            // These set the minute count that TickAutoScan turns into its scan interval.
            style.CreateFunction("Alert check: every 1 minute", Color.green, () =>
                Apply("Checking every 1 minute", s => s.AlertIntervalMinutes = 1));
            style.CreateFunction("Alert check: every 2 minutes (default)", Color.green, () =>
                Apply("Checking every 2 minutes", s => s.AlertIntervalMinutes = 2));
            style.CreateFunction("Alert check: every 5 minutes", Color.green, () =>
                Apply("Checking every 5 minutes", s => s.AlertIntervalMinutes = 5));
            style.CreateFunction("Alert check: every 10 minutes", Color.green, () =>
                Apply("Checking every 10 minutes", s => s.AlertIntervalMinutes = 10));
            // Numeric modes read by Notify: 0 shows everything, 1 shows important notes only, and
            // 2 or more shows nothing on screen.
            style.CreateFunction("Notifications: show all", Color.yellow, () =>
                Apply("Notifications: all", s => s.Notifications = 0));
            style.CreateFunction("Notifications: important only (default)", Color.yellow, () =>
                Apply("Notifications: important only", s => s.Notifications = 1));
            style.CreateFunction("Notifications: off", Color.yellow, () =>
                Apply("Notifications: off", s => s.Notifications = 2));
            style.CreateFunction("Haptic alerts on or off", Color.cyan, () =>
                Apply("Haptic alerts toggled", s => s.HapticAlerts = !s.HapticAlerts));
            style.CreateFunction("Follow mode on or off", Color.cyan, () =>
                Apply("Follow mode toggled", s => s.FollowFriends = !s.FollowFriends));
        }

        /// <summary>
        /// Each button edits one PanelSettings field through Tweak with a fixed step and clamp. A
        /// saved value outside its range is pulled back in on the next press; for example, Scale
        /// moves by 0.1 within 0.4 to 2.5.
        /// </summary>
        private void BuildPanelSettingsMenu()
        {
            Page panel = _root.CreatePage("Wrist panel", Color.white);
            panel.CreateFunction("Open or close panel", Color.green, TogglePanel);
            // OpenGesture values: 0 is hold on the wrist, 1 is double tap, 2 is no gesture.
            panel.CreateFunction("Open by: hold left hand on wrist (default)", Color.green, () =>
                Tweak("Open by holding your left hand on your right wrist",
                    p => p.OpenGesture = 0));
            panel.CreateFunction("Open by: double tap wrist", Color.white, () =>
                Tweak("Open by double-tapping your right wrist", p => p.OpenGesture = 1));
            panel.CreateFunction("Open by: BoneMenu only (no gesture)", Color.white, () =>
                Tweak("Gesture off: open from BoneMenu only", p => p.OpenGesture = 2));
            // The tap radius moves by 0.01 within 0.04 to 0.2.
            panel.CreateFunction("Wrist tap area bigger", Color.white, () =>
                Tweak("Tap area bigger",
                    p => p.TapRadius = Mathf.Clamp(p.TapRadius + 0.01f, 0.04f, 0.2f)));
            panel.CreateFunction("Wrist tap area smaller", Color.white, () =>
                Tweak("Tap area smaller",
                    p => p.TapRadius = Mathf.Clamp(p.TapRadius - 0.01f, 0.04f, 0.2f)));
            panel.CreateFunction("Bigger", Color.white, () =>
                Tweak("Bigger", p => p.Scale = Mathf.Clamp(p.Scale + 0.1f, 0.4f, 2.5f)));
            panel.CreateFunction("Smaller", Color.white, () =>
                Tweak("Smaller", p => p.Scale = Mathf.Clamp(p.Scale - 0.1f, 0.4f, 2.5f)));
            panel.CreateFunction("Panel more opaque", Color.white, () =>
                Tweak("Opacity increased", p => p.Opacity = Mathf.Clamp(p.Opacity + 0.1f, 0.15f, 1f)));
            panel.CreateFunction("Panel more transparent", Color.white, () =>
                Tweak("Opacity decreased", p => p.Opacity = Mathf.Clamp(p.Opacity - 0.1f, 0.15f, 1f)));
            panel.CreateFunction("Toggle left or right wrist", Color.white, () =>
                Tweak("Wrist side changed", p => p.LeftWrist = !p.LeftWrist));
            // Each position offset moves by 0.01 per press within its own range.
            panel.CreateFunction("Move away from arm", Color.white, () =>
                Tweak("Moved out", p => p.Up = Mathf.Clamp(p.Up + 0.01f, -0.1f, 0.3f)));
            panel.CreateFunction("Move closer to arm", Color.white, () =>
                Tweak("Moved in", p => p.Up = Mathf.Clamp(p.Up - 0.01f, -0.1f, 0.3f)));
            panel.CreateFunction("Move toward elbow", Color.white, () =>
                Tweak("Toward elbow", p => p.Along = Mathf.Clamp(p.Along + 0.01f, -0.2f, 0.3f)));
            panel.CreateFunction("Move toward hand", Color.white, () =>
                Tweak("Toward hand", p => p.Along = Mathf.Clamp(p.Along - 0.01f, -0.2f, 0.3f)));
            panel.CreateFunction("Nudge left", Color.white, () =>
                Tweak("Nudged left", p => p.Side = Mathf.Clamp(p.Side + 0.01f, -0.2f, 0.2f)));
            panel.CreateFunction("Nudge right", Color.white, () =>
                Tweak("Nudged right", p => p.Side = Mathf.Clamp(p.Side - 0.01f, -0.2f, 0.2f)));
            // Fine tuning for the part you point with.
            panel.CreateFunction("Pointer higher", Color.cyan, () =>
                Tweak("Pointer higher",
                    p => p.PointerNudgeUp = Mathf.Clamp(p.PointerNudgeUp + 0.01f, -0.1f, 0.15f)));
            panel.CreateFunction("Pointer lower", Color.cyan, () =>
                Tweak("Pointer lower",
                    p => p.PointerNudgeUp = Mathf.Clamp(p.PointerNudgeUp - 0.01f, -0.1f, 0.15f)));
            panel.CreateFunction("Pointer farther ahead", Color.cyan, () =>
                Tweak("Pointer ahead",
                    p => p.PointerNudgeAhead = Mathf.Clamp(p.PointerNudgeAhead + 0.01f, -0.15f, 0.3f)));
            panel.CreateFunction("Pointer closer to hand", Color.cyan, () =>
                Tweak("Pointer back",
                    p => p.PointerNudgeAhead = Mathf.Clamp(p.PointerNudgeAhead - 0.01f, -0.15f, 0.3f)));
            // Reset restores position, size, pointer nudges and tap radius. Opacity, wrist side
            // and open gesture are left as they are.
            panel.CreateFunction("Reset position and size", Color.red, () => Tweak("Reset",
                p => { p.Scale = 1f; p.Up = 0f; p.Along = 0f; p.Side = 0f;
                       p.PointerNudgeUp = 0.02f; p.PointerNudgeAhead = 0f; p.TapRadius = 0.08f; }));
        }

        // ---- scanning ---------------------------------------------------

        internal void Scan()
        {
            RunScan(quiet: false);
        }

        private const float MinScanAge = 60f;

        /// <summary>
        /// Only one scan runs at a time. Everything that depends on the result happens inside the
        /// ScanFavorites callback, after the lookups come back.
        /// </summary>
        private void RunScan(bool quiet)
        {
            if (_scanning)
            {
                if (!quiet) Notify("Already scanning...");
                return;
            }
            _scanning = true;
            // Stamped at the start rather than on completion, so ScanIsStale and the auto-scan
            // interval count from when the request went out.
            _lastScanTime = Time.unscaledTime;
            if (!quiet) Notify("Scanning public lobbies...");

            // found maps player ids to lobby status for the favourites seen online. The callback
            // does all the follow-up work.
            FusionBridge.ScanFavorites(FavoritesStore.Favorites, found =>
            {
                _scanning = false;
                // Cleared and refilled, so favourites no longer found drop out of _status and show
                // as offline.
                _status.Clear();
                bool inServer = FusionBridge.IsInServer();
                var currentPlayers = new HashSet<string>();
                // If the current lobby cannot be read, the set stays empty and every favourite
                // counts as not being here.
                try
                {
                    foreach (LobbyPlayer cp in FusionBridge.GetPlayersInCurrentLobby())
                        currentPlayers.Add(cp.PlayerId);
                }
                catch { }
                bool changed = false;
                foreach (FavoritePlayer fav in FavoritesStore.Favorites)
                {
                    if (found.TryGetValue(fav.PlayerId, out LobbyStatus st))
                    {
                        // A friend who was in your lobby, has moved to another,
                        // and you were in the lobby together until very
                        // recently: there is every reason to want to follow, so
                        // offer it once (not every scan) per new lobby.
                        if ((_panelSettings.FollowFriends || fav.Follow) && inServer &&
                            !currentPlayers.Contains(fav.PlayerId) && WasWithMeRecently(fav) &&
                            fav.LastLobbyKey != st.LobbyKey &&
                            (!_followOfferedKey.TryGetValue(fav.PlayerId, out string offered) ||
                             offered != st.LobbyKey))
                        {
                            // Recorded before the note is sent, so the same lobby is not offered
                            // again on later scans.
                            _followOfferedKey[fav.PlayerId] = st.LobbyKey;
                            _followMoved = fav;
                            NotifyImportant(fav.Name + " left your lobby for another one. Open the wrist panel to follow them.");
                        }
                        // The last-lobby fields are updated only after the follow check, which
                        // compares against the key from the previous sighting.
                        _status[fav.PlayerId] = st;
                        fav.LastSeen = DateTime.UtcNow;
                        fav.LastLevel = st.Level;
                        fav.LastLobby = st.LobbyName;
                        fav.LastLobbyKey = st.LobbyKey;
                        changed = true;
                    }
                }
                // Saved only when at least one favourite was seen.
                if (changed) FavoritesStore.Save();
                // Runs after _status is rebuilt because the alert check reads it.
                CheckImportantAlerts();
                // Quiet scans leave the pages untouched, so the menus may show older data until
                // the next refresh.
                if (!quiet)
                {
                    Notify($"{_status.Count} of {FavoritesStore.Favorites.Count} favorites online");
                    RefreshPages();
                }
            });
        }

        // ---- pages --------------------------------------------------------

        internal void RefreshPages()
        {
            // Every rebuild empties the three dynamic pages first, so buttons never pile up
            // between refreshes.
            _addPage.RemoveAll();
            _favoritesPage.RemoveAll();
            _invitePage.RemoveAll();

            _invitePage.CreateFunction("Show my lobby code", Color.cyan, ShowLobbyCode);
            _invitePage.CreateFunction("Copy my lobby code", Color.white, CopyLobbyCode);
            _invitePage.CreateFunction("New lobby code (host only)", Color.yellow, NewLobbyCode);

            List<LobbyPlayer> current = FusionBridge.GetPlayersInCurrentLobby();
            if (current.Count == 0)
            {
                _addPage.CreateFunction("(nobody else here)", Color.gray, () => { });
            }
            foreach (LobbyPlayer p in current)
            {
                // A local copy captured by the button's closure.
                LobbyPlayer player = p;
                _addPage.CreateFunction("Add " + player.Name, Color.white, () =>
                {
                    // Add returns false for a player already saved, and the message then says the
                    // name was refreshed instead of added.
                    Notify(FavoritesStore.Add(player)
                        ? "Added " + player.Name
                        : player.Name + " was already saved (name refreshed)");
                    RefreshPages();
                });
            }

            _favoritesPage.CreateFunction("Scan now", Color.green, Scan);
            if (FavoritesStore.Favorites.Count == 0)
            {
                _favoritesPage.CreateFunction("(no favorites yet)", Color.gray, () => { });
                return;
            }
            // Sorted online first, then important, then by name. ToList fixes the order before any
            // page is created.
            foreach (FavoritePlayer fav in FavoritesStore.Favorites
                         .OrderByDescending(f => _status.ContainsKey(f.PlayerId))
                         .ThenByDescending(f => f.Important)
                         .ThenBy(f => f.Name)
                         .ToList())
            {
                bool online = _status.TryGetValue(fav.PlayerId, out LobbyStatus st);
                string label = online
                    ? fav.Name + " - " + (string.IsNullOrEmpty(st.Level) ? "online" : st.Level)
                    : fav.Name;
                // Important favourites get a leading star, as in "* Name - Hub".
                if (fav.Important) label = "* " + label;
                Page sub = _favoritesPage.CreatePage(label, online ? Color.green : Color.gray);
                // Offline favourites pass null, so the profile shows last-seen details instead of
                // lobby details.
                BuildProfile(sub, fav, online ? st : null);
            }
        }

        /// <summary>
        /// Fills one favourite's page. With a status it shows lobby details and join or wait
        /// actions; with null it shows last-seen data and a join attempt.
        /// </summary>
        private void BuildProfile(Page page, FavoritePlayer fav, LobbyStatus st)
        {
            page.CreateFunction("Invite: show my lobby code", Color.cyan, ShowLobbyCode);
            if (st != null)
            {
                // A full lobby offers waiting instead of joining. The button shows the cancel
                // label while a wait is active, but only after the next page refresh.
                if (st.Full)
                {
                    page.CreateFunction($"Lobby full ({st.Players}/{st.MaxPlayers})", Color.red, () => { });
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
                    page.CreateFunction("Join lobby", Color.green, () => FusionBridge.TryJoin(fav, NotifyImportant, Notify));
                }
                page.CreateFunction("Map: " + Or(st.Level, "unknown"), Color.cyan, () => { });
                if (!string.IsNullOrEmpty(st.Gamemode))
                    page.CreateFunction("Gamemode: " + st.Gamemode, Color.white, () => { });
                page.CreateFunction("Lobby: " + Or(st.LobbyName, "unnamed"), Color.white, () => { });
                page.CreateFunction("Host: " + Or(st.HostName, "unknown"), Color.white, () => { });
                page.CreateFunction($"Players: {st.Players}/{st.MaxPlayers}", Color.white, () => { });
                page.CreateFunction("Privacy: " + Or(st.Privacy, "unknown"), Color.white, () => { });
                page.CreateFunction("Voice chat: " + OnOff(st.Voice), Color.white, () => { });
                page.CreateFunction("Mortality: " + OnOff(st.Mortality), Color.white, () => { });
                page.CreateFunction("Friendly fire: " + OnOff(st.FriendlyFire), Color.white, () => { });
                page.CreateFunction("Nametags: " + OnOff(st.NameTags), Color.white, () => { });
                if (!string.IsNullOrEmpty(st.Version))
                    page.CreateFunction("Fusion version: " + st.Version, Color.gray, () => { });
                if (st.PlayerNames.Count > 0)
                {
                    // At most six names are listed. For example, nine players give six names
                    // followed by " +3 more".
                    string who = string.Join(", ", st.PlayerNames.Take(6));
                    if (st.PlayerNames.Count > 6) who += $" +{st.PlayerNames.Count - 6} more";
                    page.CreateFunction("In lobby: " + who, Color.gray, () => { });
                }
                page.CreateFunction("Scanned " + Ago(st.ScannedAt), Color.gray, () => { });
            }
            else
            {
                page.CreateFunction("Not in a public lobby right now", Color.gray, () => { });
                if (fav.LastSeen.HasValue)
                {
                    string map = string.IsNullOrEmpty(fav.LastLevel) ? "" : " on " + fav.LastLevel;
                    page.CreateFunction("Last seen " + Ago(fav.LastSeen.Value) + map, Color.gray, () => { });
                }
                // A join is still offered without a current scan result.
                page.CreateFunction("Try to join anyway", Color.white, () => FusionBridge.TryJoin(fav, NotifyImportant, Notify));
                page.CreateFunction("Scan again", Color.green, Scan);
            }
            page.CreateFunction(fav.Follow ? "Following: on (tap to turn off)" : "Follow lobby changes", Color.cyan, () =>
            {
                // Saved at once. The button label changes only on the next page refresh.
                fav.Follow = !fav.Follow; FavoritesStore.Save();
                Notify(fav.Follow ? "Following " + fav.Name + "; I will offer a join when their lobby changes."
                    : "Stopped following " + fav.Name + ".");
            });
            page.CreateFunction(fav.Important
                ? "Important: on (tap to turn off)"
                : "Mark as important (alert when online)", fav.Important ? Color.yellow : Color.white,
                () => ToggleImportant(fav));
            if (!string.IsNullOrEmpty(fav.Note))
                page.CreateFunction("Note: " + fav.Note, Color.yellow, () => { });
            page.CreateFunction("Remove", Color.red, () =>
            {
                // The status entry is dropped too, so the removed player no longer counts in the
                // scan's online total, and any wait for their lobby ends.
                FavoritesStore.Remove(fav);
                _status.Remove(fav.PlayerId);
                CancelWait(fav);
                Notify("Removed " + fav.Name);
                RefreshPages();
            });
        }

        /// <summary>
        /// Treats whitespace-only values as missing, as well as null and empty ones.
        /// </summary>
        private static string Or(string value, string fallback) =>
            string.IsNullOrWhiteSpace(value) ? fallback : value;

        private static string OnOff(bool v) => v ? "on" : "off";

        /// <summary>
        /// Rounds down to the largest whole unit. For example, 90 seconds gives "1 min ago", 90
        /// minutes gives "1 h ago", and 30 hours gives "1 d ago". A future time gives a negative
        /// span and reads "just now".
        /// </summary>
        internal static string Ago(DateTime utc)
        {
            TimeSpan d = DateTime.UtcNow - utc;
            if (d.TotalSeconds < 60) return "just now";
            if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} min ago";
            if (d.TotalHours < 24) return $"{(int)d.TotalHours} h ago";
            return $"{(int)d.TotalDays} d ago";
        }

        // Lobby-code actions. The code is Fusion's own, and the in-game
        // join-by-code lets anyone, not only a friend, get into this lobby,
        // so it is shown and copyable.

        private static string LobbyCodeOrNull()
        {
            // Empty or whitespace codes become null, so callers test only one case.
            string code = FusionBridge.GetLobbyCode();
            return string.IsNullOrWhiteSpace(code) ? null : code;
        }

        // Buzz the left controller for a high-priority note, so it is felt even
        // with the panel closed. Ignored silently if there is no controller.
        private static void WristPanelBuzz()
        {
            try
            {
                var ctrl = BoneLib.Player.LeftController;
                if (ctrl != null) ctrl.Haptic(0.45f);
            }
            catch { }
        }

        internal static void ShowLobbyCode()
        {
            string code = LobbyCodeOrNull();
            NotifyImportant(code == null
                ? "No lobby code yet. Join or host a lobby first."
                : "Your lobby code: " + code + ". Friends can join with it using Fusion's join-by-code.");
        }

        internal static void CopyLobbyCode()
        {
            string code = LobbyCodeOrNull();
            if (code == null)
            {
                NotifyImportant("No lobby code yet. Join or host a lobby first.");
                return;
            }
            // If copying fails, the code is still shown in the message.
            NotifyImportant(FusionClipboard.Copy(code)
                ? "Copied your lobby code: " + code
                : "Can't copy here. Your lobby code is " + code);
        }

        internal static void NewLobbyCode()
        {
            // Only the host may make a new code. Anyone else gets a note and no change is
            // requested.
            if (!FusionBridge.IsHostingServer())
            {
                NotifyImportant("Only the host can make a new lobby code.");
                return;
            }
            NotifyImportant(FusionBridge.RefreshLobbyCode()
                ? "Made a new lobby code."
                : "Couldn't make a new lobby code.");
        }

        // Every notification goes to the log file; only some reach the screen,
        // depending on the "Notifications" setting, so logs stay complete.
        // Important notes also buzz the controller when haptic alerts are on.
        // A repeat of the same text within a couple of seconds is shown once.
        internal static void Notify(string message) { Notify(message, false); }
        internal static void NotifyImportant(string message) { Notify(message, true); }
        /// <summary>
        /// Runs in a fixed order: log, optional buzz, mode filter, duplicate filter, then the
        /// popup.
        /// </summary>
        internal static void Notify(string message, bool important)
        {
            MelonLogger.Msg(message);
            // Without an instance or loaded settings it behaves as important-only.
            int mode = Instance?._panelSettings?.Notifications ?? 1;
            // The buzz comes before the mode checks, so important notes still buzz when
            // notifications are off.
            if (important && (Instance?._panelSettings?.HapticAlerts ?? false)) WristPanelBuzz();
            if (mode >= 2) return; // off
            if (mode == 1 && !important) return; // important only
            float now = Time.unscaledTime;
            // Only the immediately previous message is remembered. A, B, A within 2 seconds shows
            // all three, but A twice shows only once.
            if (message == _lastNotice && now - _lastNoticeTime < 2f) return;
            _lastNotice = message;
            _lastNoticeTime = now;
            // A notifier failure is swallowed, so sending a message never throws into the caller.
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
        /// <summary>
        /// The start values let the very first message through, since -10 lies well over 2 seconds
        /// before any game time.
        /// </summary>
        private static string _lastNotice = "";
        private static float _lastNoticeTime = -10f;
    }
}
