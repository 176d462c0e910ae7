using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;

namespace FavoritesMod
{
    // Favorites are keyed by the platform ID plus the network layer, so they survive renames.
    public class FavoritePlayer
    {
        public string Name { get; set; } = "";
        public string PlayerId { get; set; } = "";
        public string NetworkLayer { get; set; } = "";
        public string Note { get; set; } = "";
        public DateTime DateAdded { get; set; } = DateTime.UtcNow;
        
        // When they were last seen in a lobby with you.
        public DateTime? LastSeen { get; set; }

        public string LastLevel { get; set; } = "";
        public string LastLobby { get; set; } = "";
    }

    public class LobbyPlayer
    {
        public string Name = "";
        public string PlayerId = "";
        public string NetworkLayer = "";
    }

    // Snapshot of a favorite's lobby, taken during a scan. Captured up front so the
    // Favorites page doesn't depend on that lobby still existing.
    public class LobbyStatus
    {
        public bool Full;
        public int Players;
        public int MaxPlayers;
        public bool Voice;      // proximity voice chat enabled
        public bool Mortality;  // off = player mortality disabled
        public bool FriendlyFire;
        public bool NameTags;
        public string LobbyName = "";
        public string HostName = "";
        public string Level = "";
        public string Gamemode = "";
        public string Privacy = "";   // lower-cased privacy name, underscores as spaces
        public string Version = "";
        public string LobbyKey = "";  // LobbyID, else LobbyCode|HostID
        public List<string> PlayerNames = new();
        public DateTime ScannedAt = DateTime.UtcNow;
    }

    // One entry per favorite you've asked to be notified about; keyed by platform + layer.
    public class WaitEntry
    {
        public FavoritePlayer Fav;
        public string LobbyKey = "";  // the lobby you'll get joined to
        public string LobbyName = ""; // for display
        public float StartedAt;       // Time.time, for expiry
        public int Misses;            // consecutive rounds their lobby was missing/full
    }

    public static class FavoritesStore
    {
        private static readonly string FilePath =
            Path.Combine(MelonEnvironment.UserDataDirectory, "FusionFavorites.json");

        /// <summary>
        /// Load replaces this list with a new instance, so a reference taken before Load keeps
        /// pointing at the old list.
        /// </summary>
        public static List<FavoritePlayer> Favorites { get; private set; } = new();

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return;
                // A file holding the JSON literal null deserializes to null, so fall back to an
                // empty list to keep Favorites non-null. A missing file leaves the current list
                // untouched.
                Favorites = JsonSerializer.Deserialize<List<FavoritePlayer>>(File.ReadAllText(FilePath)) ?? new();
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to load favorites: {e.Message}");
                // An unreadable file leaves the list empty. It is copied to .bak first, since the
                // next Save overwrites that file with whatever is in memory.
                try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
                Favorites = new();
            }
        }

        public static void Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(Favorites, new JsonSerializerOptions { WriteIndented = true });
                // The whole file is rewritten each time. A failed write is only logged, so memory
                // and disk can then disagree.
                File.WriteAllText(FilePath, json);
            }
            catch (Exception e)
            {
                MelonLogger.Error($"Failed to save favorites: {e.Message}");
            }
        }

        /// <summary>Returns false if they were already saved (just refreshes the name).</summary>
        public static bool Add(LobbyPlayer p)
        {
            // Both fields must match exactly, with case-sensitive comparison, for an entry to
            // count as the same person.
            var existing = Favorites.FirstOrDefault(f => f.PlayerId == p.PlayerId && f.NetworkLayer == p.NetworkLayer);
            if (existing != null)
            {
                // Only the name is refreshed. Note, DateAdded and the last-seen fields stay as
                // they were.
                existing.Name = p.Name;
                Save();
                return false;
            }
            Favorites.Add(new FavoritePlayer { Name = p.Name, PlayerId = p.PlayerId, NetworkLayer = p.NetworkLayer });
            Save();
            return true;
        }

        public static void Remove(FavoritePlayer f)
        {
            // List.Remove matches by reference here, since FavoritePlayer doesn't override Equals.
            // Pass the instance taken from Favorites, not a copy.
            Favorites.Remove(f);
            Save();
        }
    }
}
