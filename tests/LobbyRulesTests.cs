/*
 * Tests the lobby scan and waitlist rules by calling FusionBridge and Mod.Main directly against a
 * fake World, moving simulated time forward with Frames.Run. Frames.Enter names the local player
 * first and the saved favourites after it. The Scan and Poll helpers hand over a callback that
 * stores the result, then run one simulated second so the callback has fired before the result is
 * read.
 */
using System.Text.Json.Nodes;
using FavoritesMod;
using LabFusion.Network;

namespace FusionFavorites.Tests;

public class LobbyRulesTests
{
    static readonly string[] Everyone = { "Alice", "Bob", "Cara", "Dan", "Eve", "Fay" };

    /// <summary>
    /// Returns null through the null-forgiving operator if the scan has not called back within the
    /// one simulated second.
    /// </summary>
    static Dictionary<string, LobbyStatus> Scan()
    {
        Dictionary<string, LobbyStatus> found = null;
        FusionBridge.ScanFavorites(FavoritesStore.Favorites, f => found = f);
        Frames.Run(1f);
        return found!;
    }

    /// <summary>
    /// Each result pairs an entry with its judged state and a join action, which is null unless
    /// joining is possible now.
    /// </summary>
    static List<(WaitEntry entry, WaitState state, Action join)> Poll(params WaitEntry[] entries)
    {
        List<(WaitEntry, WaitState, Action)> results = null;
        FusionBridge.PollWaitlist(entries.ToList(), r => results = r);
        Frames.Run(1f);
        return results!;
    }

    /// <summary>
    /// First throws unless the name is among the favourites entered for the test.
    /// </summary>
    static WaitEntry Entry(string name, string key) =>
        new() { Fav = FavoritesStore.Favorites.First(f => f.Name == name), LobbyKey = key };

    [Fact]
    public void ScanKeysLobbiesAndTakesTheFirstThatListsAFavorite()
    {
        // Bob is listed in both "first" and "second", and Fay only in a LOCKED lobby.
        var world = new World("Steam", Everyone)
            .Lobby("first", "cara-id", new[] { "cara-id", "bob-id" }, full: true)
            .Lobby("second", "dan-id", new[] { "dan-id", "bob-id", "eve-id" })
            .Lobby("locked", "fay-id", new[] { "fay-id" }, privacy: "LOCKED");
        // Removing "id" from the second lobby's JSON forces the fallback key checked below.
        world.Edit(w => world.LobbyJson("second").Remove("id"));
        Frames.Enter(world, "Alice", "Bob", "Eve", "Fay");
        var found = Scan();
        // The scan kept the earlier listed lobby for Bob, even though it is full.
        Assert.Equal("first", found["bob-id"].LobbyKey);
        Assert.True(found["bob-id"].Full);
        // A lobby without an id is keyed by code and host.
        Assert.Equal("SECONDC|dan-id", found["eve-id"].LobbyKey);
        Assert.False(found["eve-id"].Full);
        // A LOCKED lobby is not scanned, so Fay gets no entry at all.
        Assert.False(found.ContainsKey("fay-id"));
    }

    [Fact]
    public void WaitlistPollJudgesEachEntry()
    {
        // Expected states follow the lobby order: room has 2 of 3 places, packed and left are at 2
        // of 2, closed is PRIVATE, and no lobby has the key "gone".
        var world = new World("Steam", Everyone)
            .Lobby("room", "cara-id", new[] { "cara-id", "bob-id" }, max: 3)
            .Lobby("packed", "dan-id", new[] { "dan-id", "eve-id" }, max: 2)
            .Lobby("left", "cara-id", new[] { "cara-id", "fay-id" }, max: 2)
            .Lobby("closed", "cara-id", new[] { "cara-id", "alice-id" }, privacy: "PRIVATE");
        // With no id, the room lobby can only be matched by its code and host key.
        world.Edit(w => world.LobbyJson("room").Remove("id"));
        Frames.Enter(world, "Alice", "Bob", "Eve", "Fay", "Alice");
        var results = Poll(Entry("Bob", "ROOMC|cara-id"), Entry("Eve", "packed"), Entry("Fay", "left"), Entry("Alice", "closed"), Entry("Bob", "gone"));
        Assert.Equal(new[] { WaitState.JoinNow, WaitState.Waiting, WaitState.Waiting, WaitState.LobbyGone, WaitState.LobbyGone }, results.Select(r => r.state));
        // Only the JoinNow entry carries a join action.
        Assert.NotNull(results[0].join);
        Assert.All(results.Skip(1), r => Assert.Null(r.join));

        // Membership is judged before fullness: a full lobby the friend left reads FriendLeft.
        world.Edit(w => world.LobbyJson("left")["players"] = new JsonArray("cara-id", "dan-id"));
        Assert.Equal(WaitState.FriendLeft, Poll(Entry("Fay", "left")).Single().state);
    }

    [Fact]
    public void WaitNeedsTwoMissesInARowAndExpiresAfterTwentyMinutes()
    {
        var world = new World("Steam", Everyone).Lobby("packed", "dan-id", new[] { "dan-id", "eve-id" }, max: 2);
        Frames.Enter(world, "Alice", "Eve");
        Frames.Run(1f, jump: 100f);
        // A scan has to finish before StartWait so that Eve has a known lobby to wait on.
        Mod.Main.Scan();
        Frames.Run(1f);
        var eve = FavoritesStore.Favorites.Single();
        Mod.Capture(() => Mod.Main.StartWait(eve));
        Frames.Run(1f);

        // One miss, then a good poll: the count starts again.
        world.Edit(w => w["lobbies"]![0]!["players"] = new JsonArray("dan-id", "cara-id"));
        // Each six-second run should cover one waitlist poll, so every edit in this block counts
        // as one hit or one miss.
        Frames.Run(6f);
        world.Edit(w => w["lobbies"]![0]!["players"] = new JsonArray("dan-id", "eve-id"));
        Frames.Run(6f);
        world.Edit(w => w["lobbies"]![0]!["players"] = new JsonArray("dan-id", "cara-id"));
        Frames.Run(6f);
        Assert.True(Mod.Main.IsWaiting(eve));
        var output = Frames.Run(6f);
        Assert.Contains("Eve left that lobby, so I stopped waiting.", output);
        Assert.False(Mod.Main.IsWaiting(eve));

        // Putting Eve back means the second wait can only end on the time limit.
        world.Edit(w => w["lobbies"]![0]!["players"] = new JsonArray("dan-id", "eve-id"));
        Mod.Capture(() => Mod.Main.StartWait(eve));
        Frames.Run(1f);
        // 20 * 60 + 1 is 1201 seconds, one second past the twenty-minute limit.
        output = Frames.Run(0.2f, jump: 20 * 60 + 1);
        Assert.Contains("Stopped waiting for Eve (20 minutes passed).", output);
        Assert.False(Mod.Main.IsWaiting(eve));
    }

    [Fact]
    public void ImportantAlertComesOnTheChangeToOnlineAndAutoScansKeepTheInterval()
    {
        var world = new World("Steam", Everyone).Lobby("hub", "cara-id", new[] { "cara-id", "bob-id" });
        Frames.Enter(world, "Alice", "Bob");
        var bob = FavoritesStore.Favorites.Single();
        // A one-minute alert interval lets each 61-second run below cover one automatic scan.
        Mod.Capture(() => Mod.Press("Fusion Favorites > Colors & notifications > Alert check: every 1 minute"));
        Mod.Capture(() => Mod.Main.ToggleImportant(bob));
        // Two players in a lobby with no max given shows as 2/8.
        var online = "Bob is online on Hub (2/8)";
        // The first automatic scan starts at once; the next only after the interval.
        Assert.Contains(online, Frames.Run(50f, jump: 100f));
        void Online(bool yes) => world.Edit(w => w["lobbies"]![0]!["players"] = yes ? new JsonArray("cara-id", "bob-id") : new JsonArray("cara-id"));
        Online(false);
        Frames.Run(5f);
        // The status line is still set five seconds after the scan and has cleared by fifteen.
        Assert.NotEmpty(Mod.Main.Status);
        Frames.Run(10f);
        Assert.Empty(Mod.Main.Status);
        // One miss keeps the alert armed off; two misses re-arm it.
        Online(true);
        // After a single offline scan, Bob coming back raises no alert.
        Assert.DoesNotContain(online, Frames.Run(61f));
        Online(false);
        // Two offline scans in a row, one per interval.
        Frames.Run(61f);
        Frames.Run(61f);
        Online(true);
        Assert.Contains(online, Frames.Run(61f));
        // Toggling again takes the important mark off Bob.
        Mod.Capture(() => Mod.Main.ToggleImportant(bob));
    }
}
