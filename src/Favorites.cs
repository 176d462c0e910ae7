/*
 * Keeps two JSON lists in MelonLoader's user data folder: favourites, which are loaded explicitly
 * and rewritten on every change, and recently met players, which are loaded on first use and
 * capped at twenty. Both identify a player by player id together with network layer, so the same
 * id on two layers counts as two players. RecentPlayersStore promotes a recent entry by wrapping
 * it in a LobbyPlayer for FavoritesStore.Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LabFusion.Utilities;
using MelonLoader.Utils;
using UnityEngine;

namespace FavoritesMod;

/// <summary>
/// Saved by System.Text.Json through its public properties, so renaming one changes the field names
/// in the saved file. CallSystem.StartCall checks NetworkLayer before calling.
/// </summary>
public class FavoritePlayer
{
    public string Name { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public string NetworkLayer { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime DateAdded { get; set; } = DateTime.UtcNow;
    public DateTime? LastSeen { get; set; }
    public string LastLevel { get; set; } = "";
    public string LastLobby { get; set; } = "";
    public string LastLobbyKey { get; set; } = "";
    public bool Follow { get; set; }
    public bool Important { get; set; }
}

public class LobbyPlayer
{
    public string Name = "";
    public string PlayerId = "";
    public string NetworkLayer = "";
    public byte SmallId;
}

public class LobbyStatus
{
    public string LobbyName = "";
    public string HostName = "";
    public string Level = "";
    public string Gamemode = "";
    public string Privacy = "";
    public string Version = "";
    public string LobbyKey = "";
    public int Players;
    public int MaxPlayers;
    public bool Full;
    public bool Voice;
    public bool Mortality;
    public bool FriendlyFire;
    public bool NameTags;
    public List<string> PlayerNames = new();
    public DateTime ScannedAt = DateTime.UtcNow;
}

public class WaitEntry
{
    public FavoritePlayer? Fav;
    public float StartedAt;
    public int Misses;
    public string LobbyKey = "";
    public string LobbyName = "";
}

public enum WaitState { Waiting, LobbyGone, FriendLeft, JoinNow }

public static class FavoritesStore
{
    private static readonly string FilePath = Path.Combine(MelonEnvironment.UserDataDirectory, "FusionFavorites.json");
    public static List<FavoritePlayer> Favorites { get; private set; } = new();

    /// <summary>
    /// A missing file keeps the current list. A null document or an unreadable file leaves an empty
    /// list, and the latter is logged and copied to FusionFavorites.json.bak before the next Save
    /// overwrites it.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            Favorites = JsonSerializer.Deserialize<List<FavoritePlayer>>(File.ReadAllText(FilePath)) ?? new List<FavoritePlayer>();
        }
        catch (Exception e)
        {
            MelonLoader.MelonLogger.Error("Failed to load favorites: " + e.Message);
            try { File.Copy(FilePath, FilePath + ".bak", true); } catch { }
            Favorites = new List<FavoritePlayer>();
        }
    }

    public static void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(Favorites, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch (Exception e) { MelonLoader.MelonLogger.Error("Failed to save favorites: " + e.Message); }
    }

    /// <summary>
    /// Matches on id and layer. An existing entry only has its name refreshed and returns false,
    /// while a new one is appended and returns true; both paths save.
    /// </summary>
    public static bool Add(LobbyPlayer p)
    {
        var existing = Favorites.FirstOrDefault(f => f.PlayerId == p.PlayerId && f.NetworkLayer == p.NetworkLayer);
        if (existing != null) { existing.Name = p.Name; Save(); return false; }
        Favorites.Add(new FavoritePlayer { Name = p.Name, PlayerId = p.PlayerId, NetworkLayer = p.NetworkLayer });
        Save();
        return true;
    }

    /// <summary>
    /// Removes by reference, so f must be an instance taken from Favorites.
    /// </summary>
    public static void Remove(FavoritePlayer f) { Favorites.Remove(f); Save(); }
}

public class RecentPlayer
{
    public string Name { get; set; } = "";
    public string PlayerId { get; set; } = "";
    public string NetworkLayer { get; set; } = "";
    public DateTime LastMet { get; set; } = DateTime.UtcNow;
}

public static class RecentPlayersStore
{
    private static readonly string FilePath = Path.Combine(MelonEnvironment.UserDataDirectory, "FusionFavorites.recent.json");
    /// <summary>
    /// Filled by the static initializer on first access; any read or parse error yields an empty
    /// list.
    /// </summary>
    public static List<RecentPlayer> Players { get; private set; } = LoadPlayers();

    private static List<RecentPlayer> LoadPlayers()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<RecentPlayer>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Players without an id are ignored. A known player gets a fresh LastMet and name, and the
    /// list is re-sorted newest first and cut to 20. A new player is always written to the file,
    /// but a known one only if last met 30 or more seconds earlier: seen at 12:00:00 and again at
    /// 12:00:20 updates memory only.
    /// </summary>
    public static void Touch(LobbyPlayer player)
    {
        if (string.IsNullOrEmpty(player.PlayerId)) return;
        var now = DateTime.UtcNow;
        var existing = Players.FirstOrDefault(p => p.PlayerId == player.PlayerId && p.NetworkLayer == player.NetworkLayer);
        var shouldWrite = existing == null || (now - existing.LastMet).TotalSeconds >= 30;
        if (existing != null) { existing.Name = player.Name; existing.LastMet = now; }
        else Players.Insert(0, new RecentPlayer { Name = player.Name, PlayerId = player.PlayerId, NetworkLayer = player.NetworkLayer });
        Players = Players.OrderByDescending(p => p.LastMet).Take(20).ToList();
        if (!shouldWrite) return;
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Players, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }

    /// <summary>
    /// Returns FavoritesStore.Add's result, which is false when the player is already a favourite.
    /// </summary>
    public static bool AddToFavorites(RecentPlayer p)
    {
        return FavoritesStore.Add(new LobbyPlayer { Name = p.Name, PlayerId = p.PlayerId, NetworkLayer = p.NetworkLayer });
    }
}
