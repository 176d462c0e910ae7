/*
 * Answers Fusion questions for the favorites feature: who is in the current lobby, which lobbies
 * favorites are in, how to join one, and whether a full lobby has opened. Everything is read
 * through the current network layer, which is looked up fresh on each access. The scan, join and
 * waitlist methods each make one RequestLobbies call and deliver their results through a callback.
 * All three skip lobbies that have no info or are private or locked. All three match favorites by
 * platform ID, and a lobby's host counts as one of its players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LabFusion.Data;
using LabFusion.Network;
using LabFusion.Player;

namespace FavoritesMod
{
    // Everything this mod touches inside Fusion is in this one file.
    public static class FusionBridge
    {
        /// <summary>
        /// Each method copies this into a local once, so its null check and later uses see the same
        /// layer.
        /// </summary>
        private static NetworkLayer? CurrentLayer => NetworkLayerManager.Layer;

        /// <summary>
        /// Empty when no layer is active, so it never equals a saved favorite's non-empty layer
        /// name.
        /// </summary>
        public static string CurrentLayerName => CurrentLayer?.Title ?? "";

        /// <summary>People in the lobby you're currently in, excluding you.</summary>
        public static List<LobbyPlayer> GetPlayersInCurrentLobby()
        {
            var list = new List<LobbyPlayer>();
            var layer = CurrentLayer;
            // With no layer there is no lobby, so an empty list is returned.
            if (layer == null)
                return list;

            // ToList makes a copy, so iteration isn't affected if PlayerIDs changes during the
            // loop.
            foreach (var playerId in PlayerIDManager.PlayerIDs.ToList())
            {
                // Skips yourself and anyone without a platform ID, since favorites are keyed by
                // that ID.
                if (playerId == null || playerId.IsMe || string.IsNullOrEmpty(playerId.PlatformID))
                    continue;

                // Metadata.Username is what this player announces about themselves; otherwise
                // ask the platform.
                string? name = null;
                // Lookup errors are swallowed so one bad player doesn't abort the whole list.
                try { name = playerId.Metadata?.Username?.GetValue(); } catch { }
                if (string.IsNullOrWhiteSpace(name))
                {
                    try { name = layer.GetUsername(playerId.PlatformID); } catch { }
                }
                // Last resort: a player with SmallID 3 and no name anywhere becomes "Player 3".
                if (string.IsNullOrWhiteSpace(name))
                    name = $"Player {playerId.SmallID}";

                // The layer's Title is stored as NetworkLayer, which is the second half of the key
                // FavoritesStore.Add matches on.
                list.Add(new LobbyPlayer { Name = name!, PlayerId = playerId.PlatformID, NetworkLayer = layer.Title });
            }
            return list;
        }

        // ---- Favorites scan --------------------------------------------------

        /// <summary>
        /// Asks the current layer's matchmaker for every lobby once, and keeps the first
        /// one each wanted favorite shows up in, with that lobby's details.
        /// </summary>
        public static void ScanFavorites(IEnumerable<FavoritePlayer> favs,
            Action<Dictionary<string, LobbyStatus>> done)
        {
            // Maps platform ID to the status of the lobby that ID was found in; favorites sharing
            // a lobby share one LobbyStatus object.
            var found = new Dictionary<string, LobbyStatus>();
            var layer = CurrentLayer;
            var matchmaker = layer?.Matchmaker;
            // No matchmaker means no search; done gets an empty dictionary straight away.
            if (matchmaker == null)
            {
                done(found);
                return;
            }

            // Only favorites saved on this layer are looked for, compared case-insensitively;
            // duplicate IDs collapse in the set.
            var wanted = new HashSet<string>(
                favs.Where(f => string.Equals(f.NetworkLayer, layer!.Title, StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.PlayerId));

            matchmaker.RequestLobbies(info =>
            {
                try
                {
                    // A null lobby array is treated as no lobbies.
                    foreach (var lobby in info.Lobbies ?? Array.Empty<IMatchmaker.LobbyInfo>())
                    {
                        var meta = lobby.Metadata;
                        var data = meta.LobbyInfo;
                        if (data == null || IsOffLimits(meta))
                            continue;

                        // The host counts as much as anyone in the list.
                        LobbyStatus? status = null;
                        foreach (var pid in PlatformIdsIn(data))
                        {
                            // The first lobby containing an ID wins; later lobbies listing the
                            // same ID are ignored.
                            if (wanted.Contains(pid) && !found.ContainsKey(pid))
                            {
                                // Build once, share between anyone found in this lobby.
                                status ??= BuildStatus(data, meta);
                                // With favorites A and B both in one lobby, BuildStatus runs once
                                // and both keys point to the same object.
                                found[pid] = status;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Error($"Scan failed: {e}");
                }
                // Sits outside the try, so after an error done still gets whatever was found
                // before it.
                done(found);
            });
        }

        // ---- Join ------------------------------------------------------------

        /// <summary>
        /// Searches the current layer for the favorite's lobby and joins it, or says why not.
        /// </summary>
        public static void TryJoin(FavoritePlayer fav, Action<string> report)
        {
            var layer = CurrentLayer;
            if (layer == null)
            {
                // Every failure path reports a reason instead of joining.
                report("Fusion isn't logged in to a network layer yet.");
                return;
            }

            // Their ID only means something on the layer they were on when saved.
            if (!string.Equals(layer.Title, fav.NetworkLayer, StringComparison.OrdinalIgnoreCase))
            {
                // A platform ID saved on one layer can't be searched on another, so this stops
                // before searching.
                report($"{fav.Name} was saved on the {fav.NetworkLayer} layer, but you're on {layer.Title}. " +
                       $"Change Target Layer in Fusion's Network Layer Manager and restart.");
                return;
            }

            var matchmaker = layer.Matchmaker;
            if (matchmaker == null)
            {
                report("This network layer has no lobby search.");
                return;
            }

            // report can be called more than once: once here and again when the search finishes.
            report($"Searching for {fav.Name}...");
            matchmaker.RequestLobbies(info =>
            {
                try
                {
                    var lobbies = info.Lobbies;
                    if (lobbies == null)
                    {
                        report($"{fav.Name} isn't in a lobby you can join right now.");
                        return;
                    }

                    foreach (var lobby in lobbies)
                    {
                        var meta = lobby.Metadata;
                        var data = meta.LobbyInfo;
                        if (data == null || IsOffLimits(meta))
                            continue;
                        // PlatformIdsIn includes the host, so a favorite hosting the lobby is
                        // found too.
                        if (!PlatformIdsIn(data).Contains(fav.PlayerId))
                            continue;

                        // The first matching lobby decides the outcome; a full one ends the search
                        // rather than looking for another.
                        if (IsFull(meta, data))
                        {
                            report($"{fav.Name}'s lobby is full ({data.PlayerCount}/{data.MaxPlayers}). Use Wait for a spot.");
                            return;
                        }
                        // The join delegate may be null; the null-conditional invoke below then
                        // does nothing, even though the joining message was already reported.
                        var join = meta.CreateJoinDelegate(lobby.Lobby);
                        report($"Joining {fav.Name}'s lobby...");
                        join?.Invoke();
                        return;
                    }
                    report($"{fav.Name} isn't in a lobby you can join right now.");
                }
                catch (Exception e)
                {
                    MelonLoader.MelonLogger.Error($"Join search failed: {e}");
                    // Errors go to the log in full, while the user sees a short message.
                    report("Something went wrong searching lobbies (see the MelonLoader log).");
                }
            });
        }

        // ---- Waiting for a full lobby ------------------------------------------

        public static bool IsHostingServer()
        {
            // Any exception reading the network state counts as not hosting.
            try { return NetworkInfo.HasServer && NetworkInfo.IsHost; }
            catch { return false; }
        }

        /// <summary>
        /// Full if the lobby says so, or if the count reaches a positive cap. 8 of 8 is full; with
        /// MaxPlayers 0, only meta.Full can mark the lobby full.
        /// </summary>
        private static bool IsFull(LobbyMetadataInfo meta, LobbyInfo data)
            => meta.Full || (data.MaxPlayers > 0 && data.PlayerCount >= data.MaxPlayers);

        /// <summary>
        /// Falls back when LobbyID is empty, for example code "ABC" with host "123" gives
        /// "ABC|123". A WaitEntry's LobbyKey is compared against these keys, and BuildStatus stores
        /// the same kind of key in LobbyStatus.
        /// </summary>
        static string KeyOf(LobbyInfo data)
            => !string.IsNullOrEmpty(data.LobbyID)
                ? data.LobbyID
                : data.LobbyCode + "|" + data.LobbyHostID;

        /// <summary>
        /// One lobby search, then decides for every waiting entry at once.
        /// </summary>
        public static void PollWaitlist(List<WaitEntry> entries, Action<List<(WaitEntry, WaitState, Action?)>> done)
        {
            var results = new List<(WaitEntry, WaitState, Action?)>();
            var matchmaker = CurrentLayer?.Matchmaker;

            // With nothing to check, no search is made and done gets an empty list.
            if (matchmaker == null || entries.Count == 0)
            {
                done(results);
                return;
            }

            matchmaker.RequestLobbies(info =>
            {
                try
                {
                    // Index the results by lobby key.
                    var byKey = new Dictionary<string, (LobbyMetadataInfo Meta, LobbyInfo Data, INetworkLobby Lobby)>();
                    foreach (var lobby in info.Lobbies ?? Array.Empty<IMatchmaker.LobbyInfo>())
                    {
                        var meta = lobby.Metadata;
                        var data = meta.LobbyInfo;
                        if (data == null || IsOffLimits(meta))
                            continue;
                        // If two lobbies produce the same key, the later one replaces the earlier.
                        byKey[KeyOf(data)] = (meta, data, lobby.Lobby);
                    }

                    foreach (var e in entries)
                    {
                        // Checks run in order: lobby missing, favorite no longer in it, still
                        // full, then open. Only JoinNow carries a join delegate, and it is not
                        // invoked here.
                        if (!byKey.TryGetValue(e.LobbyKey, out var lobby))
                            results.Add((e, WaitState.LobbyGone, null));
                        else if (!PlatformIdsIn(lobby.Data).Contains(e.Fav.PlayerId))
                            results.Add((e, WaitState.FriendLeft, null));
                        else if (IsFull(lobby.Meta, lobby.Data))
                            results.Add((e, WaitState.Waiting, null));
                        else
                            results.Add((e, WaitState.JoinNow, lobby.Meta.CreateJoinDelegate(lobby.Lobby)));
                    }
                }
                catch (Exception ex)
                {
                    MelonLoader.MelonLogger.Error($"Waitlist check failed: {ex}");
                    // On an error every partial decision is dropped, so done gets an empty list
                    // rather than a mix.
                    results.Clear();
                }
                done(results);
            });
        }

        // ---- Helpers ---------------------------------------------------------

        // Private and locked lobbies are not shown or joined.
        private static bool IsOffLimits(LobbyMetadataInfo meta)
            => meta.Privacy == ServerPrivacy.PRIVATE || meta.Privacy == ServerPrivacy.LOCKED;

        // The host is counted too, along with everyone in the lobby's player list.
        private static List<string> PlatformIdsIn(LobbyInfo data)
        {
            var ids = new List<string>();
            // The host goes first; if the host is also in the player list, the ID appears twice,
            // which Contains tolerates.
            if (!string.IsNullOrEmpty(data.LobbyHostID))
                ids.Add(data.LobbyHostID);
            if (data.PlayerList?.Players != null)
                foreach (var p in data.PlayerList.Players)
                    if (p != null && !string.IsNullOrEmpty(p.PlatformID))
                        ids.Add(p.PlatformID);
            return ids;
        }

        private static LobbyStatus BuildStatus(LobbyInfo data, LobbyMetadataInfo meta)
        {
            var status = new LobbyStatus
            {
                LobbyName = data.LobbyName ?? "",
                HostName = data.LobbyHostName ?? "",
                Level = data.LevelTitle ?? "",
                Gamemode = data.GamemodeTitle ?? "",
                Privacy = meta.Privacy.ToString().ToLowerInvariant().Replace('_', ' '),
                Version = data.LobbyVersion != null ? data.LobbyVersion.ToString() : "",
                LobbyKey = KeyOf(data),
                Full = IsFull(meta, data),
                Players = data.PlayerCount,
                MaxPlayers = data.MaxPlayers,
                Voice = data.VoiceChat,
                Mortality = data.Mortality,
                FriendlyFire = data.FriendlyFire,
                NameTags = data.NameTags,
            };
            if (data.PlayerList?.Players != null)
                foreach (var p in data.PlayerList.Players)
                {
                    if (p == null)
                        continue;
                    // Username is preferred and Nickname is the fallback; players with neither are
                    // left out, so PlayerNames can be shorter than Players.
                    var name = !string.IsNullOrWhiteSpace(p.Username) ? p.Username : p.Nickname;
                    if (!string.IsNullOrWhiteSpace(name))
                        status.PlayerNames.Add(name!);
                }
            return status;
        }
    }
}
