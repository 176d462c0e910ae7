/*
 * Drives a player end to end with text commands (join, host, leave, press on a menu path, wait,
 * menu, clipboard) against a World on Epic Online Services, then checks printed output and saved
 * JSON files. world.Run runs one whole script and returns its output. world.Start returns a
 * running host that takes more commands through Send, blocks with WaitFor until a given text
 * appears and returns new text through Output. World.Lobby defines each lobby's key, host, players
 * and optional max, level, privacy or full flag, and World.Edit changes the listing while the host
 * is running.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FusionFavorites.Tests;

public class LobbyTests
{
    /// <summary>
    /// Prefix for pressing a menu button by its path under the mod's root menu.
    /// </summary>
    const string Menu = "press Fusion Favorites > ";
    static readonly string[] Everyone = { "Alice", "Bob", "Cara", "Dan", "Eve", "Fay" };

    /// <summary>
    /// Reads Alice's copy of the named file whatever the world, and parses it as a JSON array; it
    /// throws if the file is missing.
    /// </summary>
    static JsonArray Saved(World world, string file) => JsonNode.Parse(File.ReadAllText(world.FileOf("Alice", file)))!.AsArray();

    [Fact]
    public void AddFromThisLobbySavesEachOtherPlayerOnce()
    {
        var world = new World("Epic Online Services", Everyone).Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id" }).Lobby("solo", "alice-id", new[] { "alice-id" });
        // The second Add Bob press covers re-adding a favourite who is already saved.
        var output = world.Run("Alice", $"join hub-1; {Menu}Refresh lists; menu; {Menu}Add from this lobby > Add Bob; {Menu}Add from this lobby > Add Bob");
        // The lobby-add menu lists the other players in the lobby's own order and leaves out
        // Alice.
        Assert.Contains("  Add from this lobby >\n    Add Cara\n    Add Bob\n", output);
        Assert.Contains("Added Bob", output);
        Assert.Contains("Bob was already saved (name refreshed)", output);
        // One entry after two adds shows that the repeat changed only the name, not the list.
        Assert.Equal("bob-id", Assert.Single(Saved(world, "FusionFavorites.json"))!["PlayerId"]!.GetValue<string>());

        output = world.Run("Alice", $"host solo; {Menu}Refresh lists; menu");
        // When Alice is alone in her own lobby, the menu shows a placeholder row in place of
        // player rows.
        Assert.Contains("  Add from this lobby >\n    (nobody else here)\n", output);
    }

    [Fact]
    public void RecentlyMetKeepsTheLobbyPlayersNewestFirst()
    {
        var world = new World("Epic Online Services", Everyone).Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id" });
        // The lobby lists Cara before Bob, and the half-second wait beyond two seconds gives the
        // recently met list time to record both.
        world.Run("Alice", "join hub-1; wait 2.5");
        var recent = Saved(world, "FusionFavorites.recent.json");
        Assert.Equal(new[] { "Bob", "Cara" }, recent.Select(p => p!["Name"]!.GetValue<string>()));
    }

    [Fact]
    public void ScanFindsFavoritesInOpenLobbiesOnly()
    {
        // Only hub-1 and arena are public; arena is 2 of 2 by count, with no full flag.
        var world = new World("Epic Online Services", Everyone)
            .Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id" })
            .Lobby("arena", "dan-id", new[] { "dan-id", "eve-id" }, max: 2, level: "Arena")
            .Lobby("secret", "fay-id", new[] { "fay-id" }, privacy: "PRIVATE")
            .Lobby("shut", "cara-id", new[] { "cara-id" }, privacy: "LOCKED");
        // "Cara@Steam" saves Cara on the Steam layer, not on the layer the world runs.
        world.Favorites("Alice", "Bob", "Eve", "Fay", "Cara@Steam");
        // Two scan presses back to back, so the second arrives while the first is still running.
        var host = world.Start("Alice").Send($"{Menu}Scan for friends; {Menu}Scan for friends");
        host.WaitFor("favorites online");
        var output = host.Send("menu").Output();
        Assert.Contains("Scanning public lobbies...", output);
        Assert.Contains("Already scanning...", output);
        // Bob and Eve are in public lobbies; Fay's lobby is PRIVATE and Cara's is LOCKED.
        Assert.Contains("2 of 4 favorites online", output);
        // Online first, each with their level; Eve's lobby is full by its count.
        Assert.Contains("  My favorites >\n    Scan now\n    Bob - Hub >\n", output);
        Assert.Contains("\n    Eve - Arena >\n      Invite: show my lobby code\n      Lobby full (2/2)\n      Wait for a spot\n      Map: Arena\n"
            + "      Gamemode: Deathmatch\n      Lobby: arena lobby\n      Host: Dan\n      Players: 2/2\n      Privacy: public\n"
            + "      Voice chat: on\n      Mortality: on\n      Friendly fire: off\n      Nametags: on\n      Fusion version: 1.9.0\n"
            + "      In lobby: Dan, Eve\n      Scanned just now\n", output);
        // Fay is offered a join attempt even though no public lobby lists her.
        Assert.Contains("\n    Fay >\n      Invite: show my lobby code\n      Not in a public lobby right now\n      Try to join anyway\n", output);
        Assert.Contains("\n    Cara >\n      Invite: show my lobby code\n      Not in a public lobby right now\n", output);
        // Seen once, the favourite's profile says when and where even while offline.
        world.Edit(w => w["lobbies"]!.AsArray().RemoveAt(0));
        output = world.Run("Alice", $"{Menu}Scan for friends; wait 1; menu");
        Assert.Contains("\n    Bob >\n      Invite: show my lobby code\n      Not in a public lobby right now\n      Last seen just now on Hub\n", output);
    }

    [Fact]
    public void JoinReportsEveryOutcome()
    {
        // Arena is marked full by flag and has no max, so the message gives its count as 2/8.
        var world = new World("Epic Online Services", Everyone)
            .Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id" })
            .Lobby("arena", "dan-id", new[] { "dan-id", "eve-id" }, full: true)
            .Lobby("secret", "fay-id", new[] { "fay-id" }, privacy: "PRIVATE");
        world.Favorites("Alice", "Bob", "Eve", "Fay", "Cara@Steam");
        // The scan before Bob's join supplies the lobby that the "Bob - Hub" button joins.
        var output = world.Run("Alice", $"{Menu}My favorites > Eve > Try to join anyway; wait 1; {Menu}My favorites > Fay > Try to join anyway; wait 1; "
            + $"{Menu}My favorites > Cara > Try to join anyway; {Menu}Scan for friends; wait 1; {Menu}My favorites > Bob - Hub > Join lobby; wait 1");
        Assert.Contains("Eve's lobby is full (2/8). Use Wait for a spot.", output);
        Assert.Contains("Fay isn't in a lobby you can join right now.", output);
        // The layer check names both the layer Cara was saved on and the current one.
        Assert.Contains("Cara was saved on the Steam layer, but you're on Epic Online Services.", output);
        Assert.Contains("Joining Bob's lobby...\n", output);
        Assert.Contains("[host] joined lobby hub-1", output);

        // A world with no network layer stands for Fusion not being logged in.
        var offline = new World(null!, Everyone);
        offline.Favorites("Alice", "Bob@Epic Online Services");
        Assert.Contains("Fusion isn't logged in to a network layer yet.", offline.Run("Alice", $"{Menu}My favorites > Bob > Try to join anyway"));
    }

    [Fact]
    public void WaitForASpotJoinsWhenOneOpens()
    {
        // A max of 2 with two players makes arena full by count.
        var world = new World("Epic Online Services", Everyone).Lobby("arena", "dan-id", new[] { "dan-id", "eve-id" }, max: 2, level: "Arena");
        world.Favorites("Alice", "Eve");
        // Presses wait, opens the menu to see the waiting row, cancels, then waits again.
        var host = world.Start("Alice").Send($"{Menu}Scan for friends; wait 1; {Menu}My favorites > Eve - Arena > Wait for a spot; menu; "
            + $"{Menu}My favorites > Eve - Arena > Waiting for a spot... (cancel); {Menu}My favorites > Eve - Arena > Wait for a spot");
        // The second argument asks for the message twice, once for each Wait press.
        var output = host.WaitFor("Waiting for a spot in Eve's lobby", 2);
        Assert.Contains("    Eve - Arena >\n      Invite: show my lobby code\n      Lobby full (2/2)\n      Waiting for a spot... (cancel)\n", output);
        Assert.Contains("Stopped waiting for Eve.", output);
        // Leaving only Eve puts the lobby at 1 of 2, which opens a spot.
        world.Edit(w => w["lobbies"]![0]!["players"] = new JsonArray("eve-id"));
        // Eight seconds leaves time for a waitlist poll to see the free spot and join.
        output = host.Send("wait 8").Output();
        Assert.True(output.Contains("[notification] A spot opened! Joining Eve's lobby..."), output);
        Assert.Contains("[host] joined lobby arena", output);
    }

    [Fact]
    public void WaitStopsWhenTheFriendLeavesTheLobbyGoesOrYouHost()
    {
        // Each waited lobby is 2 of 2 and hosted by Cara; "mine" is the lobby Alice hosts last.
        var world = new World("Epic Online Services", Everyone)
            .Lobby("one", "cara-id", new[] { "cara-id", "bob-id" }, max: 2)
            .Lobby("two", "cara-id", new[] { "cara-id", "dan-id" }, max: 2)
            .Lobby("three", "cara-id", new[] { "cara-id", "eve-id" }, max: 2)
            .Lobby("mine", "alice-id", new[] { "alice-id" });
        world.Favorites("Alice", "Bob", "Dan", "Eve");
        var host = world.Start("Alice").Send($"{Menu}Scan for friends; wait 1; {Menu}My favorites > Bob - Hub > Wait for a spot; "
            + $"{Menu}My favorites > Dan - Hub > Wait for a spot; {Menu}My favorites > Eve - Hub > Wait for a spot; host mine");
        host.WaitFor("[host] hosting lobby mine");
        // One edit covers all three outcomes: Bob is swapped for Fay with the lobby still full,
        // Eve is left alone so a spot opens, and lobby two is removed.
        world.Edit(w =>
        {
            world.LobbyJson("one")["players"] = new JsonArray("cara-id", "fay-id");
            world.LobbyJson("three")["players"] = new JsonArray("eve-id");
            w["lobbies"]!.AsArray().Remove(world.LobbyJson("two"));
        });
        // Fourteen seconds allows for more than one poll, since a wait ends only after repeated
        // misses.
        var output = host.Send("wait 14").Output();
        Assert.Contains("A spot opened in Eve's lobby, but you're hosting, so I didn't move you.", output);
        Assert.Contains("Bob left that lobby, so I stopped waiting.", output);
        Assert.Contains("Dan's lobby closed, so I stopped waiting.", output);
        // Hosting blocks the move even when a spot opens.
        Assert.DoesNotContain("[host] joined", output);
    }

    [Fact]
    public void FollowSaysOnceWhenAFriendMovesLobby()
    {
        var world = new World("Epic Online Services", Everyone).Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id" }).Lobby("arena", "dan-id", new[] { "dan-id" });
        world.Favorites("Alice", "Bob");
        // Alice shares hub-1 with Bob before she starts following him.
        var host = world.Start("Alice").Send($"join hub-1; wait 2.5; {Menu}Scan for friends; wait 1; {Menu}My favorites > Bob - Hub > Follow lobby changes");
        host.WaitFor("Following Bob");
        // Bob leaves hub-1 and shows up in arena.
        world.Edit(w => { world.LobbyJson("hub-1")["players"] = new JsonArray("cara-id"); world.LobbyJson("arena")["players"] = new JsonArray("dan-id", "bob-id"); });
        var output = host.Send($"{Menu}Scan for friends; wait 1; {Menu}Scan for friends; wait 1").Output();
        // Two scans see Bob in the new lobby, but the move is announced only once.
        Assert.Single(output.Split('\n'), l => l == "[notification] Bob left your lobby for another one. Open the wrist panel to follow them.");
    }

    [Fact]
    public void ImportantFavoriteAlertsWhenComingOnline()
    {
        var world = new World("Epic Online Services", Everyone).Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id" });
        world.Favorites("Alice", "Bob");
        // Marking Bob important starts the automatic scans, the first at once.
        var host = world.Start("Alice").Send($"{Menu}Colors & notifications > Haptic alerts on or off; {Menu}My favorites > Bob > Mark as important (alert when online)");
        var output = host.WaitFor("[notification] Bob is online on Hub (2/8)");
        // The haptic line directly precedes the notification.
        Assert.Contains("[haptic left 0.45]\n[notification] Bob is online on Hub (2/8)", output);
        output = host.Send($"{Menu}Scan for friends; wait 1").Output();
        // A manual scan while Bob stays online does not repeat his online alert.
        Assert.Single(output.Split('\n'), l => l.StartsWith("[notification] Bob is online"));
    }

    [Fact]
    public void RemoveDropsTheFavoriteEverywhere()
    {
        var world = new World("Epic Online Services", Everyone).Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id", "dan-id" });
        world.Favorites("Alice", "Bob", "Dan");
        // Scans before and after Remove, with the menu shown in between.
        var output = world.Run("Alice", $"{Menu}Scan for friends; wait 1; {Menu}My favorites > Bob - Hub > Remove; menu; {Menu}Scan for friends; wait 1");
        Assert.Contains("Removed Bob", output);
        // Nothing after the removal, neither menu nor second scan, lists Bob.
        Assert.DoesNotContain("    Bob", output.Substring(output.IndexOf("Removed Bob")));
        // Dan is the only favourite left, and he is still in hub-1.
        Assert.Contains("1 of 1 favorites online", output);
        Assert.Equal("Dan", Assert.Single(Saved(world, "FusionFavorites.json"))!["Name"]!.GetValue<string>());
    }

    [Fact]
    public void LobbyCodeIsShownCopiedAndRenewedByTheHost()
    {
        var world = new World("Epic Online Services", Everyone).Lobby("hub-1", "cara-id", new[] { "cara-id" }).Lobby("mine", "alice-id", new[] { "alice-id" });
        // Asks for a new code first as a member of hub-1, which is refused, then again as host of
        // "mine", and shows the code after that.
        var output = world.Run("Alice", $"join hub-1; {Menu}Invite friends > Show my lobby code; {Menu}Invite friends > Copy my lobby code; clipboard; "
            + $"{Menu}Invite friends > New lobby code (host only); leave; host mine; {Menu}Invite friends > New lobby code (host only); {Menu}Invite friends > Show my lobby code");
        Assert.Contains("Your lobby code: HUB1C.", output);
        Assert.Contains("[clipboard] HUB1C\n", output);
        Assert.Contains("Only the host can make a new lobby code.", output);
        Assert.Contains("Made a new lobby code.", output);
        // Takes the last code shown, which is the one after the renewal.
        var code = output.Split("Your lobby code: ")[^1].Split('.')[0];
        // The new code must differ from the one the world gave "mine".
        Assert.NotEqual("MINEC", code);
        Assert.Equal(6, code.Length);
    }
}
