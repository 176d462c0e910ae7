/*
 * Wraps LabFusion's current network layer for the favorites feature. It lists remote players in
 * the current server and fetches the matchmaker's lobby list to find favorites, join a favorite's
 * or an invited lobby, and poll waitlisted lobbies for a free slot. Every lobby search is
 * asynchronous, and its outcome arrives only through the caller's callback. IsOffLimits, IsFull,
 * KeyOf and PlatformIdsIn are shared so that scan, join and waitlist judge lobbies the same way.
 * It also reads and refreshes the host's lobby code, and reaches the Epic Online Services layer's
 * P2P sender and receiver through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using LabFusion.Network;
using LabFusion.Player;

namespace FavoritesMod
{
    /// <summary>
    /// All members are static and read NetworkLayerManager.Layer afresh on each call, so no layer
    /// state is cached between calls.
    /// </summary>
    public static class FusionBridge
    {
        // ---------------------------------------------------------------- state

        private static NetworkLayer? CurrentLayer => NetworkLayerManager.Layer;

        /// <summary>
        /// Empty rather than null with no layer. The invite fallback stamps it onto a temporary
        /// favorite so TryJoin's layer comparison passes.
        /// </summary>
        public static string CurrentLayerName => CurrentLayer?.Title ?? "";

        // True when the layer name is Fusion's Epic Online Services layer.
        public static bool IsEosNetworkLayer(string layerName)
            => string.Equals(layerName, "Epic Online Services", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tests the layer's runtime type name, the same check SendEosPeerPacket and
        /// PollEosDirectMessages make before reflecting into the layer.
        /// </summary>
        public static bool CanSendEosDirectMessages
            => CurrentLayer is { } layer && string.Equals(layer.GetType().Name, "EpicGamesNetworkLayer", StringComparison.Ordinal);

        // Scanning just needs the layer's matchmaker - no running server required.
        public static bool CanScan => CurrentLayer?.Matchmaker != null;

        /// <summary>
        /// Builds one entry per remote player, skipping ourselves and IDs without a platform ID.
        /// The name falls back from synced username metadata, to the layer's own lookup, to "Player
        /// " plus SmallID (e.g. "Player 3"). Each lookup swallows its own exceptions, so one bad
        /// player doesn't stop the list.
        /// </summary>
        public static List<LobbyPlayer> GetPlayersInCurrentLobby()
        {
            List<LobbyPlayer> result = new List<LobbyPlayer>();
            NetworkLayer? layer = CurrentLayer;
            if (layer == null)
                return result;

            // Iterates a copy of the ID collection rather than the live one.
            foreach (PlayerID? id in PlayerIDManager.PlayerIDs.ToList())
            {
                if (id == null || id.IsMe || string.IsNullOrEmpty(id.PlatformID))
                    continue;

                string? name = null;
                try { name = id.Metadata?.Username?.GetValue(); }
                catch { }
                if (string.IsNullOrWhiteSpace(name))
                {
                    try { name = layer.GetUsername(id.PlatformID); }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(name))
                    name = $"Player {id.SmallID}";

                result.Add(new LobbyPlayer
                {
                    Name = name,
                    PlayerId = id.PlatformID,
                    NetworkLayer = layer.Title,
                    SmallId = id.SmallID
                });
            }

            return result;
        }

        // ------------------------------------------------------------ scanning

        // One RequestLobbies round asks the layer for its whole lobby list; each favorite
        // is matched against the host and the listed players of every open lobby.
        public static void ScanFavorites(IEnumerable<FavoritePlayer> favs, Action<Dictionary<string, LobbyStatus>> done)
        {
            // Maps platform ID to lobby status. With no matchmaker the empty map is still passed
            // to done, so callers always get exactly one callback.
            var found = new Dictionary<string, LobbyStatus>();
            NetworkLayer? layer = CurrentLayer;
            IMatchmaker? matchmaker = layer?.Matchmaker;
            if (matchmaker == null)
            {
                done(found);
                return;
            }

            // Only favorites saved on the current layer are looked for, compared
            // case-insensitively; duplicate IDs collapse in the set.
            var wanted = new HashSet<string>(favs
                .Where(f => string.Equals(f.NetworkLayer, layer!.Title, StringComparison.OrdinalIgnoreCase))
                .Select(f => f.PlayerId));

            matchmaker.RequestLobbies(info =>
            {
                try
                {
                    foreach (IMatchmaker.LobbyInfo lobby in info.Lobbies ?? Array.Empty<IMatchmaker.LobbyInfo>())
                    {
                        LobbyMetadataInfo meta = lobby.Metadata;
                        LabFusion.Data.LobbyInfo? data = meta.LobbyInfo;
                        // Private and locked lobbies are skipped entirely, so a favorite inside
                        // one reads as not found.
                        if (data == null || IsOffLimits(meta))
                            continue;

                        LobbyStatus? built = null;
                        foreach (string id in PlatformIdsIn(data))
                        {
                            // A favorite already matched keeps its first lobby; later lobbies
                            // listing the same ID are ignored.
                            if (!wanted.Contains(id) || found.ContainsKey(id))
                                continue;
                            // Built once per lobby and shared, so two favorites in the same lobby
                            // get the same LobbyStatus instance.
                            built ??= BuildStatus(data, meta);
                            found[id] = built;
                        }
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Scan failed: {e}");
                }
                // Runs even after an exception, handing over whatever matches were collected
                // before it.
                done(found);
            });
        }

        // ---------------------------------------------------------------- join

        public static void TryJoin(FavoritePlayer fav, Action<string> report, Action<string>? progress = null)
        {
            // The checks run in order, each reporting and stopping before any search: a layer
            // exists, the favorite's saved layer matches it, and the layer has a matchmaker.
            // report gets the final outcome; progress, when given, gets only the interim searching
            // message.
            NetworkLayer? layer = CurrentLayer;
            if (layer == null)
            {
                report("Fusion isn't logged in to a network layer yet.");
                return;
            }

            if (!string.Equals(layer.Title, fav.NetworkLayer, StringComparison.OrdinalIgnoreCase))
            {
                report($"{fav.Name} was saved on the {fav.NetworkLayer} layer, but you're on {layer.Title}. "
                     + "Change Target Layer in Fusion's Network Layer Manager and restart.");
                return;
            }

            IMatchmaker? matchmaker = layer.Matchmaker;
            if (matchmaker == null)
            {
                report("This network layer has no lobby search.");
                return;
            }

            (progress ?? report)($"Searching for {fav.Name}...");
            matchmaker.RequestLobbies(info =>
            {
                try
                {
                    foreach (IMatchmaker.LobbyInfo lobby in info.Lobbies ?? Array.Empty<IMatchmaker.LobbyInfo>())
                    {
                        LobbyMetadataInfo meta = lobby.Metadata;
                        LabFusion.Data.LobbyInfo? data = meta.LobbyInfo;
                        // The first open lobby that lists the favorite as host or player decides
                        // the outcome.
                        if (data == null || IsOffLimits(meta) || !PlatformIdsIn(data).Contains(fav.PlayerId))
                            continue;

                        // A full lobby ends the search with a pointer to the waitlist instead of
                        // trying later lobbies.
                        if (IsFull(meta, data))
                        {
                            report($"{fav.Name}'s lobby is full ({data.PlayerCount}/{data.MaxPlayers}). Use Wait for a spot.");
                            return;
                        }

                        // The joining message is reported before the delegate is invoked; a null
                        // delegate means nothing is invoked.
                        Action? join = meta.CreateJoinDelegate(lobby.Lobby);
                        report($"Joining {fav.Name}'s lobby...");
                        join?.Invoke();
                        return;
                    }
                    // Reached only when no open lobby lists the favorite.
                    report($"{fav.Name} isn't in a lobby you can join right now.");
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Join search failed: {e}");
                    report("Something went wrong searching lobbies (see the MelonLoader log).");
                }
            });
        }

        // ----------------------------------------------- join by invite code

        // An invite carries the lobby code when there is one; otherwise the join falls back
        // to searching for the inviter's platform ID.
        public static void JoinInvitedLobby(string inviterId, string inviterName, string lobbyCode, Action<string> report, Action<string>? progress = null)
        {
            // Both branches need a matchmaker, so it is checked once up front.
            NetworkLayer? layer = CurrentLayer;
            if (layer == null || layer.Matchmaker == null)
            {
                report("Fusion isn't ready to search for the invited lobby.");
                return;
            }

            // Direct lookup gets the right lobby even when several lobbies share the inviter's platform ID.
            if (!string.IsNullOrEmpty(lobbyCode))
            {
                (progress ?? report)("Finding the invited lobby...");
                // One lobby-list request; the first lobby whose code matches case-insensitively
                // decides the outcome.
                layer.Matchmaker.RequestLobbies(info =>
                {
                    try
                    {
                        if (info.Lobbies != null)
                        {
                            foreach (var lobby in info.Lobbies)
                            {
                                var meta = lobby.Metadata;
                                var data = meta.LobbyInfo;
                                if (data == null || !string.Equals(data.LobbyCode, lobbyCode, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // A code match that is private, locked or full ends the invite
                                // here with a message and no ID search.
                                if (IsOffLimits(meta)) { report("The invited lobby is private or locked for this account."); return; }
                                if (IsFull(meta, data)) { report("The invited lobby is full."); return; }
                                report("Joining the invited lobby...");
                                meta.CreateJoinDelegate(lobby.Lobby)?.Invoke();
                                return;
                            }
                        }
                    }
                    catch (Exception e) { MelonLogger.Warning("Invite lobby lookup failed: " + e.Message); }
                    // Reached when no lobby has the code, the list is null, or the lookup threw.
                    // It falls back to a second lobby request that searches by the inviter's ID.
                    TryJoin(new FavoritePlayer { PlayerId = inviterId, Name = inviterName, NetworkLayer = CurrentLayerName }, report, progress);
                });
                return;
            }

            // With no code, the inviter-ID search runs straight away.
            TryJoin(new FavoritePlayer { PlayerId = inviterId, Name = inviterName, NetworkLayer = CurrentLayerName }, report, progress);
        }

        // ------------------------------------------------------------ waitlist

        // A lobby counts as full when the host flags it so or the player count has reached the maximum.
        private static bool IsFull(LobbyMetadataInfo meta, LabFusion.Data.LobbyInfo data)
            => meta.Full || (data.MaxPlayers > 0 && data.PlayerCount >= data.MaxPlayers);

        // The code+host fallback covers lobbies that never set a LobbyID.
        private static string KeyOf(LabFusion.Data.LobbyInfo data)
            => !string.IsNullOrEmpty(data.LobbyID) ? data.LobbyID : $"{data.LobbyCode}|{data.LobbyHostID}";

        // -------------------------------------------------------- group invites

        // True while a network server is running, host or not.
        public static bool IsInServer()
        {
            // Any exception while reading Fusion's state counts as not in a server.
            try { return NetworkInfo.HasServer; }
            catch { return false; }
        }

        // The lobby's short invite code. Empty when there is none.
        public static string GetLobbyCode()
        {
            // No layer, a null code, or an exception all give an empty string.
            try { return CurrentLayer?.GetServerCode() ?? ""; }
            catch { return ""; }
        }

        // Sends a packet straight to another player through the EOS layer's P2P sender, reached by reflection.
        public static bool SendEosPeerPacket(string remotePlatformId, NetMessage packet, NetworkChannel channel, out string error)
        {
            // Preset so every early return for a missing layer or sender reports it; later
            // branches overwrite it. On success it holds an informational message rather than an
            // error.
            error = "EOS P2P is not available. Log in to Fusion's Epic Online Services layer first.";
            try
            {
                NetworkLayer? layer = CurrentLayer;
                if (layer == null || !string.Equals(layer.GetType().Name, "EpicGamesNetworkLayer", StringComparison.Ordinal))
                    return false;

                // Walks layer.Runtime.P2P.Sender. GetMember returns null at any missing step, so
                // the single sender check covers the whole chain.
                object? runtime = GetMember(layer, "Runtime");
                object? p2p = GetMember(runtime, "P2P");
                object? sender = GetMember(p2p, "Sender");
                if (sender == null)
                    return false;

                // Takes the ProductUserId type from whichever loaded assembly defines it, skipping
                // assemblies whose lookup throws.
                Type? productUserIdType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => { try { return a.GetType("Epic.OnlineServices.ProductUserId", throwOnError: false); } catch { return null; } })
                    .FirstOrDefault(t => t != null);
                MethodInfo? fromString = productUserIdType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(m => m.Name == "FromString" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
                // A missing type, a missing FromString, or a null parse result all end in the
                // invalid-ID message.
                object? remoteId = fromString?.Invoke(null, new object[] { remotePlatformId });
                if (remoteId == null)
                {
                    error = "That saved player ID isn't a valid EOS Product User ID.";
                    return false;
                }

                // Picks the four-parameter Send whose first two parameters are ProductUserId and
                // NetMessage; the call below passes the channel and false as the last two.
                MethodInfo? send = sender.GetType()
                    .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "Send"
                        && m.GetParameters().Length == 4
                        && m.GetParameters()[0].ParameterType == productUserIdType
                        && m.GetParameters()[1].ParameterType == typeof(NetMessage));
                if (send == null)
                {
                    error = "Fusion's EOS P2P sender isn't available.";
                    return false;
                }

                object? result = send.Invoke(sender, new object[] { remoteId, packet, channel, false });
                // Success is recognised only by the result's text "Success"; any other result is
                // reported with its text.
                if (result != null && result.ToString() == "Success")
                {
                    error = "Message sent through EOS. Your friend must be online with Fusion connected to receive it.";
                    return true;
                }
                error = "EOS couldn't send the packet" + (result == null ? "." : $": {result}.");
                return false;
            }
            catch (Exception e)
            {
                // Reflection wraps the sender's own exception as InnerException, so that message
                // is preferred when present.
                error = "EOS P2P send failed: " + (e.InnerException?.Message ?? e.Message);
                return false;
            }
        }

        public static void PollEosDirectMessages()
        {
            // Skipped while in a server. Outside one, each call pumps the EOS P2P receiver once
            // through layer.Runtime.P2P.Receiver.Receive, with every failure ignored.
            if (IsInServer())
                return;
            try
            {
                NetworkLayer? layer = CurrentLayer;
                if (layer == null || !string.Equals(layer.GetType().Name, "EpicGamesNetworkLayer", StringComparison.Ordinal))
                    return;
                object? runtime = GetMember(layer, "Runtime");
                object? p2p = GetMember(runtime, "P2P");
                object? receiver = GetMember(p2p, "Receiver");
                receiver?.GetType().GetMethod("Receive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(receiver, null);
            }
            catch { }
        }

        /// <summary>
        /// Looks for an instance field, public or not, then falls back to a property of the same
        /// name. A field that exists but holds null also falls through to the property. A null
        /// instance returns null, which keeps chained calls null-safe.
        /// </summary>
        private static object? GetMember(object? instance, string name)
        {
            if (instance == null)
                return null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = instance.GetType();
            object? value = type.GetField(name, flags)?.GetValue(instance);
            if (value == null)
            {
                PropertyInfo? property = type.GetProperty(name, flags);
                if (property == null)
                    return null;
                value = property.GetValue(instance);
            }
            return value;
        }

        public static bool RefreshLobbyCode()
        {
            try
            {
                // Only the host refreshes the code; any exception, including one from a missing
                // layer, reports false.
                if (!IsHostingServer())
                    return false;

                CurrentLayer!.RefreshServerCode();
                return true;
            }
            catch
            {
                return false;
            }
        }

        // True while a network server is running and we are its host.
        public static bool IsHostingServer()
        {
            // Both reads sit inside the try, so an exception counts as not hosting.
            try { return NetworkInfo.HasServer && NetworkInfo.IsHost; }
            catch { return false; }
        }

        // Re-fetch the lobby list once and work out, for each entry, whether the
        // friend is in that lobby, where it stands, and what a join would do.
        public static void PollWaitlist(List<WaitEntry> entries, Action<List<(WaitEntry entry, WaitState state, Action? join)>> done)
        {
            // Each entry normally gets exactly one result. No matchmaker or no entries gives an
            // empty list at once, and an exception clears the list before done.
            var results = new List<(WaitEntry, WaitState, Action?)>();
            IMatchmaker? matchmaker = CurrentLayer?.Matchmaker;
            if (matchmaker == null || entries.Count == 0)
            {
                done(results);
                return;
            }

            matchmaker.RequestLobbies(info =>
            {
                try
                {
                    // Indexes every open lobby by KeyOf so each entry's saved LobbyKey is matched
                    // directly. A later lobby with the same key overwrites an earlier one.
                    var byKey = new Dictionary<string, (LobbyMetadataInfo meta, LabFusion.Data.LobbyInfo data, INetworkLobby lobby)>();
                    foreach (IMatchmaker.LobbyInfo lobby in info.Lobbies ?? Array.Empty<IMatchmaker.LobbyInfo>())
                    {
                        LobbyMetadataInfo meta = lobby.Metadata;
                        LabFusion.Data.LobbyInfo? data = meta.LobbyInfo;
                        if (data == null || IsOffLimits(meta))
                            continue;
                        byKey[KeyOf(data)] = (meta, data, lobby.Lobby);
                    }

                    foreach (WaitEntry entry in entries)
                    {
                        // A lobby that vanished, or turned private or locked, reads as LobbyGone.
                        if (!byKey.TryGetValue(entry.LobbyKey, out var hit))
                        {
                            results.Add((entry, WaitState.LobbyGone, null));
                            continue;
                        }

                        // Membership is tested before fullness, so a full lobby the friend has
                        // left reports FriendLeft, not Waiting.
                        if (!PlatformIdsIn(hit.data).Contains(entry.Fav.PlayerId))
                        {
                            // The lobby is filling without them; watching a stranger's
                            // lobby for a friend who left is just noise.
                            results.Add((entry, WaitState.FriendLeft, null));
                        }
                        else if (IsFull(hit.meta, hit.data))
                        {
                            // Still full: keep waiting, with no join delegate.
                            results.Add((entry, WaitState.Waiting, null));
                        }
                        else
                        {
                            // Only JoinNow carries a join delegate, made from this fresh listing;
                            // invoking it is left to the caller.
                            results.Add((entry, WaitState.JoinNow, hit.meta.CreateJoinDelegate(hit.lobby)));
                        }
                    }
                }
                catch (Exception e)
                {
                    MelonLogger.Error($"Waitlist check failed: {e}");
                    results.Clear();
                }
                done(results);
            });
        }

        // ----------------------------------------------------------- internals

        private static bool IsOffLimits(LobbyMetadataInfo meta)
            => meta.Privacy == ServerPrivacy.PRIVATE || meta.Privacy == ServerPrivacy.LOCKED;

        // Every player ID attached to a listed lobby: the host plus everyone in it.
        private static List<string> PlatformIdsIn(LabFusion.Data.LobbyInfo data)
        {
            // The host ID comes first, then each player's non-empty platform ID. The host can
            // appear twice, but callers only test membership.
            var ids = new List<string>();
            if (!string.IsNullOrEmpty(data.LobbyHostID))
                ids.Add(data.LobbyHostID);
            if (data.PlayerList?.Players is { } players)
            {
                foreach (LabFusion.Data.PlayerInfo? p in players)
                {
                    if (p != null && !string.IsNullOrEmpty(p.PlatformID))
                        ids.Add(p.PlatformID);
                }
            }
            return ids;
        }

        private static LobbyStatus BuildStatus(LabFusion.Data.LobbyInfo data, LobbyMetadataInfo meta)
        {
            // Null strings become empty, and privacy is lowercased with underscores turned into
            // spaces, e.g. PRIVATE becomes "private". Full uses the same IsFull test as joining.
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
                NameTags = data.NameTags
            };
            if (data.PlayerList?.Players is { } players)
            {
                foreach (LabFusion.Data.PlayerInfo? p in players)
                {
                    if (p == null) continue;
                    // Username wins over Nickname, and players with neither are left out, so
                    // PlayerNames can be shorter than Players.
                    string name = !string.IsNullOrWhiteSpace(p.Username) ? p.Username : p.Nickname;
                    if (!string.IsNullOrWhiteSpace(name))
                        status.PlayerNames.Add(name);
                }
            }
            return status;
        }
    }
}
