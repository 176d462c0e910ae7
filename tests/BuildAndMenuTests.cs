/*
 * Each test builds a fresh World and runs the host as a separate process for one player, feeding
 * it a script of menu presses and waits. It then checks what the host printed and the JSON files
 * it left in that player's folder. Settings reach the next run only through those files, because
 * every World.Run starts a new process that loads what the last one saved.
 */
using System.Text.Json;
using FavoritesMod;

namespace FusionFavorites.Tests;

public class BuildAndMenuTests
{
    /// <summary>
    /// Run returns only after the host has quit, so by then the panel settings file holds
    /// everything the script changed.
    /// </summary>
    static JsonElement PanelFile(World world) =>
        JsonDocument.Parse(File.ReadAllText(world.FileOf("Alice", "FusionFavorites.panel.json"))).RootElement;

    [Fact]
    public void ModLoadsAndCountsSavedFavorites()
    {
        var world = new World();
        // There is no favourites file yet, so the mod starts with an empty list.
        Assert.Contains("[Fusion Favorites] Loaded 0 favorite(s).", world.Run("Alice", "quit"));
        // The first name is the player who owns the file, so Alice gets two favourites, Bob and
        // Cara.
        world.Favorites("Alice", "Bob", "Cara");
        Assert.Contains("[Fusion Favorites] Loaded 2 favorite(s).", world.Run("Alice", "quit"));

        // An unreadable file is kept as .bak, so the next save doesn't wipe it.
        var file = world.FileOf("Alice", "FusionFavorites.json");
        // Truncated JSON that can't be parsed, so the load fails.
        File.WriteAllText(file, "[{\"Name\":\"Bob\"");
        // A lobby hosted by Cara with only Cara in it, so after joining, Alice's Add from this
        // lobby page offers her.
        world.Lobby("hub-1", "cara-id", new[] { "cara-id" });
        Assert.Contains("Added Cara", world.Run("Alice", "join hub-1; press Fusion Favorites > Refresh lists; press Fusion Favorites > Add from this lobby > Add Cara"));
        // The .bak copy keeps the unparsable text byte for byte, even though the save wrote a new
        // favourites file.
        Assert.Equal("[{\"Name\":\"Bob\"", File.ReadAllText(file + ".bak"));
    }

    [Fact]
    public void MenuShowsEveryPageWithItsButtons()
    {
        var world = new World();
        var menu = world.Run("Alice", "menu");
        // Two spaces of indent per page depth; adding "\n" to each expected line makes it match a
        // whole printed line, not part of a longer one.
        foreach (var line in new[] { "Fusion Favorites >", "  Scan for friends", "  Add from this lobby >", "    (nobody else here)",
                     "  My favorites >", "    (no favorites yet)", "  Invite friends >", "    Show my lobby code", "  Refresh lists",
                     "  Wrist panel >", "    Reset position and size", "  Colors & notifications >", "    Follow mode on or off" })
            Assert.Contains(line + "\n", menu);
        world.Favorites("Alice", "Bob");
        // With one favourite, the My favorites page lists Scan now first and then a sub-page for
        // each favourite.
        Assert.Contains("  My favorites >\n    Scan now\n    Bob >\n", world.Run("Alice", "menu"));
    }

    [Fact]
    public void WristPanelSettingsChangeAndSave()
    {
        var world = new World();
        // Two presses take the scale from 1.0 to 1.2, so each Bigger adds 0.1.
        var output = world.Run("Alice", "press Fusion Favorites > Wrist panel > Bigger; press Fusion Favorites > Wrist panel > Bigger");
        Assert.Contains("Bigger (size 1.2x)", output);
        Assert.Equal(1.2f, PanelFile(world).GetProperty("Scale").GetSingle());

        // Twelve Smallers from the saved 1.2 would reach 0.0 at 0.1 a press, but the saved scale
        // is 0.4: it stops there after eight presses and the last four change nothing.
        var smaller = string.Join("; ", Enumerable.Repeat("press Fusion Favorites > Wrist panel > Smaller", 12));
        world.Run("Alice", smaller + "; press Fusion Favorites > Wrist panel > Move away from arm; press Fusion Favorites > Wrist panel > Pointer lower; press Fusion Favorites > Wrist panel > Wrist tap area bigger");
        var file = PanelFile(world);
        Assert.Equal(0.4f, file.GetProperty("Scale").GetSingle());
        // One Move away from arm raises Up from 0 to 0.01.
        Assert.Equal(0.01f, file.GetProperty("Up").GetSingle());
        // Pointer lower takes PointerNudgeUp from its default of 0.02 down to 0.01; four digits of
        // precision allow for float rounding in the subtraction.
        Assert.Equal(0.01f, file.GetProperty("PointerNudgeUp").GetSingle(), 4);
        // Wrist tap area bigger takes TapRadius from 0.08 to 0.09.
        Assert.Equal(0.09f, file.GetProperty("TapRadius").GetSingle(), 4);

        // Reset runs first, so it restores scale, offsets and tap radius, while the gesture and
        // wrist changes made after it in the same run are kept.
        world.Run("Alice", "press Fusion Favorites > Wrist panel > Reset position and size; press Fusion Favorites > Wrist panel > Open by: double tap wrist; press Fusion Favorites > Wrist panel > Toggle left or right wrist");
        file = PanelFile(world);
        Assert.Equal(1f, file.GetProperty("Scale").GetSingle());
        Assert.Equal(0f, file.GetProperty("Up").GetSingle());
        Assert.Equal(0.02f, file.GetProperty("PointerNudgeUp").GetSingle());
        Assert.Equal(0.08f, file.GetProperty("TapRadius").GetSingle());
        // The double-tap gesture is saved as 1, and one toggle from the default wrist saves
        // LeftWrist as true.
        Assert.Equal(1, file.GetProperty("OpenGesture").GetInt32());
        Assert.True(file.GetProperty("LeftWrist").GetBoolean());
    }

    [Fact]
    public void ColorsAndNotificationSettingsSaveAndFilterNotes()
    {
        var world = new World();
        const string style = "press Fusion Favorites > Colors & notifications > ";
        // Each style button is pressed once, except Darker, pressed twice and then a third time
        // after a 2.2 s wait.
        var output = world.Run("Alice", style + "Blue; " + style + "Rainbow on or off; " + style + "Alert check: every 5 minutes; "
            + style + "Haptic alerts on or off; " + style + "Follow mode on or off; " + style + "Online alerts on or off; "
            + style + "Notifications: show all; " + style + "Darker; " + style + "Darker; wait 2.2; " + style + "Darker");
        var file = PanelFile(world);
        Assert.Equal(0.62f, file.GetProperty("ThemeHue").GetSingle());
        Assert.Equal(0.76f, file.GetProperty("ThemeVal").GetSingle(), 4);
        Assert.False(file.GetProperty("Rainbow").GetBoolean());
        Assert.Equal(5, file.GetProperty("AlertIntervalMinutes").GetInt32());
        // Each of these settings was toggled once, so the saved values give their defaults
        // reversed.
        Assert.True(file.GetProperty("HapticAlerts").GetBoolean());
        Assert.True(file.GetProperty("FollowFriends").GetBoolean());
        Assert.False(file.GetProperty("OnlineAlerts").GetBoolean());
        Assert.Equal(0, file.GetProperty("Notifications").GetInt32());
        // Shown with "show all", the same text twice within 2 s once, and again after 2 s.
        Assert.Equal(2, output.Split("[notification] Darker\n").Length - 1);

        // A new run loads the saved settings, so haptic alerts are still on when the notification
        // level is set to important only.
        output = world.Run("Alice", style + "Notifications: important only (default); " + style + "Brighter; press Fusion Favorites > Invite friends > Show my lobby code");
        // A Brighter press still reaches the log, but at important only it is not shown as a
        // notification, while the missing lobby code message is.
        Assert.Contains("[Fusion Favorites] Brighter\n", output);
        Assert.DoesNotContain("[notification] Brighter", output);
        Assert.Contains("[notification] No lobby code yet.", output);
        // Important notes buzz the left controller with haptic alerts on.
        Assert.Contains("[haptic left 0.45]", output);

        // With notifications off, even the important lobby code message shows no notification.
        output = world.Run("Alice", style + "Notifications: off; press Fusion Favorites > Invite friends > Show my lobby code");
        Assert.DoesNotContain("[notification]", output);
    }

    [Fact]
    public void LobbyCodeButtonsRefuseWithoutALobby()
    {
        // Alice has never joined or hosted a lobby, so both invite buttons hit their refusal
        // messages in one run.
        var output = new World().Run("Alice", "press Fusion Favorites > Invite friends > Show my lobby code; press Fusion Favorites > Invite friends > New lobby code (host only)");
        Assert.Contains("[notification] No lobby code yet. Join or host a lobby first.", output);
        Assert.Contains("[notification] Only the host can make a new lobby code.", output);
    }
}
