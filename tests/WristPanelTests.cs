/*
 * Runs whole scripted sessions against a simulated world of lobbies and favorites, then checks the
 * panel's printed rows and the JSON files it saves. `Lobbies` builds the same world each time:
 * three lobbies and Alice's favorites Bob, Eve and a Steam-layer Zed. Each script opens the panel,
 * clicks rows by number and prints it with `panel`. The asserts match exact row text and the saved
 * values. Row counts and labels, such as "2/3 online" and "Lobby full (1/1)", follow directly from
 * that world.
 */
using System.Text.Json;

namespace FusionFavorites.Tests;

public class WristPanelTests
{
    /// <summary>
    /// Prefix for pressing a BoneMenu entry from inside a script.
    /// </summary>
    const string Menu = "press Fusion Favorites > ";
    /// <summary>
    /// Home as it prints for `Lobbies`: three favorites, two of them online (Bob in hub-1 and Eve
    /// in arena, while Zed is in no lobby), on the layer named when the world is built.
    /// </summary>
    const string Home = "[panel] Fusion Favorites\n[panel] 1. Scan for friends (2/3 online)\n[panel] 2. My favorites (3)\n[panel] 3. Messages\n"
        + "[panel] 4. Add from this lobby\n[panel] 5. Recently met\n[panel] 6. Invite friends (lobby code)\n[panel] 7. Settings\n[panel] 8. Layer: Epic Online Services\n";

    static World Lobbies()
    {
        // Arena has a maximum of 1 and already holds Eve, so Eve's page shows a full lobby. Cara
        // hosts hub-1, which makes Bob's lobby details name Cara as host.
        var world = new World("Epic Online Services", "Alice", "Bob", "Cara", "Dan", "Eve")
            .Lobby("hub-1", "cara-id", new[] { "cara-id", "bob-id", "dan-id" })
            .Lobby("arena", "dan-id", new[] { "eve-id" }, max: 1, level: "Arena")
            .Lobby("mine", "alice-id", new[] { "alice-id" });
        world.Favorites("Alice", "Bob", "Zed@Steam", "Eve");
        return world;
    }

    /// <summary>
    /// Parses Alice's saved panel settings file so tests can check what was stored.
    /// </summary>
    static JsonElement PanelFile(World world) =>
        JsonDocument.Parse(File.ReadAllText(world.FileOf("Alice", "FusionFavorites.panel.json"))).RootElement;

    [Fact]
    public void GesturesOpenThePanelAsSetAndCloseShowsTheHint()
    {
        var world = Lobbies();
        // The panel is opened by hold, closed with the X, and after a 2 second wait opened by hold
        // again. Splitting into three parts means Home was printed twice, while the scan line
        // appears only once across both opens.
        var output = world.Run("Alice", "gesture hold; panel; click close; panel; wait 2; gesture hold; panel");
        Assert.Contains("[Fusion Favorites] Wrist panel open. Point at the red X to close it.", output);
        Assert.Contains("Scanning public lobbies...", output);
        Assert.Contains("Wrist panel closed. Hold your left hand on your right wrist for a second to open it.", output);
        Assert.Equal(3, output.Split("[panel] Fusion Favorites").Length);
        Assert.Single(output.Split('\n'), l => l.Contains("Scanning public lobbies"));

        // With double tap chosen, the hold gesture leaves the panel closed and the tap opens it.
        output = world.Run("Alice", $"{Menu}Wrist panel > Open by: double tap wrist; gesture hold; panel; gesture tap; panel; click close");
        Assert.Contains("[host] gesture hold done\n[panel] closed\n", output);
        Assert.Contains("[panel] Fusion Favorites\n", output);
        Assert.Contains("Tap your right wrist twice with your left hand to open it.", output);

        // With BoneMenu only, neither gesture opens the panel. The menu toggle then opens it and
        // closes it again, so the last dump before quitting shows it closed.
        output = world.Run("Alice", $"{Menu}Wrist panel > Open by: BoneMenu only (no gesture); gesture hold; gesture tap; panel; {Menu}Wrist panel > Open or close panel; panel; "
            + $"{Menu}Wrist panel > Open or close panel; panel");
        Assert.Contains("[host] gesture tap done\n[panel] closed\n", output);
        Assert.Contains("[panel] Fusion Favorites\n", output);
        Assert.EndsWith("[panel] closed\n[host] quit\n", output);
        Assert.Contains("Open it from BoneMenu, then Fusion Favorites.", output);
    }

    [Fact]
    public void PanelPrintsTheHomeRowsAsDrawn()
    {
        var output = Lobbies().Run("Alice", "gesture hold; wait 1; panel");
        // The full output is passed as the message so a failed match shows what was printed.
        Assert.True(output.Contains(Home), output);
    }

    [Fact]
    public void PointingRunsRowsGoesBackAndScrolls()
    {
        // The clicks go: the Layer info row, My favorites, Bob, "v more", "^ more", then back
        // twice.
        var output = Lobbies().Run("Alice", "gesture hold; wait 1; click 8; wait 0.2; panel; click 2; wait 0.2; panel; click 1; wait 0.2; panel; click 8; wait 0.2; panel; "
            + "click 7; wait 0.2; panel; click back; click back; wait 0.2; panel");
        // The Layer row is an info row: clicking it leaves Home as it was.
        Assert.Contains(Home, output.Split("[host] clicked 8")[1].Split("[host] clicked 2")[0]);
        Assert.Contains("[panel] < My favorites\n[panel] 1. Bob - Hub\n[panel] 2. Eve - Arena\n[panel] 3. Zed\n", output);
        var top = "[panel] < Bob\n[panel] 1. Open messages\n[panel] 2. Lobby invite (join a lobby on EOS first)\n[panel] 3. Join lobby\n"
            + "[panel] 4. Map: Hub\n[panel] 5. Mode: Deathmatch\n[panel] 6. Lobby: hub-1 lobby\n[panel] 7. ^ more\n[panel] 8. v more\n";
        // Bob's first page is printed twice, once on opening and once after "^ more" scrolls back
        // up.
        Assert.Equal(3, output.Split(top).Length);
        // The scrolled part lists hub-1's details: Cara as host and the members Cara, Bob and Dan.
        Assert.Contains("[panel] < Bob\n[panel] 1. Host: Cara (3/8)\n[panel] 2. public | voice on\n[panel] 3. mortality on | fire off\n"
            + "[panel] 4. In lobby: Cara, Bob, Dan\n[panel] 5. Scanned just now\n[panel] 6. Invite: show my lobby code\n", output);
        // Two backs go from Bob to My favorites and then to Home.
        Assert.EndsWith(Home + "[host] quit\n", output);
    }

    [Fact]
    public void EveryPageDoesItsWork()
    {
        var world = Lobbies();
        // Alice joins hub-1 first, so Eve's page offers an invite to the current lobby and the
        // invite code is hub-1's. The script then visits Bob (join), Eve (wait for a spot and
        // cancel) and Zed (try to join, scan again, mark important, show the code, remove).
        var host = world.Start("Alice").Send("join hub-1; gesture hold; wait 2.5; click 2; click 1; click 3; wait 1; "
            + "click back; click 2; click 4; wait 0.2; panel; click 4; wait 0.2; panel; "
            + "click back; click 3; wait 0.2; panel; click 4; wait 1; click 5; wait 1; click 7; wait 0.2; panel; click 6; wait 0.2; panel; click back; click 8; wait 0.2; panel");
        // Blocks until the remove finishes, so every earlier step has been printed.
        var output = host.WaitFor("Removed Zed");
        // Profiles: join, wait and cancel, try to join anyway, scan again, mark important, invite code, remove.
        Assert.Contains("[notification] Joining Bob's lobby...", output);
        Assert.Contains("[panel] < Eve\n[panel] 1. Open messages\n[panel] 2. Invite to my current lobby\n[panel] 3. Lobby full (1/1)\n"
            + "[panel] 4. Waiting for a spot... tap to cancel\n", output);
        Assert.Contains("Stopped waiting for Eve.", output);
        Assert.Contains("[panel] 3. Lobby full (1/1)\n[panel] 4. Wait for a spot\n", output);
        Assert.Contains("[panel] < Zed\n[panel] 1. Message (EOS ID required)\n[panel] 2. Lobby invite (join a lobby on EOS first)\n[panel] 3. Not in a public lobby\n"
            + "[panel] 4. Try to join anyway\n[panel] 5. Scan again\n[panel] 6. Invite: show my lobby code\n[panel] 7. Mark as important\n[panel] 8. Remove\n", output);
        Assert.Contains("Zed was saved on the Steam layer", output);
        // Two scans: the one on opening and the one from "Scan again".
        Assert.Equal(3, output.Split("Scanning public lobbies...").Length);
        Assert.Contains("Zed is now important.", output);
        Assert.Contains("[panel] 7. Important: on (tap to turn off)\n", output);
        Assert.Contains("[panel] < Invite friends\n[panel] 1. Your code: HUB1C\n[panel] 2. Copy code\n[panel] 3. New code (host only)\n", output);
        // The same host keeps running after Zed was removed, so My favorites now ends after Bob
        // and Eve.
        output = host.Send("wait 0.2; panel; click back; click 4; wait 0.2; panel; click 3; wait 0.2; panel; click back; click 5; wait 0.2; panel; "
            + "click back; click 6; click 2; clipboard; click 3").Output();
        Assert.Contains("[panel] < My favorites\n[panel] 1. Bob - Hub\n[panel] 2. Eve - Arena\n[panel] <", output);
        // Add from this lobby, Recently met and Invite friends.
        Assert.Contains("[panel] < Add from lobby\n[panel] 1. Add Cara\n[panel] 2. Bob (saved)\n[panel] 3. Add Dan\n", output);
        Assert.Contains("Added Dan", output);
        Assert.Contains("[panel] 3. Dan (saved)\n", output);
        Assert.Contains("[panel] < Recently met\n", output);
        Assert.Contains("[panel] 3. Add Cara\n", output.Split("Recently met")[1]);
        Assert.Contains("[panel] 2. Bob (saved)\n", output.Split("Recently met")[1]);
        Assert.Contains("[clipboard] HUB1C", output);
        // Cara hosts hub-1, so Alice's request for a new code is refused.
        Assert.Contains("Only the host can make a new lobby code.", output);
    }

    [Fact]
    public void SettingsAndColorRowsChangeAndSave()
    {
        var world = Lobbies();
        // The two rounds of clicks change settings and theme rows. The asserts below check the
        // values written to the file and the rows as printed.
        var output = world.Run("Alice", "gesture hold; wait 1; click 7; click 2; click 3; click 4; click 5; click 6; click 8; click 3; click 4; click 5; wait 0.2; panel; "
            + "click 7; click 1; click 6; click 8; click 6; click 1; click 4; click 6; click 7; wait 0.2; panel; click back; click back; wait 0.2; panel");
        var file = PanelFile(world);
        Assert.False(file.GetProperty("Rainbow").GetBoolean());
        Assert.False(file.GetProperty("OnlineAlerts").GetBoolean());
        Assert.Equal(5, file.GetProperty("AlertIntervalMinutes").GetInt32());
        // A stored Notifications value of 2 goes with the "Notifications: off" row printed below.
        Assert.Equal(2, file.GetProperty("Notifications").GetInt32());
        Assert.True(file.GetProperty("HapticAlerts").GetBoolean());
        Assert.True(file.GetProperty("FollowFriends").GetBoolean());
        Assert.Equal(1, file.GetProperty("OpenGesture").GetInt32());
        Assert.Equal(1f, file.GetProperty("Opacity").GetSingle());
        Assert.Equal(0.65f, file.GetProperty("ThemeHue").GetSingle(), 4);
        Assert.Equal(0.92f, file.GetProperty("ThemeVal").GetSingle(), 4);
        Assert.Equal(0.7f, file.GetProperty("ThemeSat").GetSingle(), 4);
        Assert.Equal(0.2f, file.GetProperty("RainbowSpeed").GetSingle(), 4);
        Assert.Contains("[panel] < Settings\n[panel] 1. Notifications: off\n[panel] 2. Haptic alerts: on\n[panel] 3. Follow lobby changes: on\n"
            + "[panel] 4. Open gesture: double tap\n[panel] 5. Panel opacity: 100%\n[panel] 6. Wrist side: right\n", output);
        Assert.Contains("[panel] < Fine tune\n[panel] 1. Hue next >\n", output);
        Assert.Contains("[panel] 1. Color: Custom\n[panel] 2. Rainbow: off\n[panel] 3. Online alerts: off\n[panel] 4. Alert check: every 5 min\n", output);
    }

    [Fact]
    public void SettingsTakeEffectOnThePanelAndClicksStillLand()
    {
        var world = Lobbies();
        // The panel is made bigger, the pointer is moved higher and farther ahead, and the wrist
        // is switched before opening. "click 2" still reaching My favorites shows that clicks land
        // after these changes.
        var output = world.Run("Alice", $"{Menu}Wrist panel > Bigger; {Menu}Wrist panel > Pointer higher; {Menu}Wrist panel > Pointer farther ahead; "
            + $"{Menu}Wrist panel > Toggle left or right wrist; {Menu}Wrist panel > Open or close panel; wait 0.5; click 2; wait 0.2; panel; click close");
        // With the left wrist chosen, the haptic pulse is sent to the right hand.
        Assert.Contains("[haptic right 0.30]\n", output);
        Assert.Contains("[panel] < My favorites\n", output);
        Assert.Contains("Hold your right hand on your left wrist", output);
        Assert.True(PanelFile(world).GetProperty("LeftWrist").GetBoolean());
    }

    [Fact]
    public void ComposeHandsTheTypedTextToMessenger()
    {
        var world = Lobbies();
        // After typing to Bob, the second compose is cancelled, so only one message is saved.
        // Zed's thread then shows that messaging needs an EOS ID.
        var output = world.Run("Alice", "gesture hold; wait 1; click 3; wait 0.2; panel; click 1; click 3; type hello Bob; wait 0.3; panel; click 3; cancel; click back; click 3; wait 0.2; panel");
        Assert.Contains("[panel] < Messages\n[panel] 1. ● Bob  No messages yet\n", output);
        // The thread preview cuts the sent text short and shows it waiting for a receipt.
        Assert.Contains("[panel] < Bob\n[panel] 1. You [Waiting for delivery receipt]: hello B…\n[panel] 2. Call Bob\n[panel] 3. Write a message...\n", output);
        Assert.Contains("[panel] < Zed\n[panel] 1. Start chatting with Zed\n[panel] 2. Call Zed\n[panel] 3. Messaging requires an EOS friend ID\n", output);
        var messages = JsonDocument.Parse(File.ReadAllText(world.FileOf("Alice", "FusionFavorites.messages.json"))).RootElement;
        // The one stored message holds the full typed text, and the outbox queues it for Bob's ID.
        Assert.Equal("hello Bob", Assert.Single(messages.EnumerateArray()).GetProperty("Text").GetString());
        var outbox = JsonDocument.Parse(File.ReadAllText(world.FileOf("Alice", "FusionFavorites.outbox.json"))).RootElement;
        Assert.Equal("bob-id", Assert.Single(outbox.EnumerateArray()).GetProperty("RecipientId").GetString());
    }
}
