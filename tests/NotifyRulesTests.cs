/*
 * Tests settings buttons and the notification filter through Mod.Press and Main.Notify, all inside
 * Mod.Capture so their output is collected. Settings are reloaded after every run of presses to
 * read the stored values. Time.SetFrame fixes the clock so that repeat skipping can be checked at
 * exact times.
 */
using FavoritesMod;
using UnityEngine;

namespace FusionFavorites.Tests;

public class NotifyRulesTests
{
    [Fact]
    public void SettingButtonsStepWithinTheirBounds()
    {
        // Load is called again before each read, so each read sees the values saved by the latest
        // presses.
        var settings = PanelSettingsStore.Load;
        void PressTimes(string path, int times) { for (int i = 0; i < times; i++) Mod.Press("Fusion Favorites > " + path); }
        Mod.Capture(() =>
        {
            // Each case pairs an up and a down button with a reader for the setting and its lower
            // and upper bounds.
            var cases = new (string up, string down, Func<PanelSettings, float> read, float min, float max)[]
            {
                ("Wrist panel > Bigger", "Wrist panel > Smaller", s => s.Scale, 0.4f, 2.5f),
                ("Wrist panel > Wrist tap area bigger", "Wrist panel > Wrist tap area smaller", s => s.TapRadius, 0.04f, 0.2f),
                ("Wrist panel > Panel more opaque", "Wrist panel > Panel more transparent", s => s.Opacity, 0.15f, 1f),
                ("Wrist panel > Move away from arm", "Wrist panel > Move closer to arm", s => s.Up, -0.1f, 0.3f),
                ("Wrist panel > Move toward elbow", "Wrist panel > Move toward hand", s => s.Along, -0.2f, 0.3f),
                ("Wrist panel > Nudge left", "Wrist panel > Nudge right", s => s.Side, -0.2f, 0.2f),
                ("Wrist panel > Pointer higher", "Wrist panel > Pointer lower", s => s.PointerNudgeUp, -0.1f, 0.15f),
                ("Wrist panel > Pointer farther ahead", "Wrist panel > Pointer closer to hand", s => s.PointerNudgeAhead, -0.15f, 0.3f),
                ("Colors & notifications > Brighter", "Colors & notifications > Darker", s => s.ThemeVal, 0.25f, 1f),
                ("Colors & notifications > More vivid", "Colors & notifications > Less vivid", s => s.ThemeSat, 0f, 1f),
                ("Colors & notifications > Rainbow faster", "Colors & notifications > Rainbow slower", s => s.RainbowSpeed, 0.05f, 1f),
            };
            foreach (var (up, down, read, min, max) in cases)
            {
                // Sixty presses each way are meant to run past either bound, so the value must
                // stop at the bound, compared to four decimal places.
                PressTimes(up, 60);
                Assert.Equal(max, read(settings()), 4);
                PressTimes(down, 60);
                Assert.Equal(min, read(settings()), 4);
            }
            // Hue wraps round instead of stopping.
            Mod.Press("Fusion Favorites > Colors & notifications > Red");
            Mod.Press("Fusion Favorites > Colors & notifications > Hue next");
            // The expected values fit a step of 0.03: 0.015 less one step wraps to 0.985, and one
            // more step gives 0.955.
            Assert.Equal(0.015f, settings().ThemeHue, 3);
            Mod.Press("Fusion Favorites > Colors & notifications > Hue previous");
            Mod.Press("Fusion Favorites > Colors & notifications > Hue previous");
            Assert.Equal(0.955f, settings().ThemeHue, 3);
        });
    }

    [Fact]
    public void NotificationFilterFollowsModeAndSkipsRepeats()
    {
        // Keeps only the notification lines of the captured output, each ending with a newline.
        string Shown(Action action) => string.Concat(Mod.Capture(action).Split('\n').Where(l => l.StartsWith("[notification]")).Select(l => l + "\n"));
        Mod.Capture(() => Mod.Press("Fusion Favorites > Colors & notifications > Notifications: show all"));
        Time.SetFrame(200f);
        // Repeats are skipped only when a message matches the one just before it, so A, B, A all
        // show.
        Assert.Equal("[notification] A\n[notification] B\n[notification] A\n", Shown(() => { Main.Notify("A"); Main.Notify("B"); Main.Notify("A"); }));
        // An identical message at the same moment is dropped.
        Assert.Equal("", Shown(() => Main.Notify("A")));
        Time.SetFrame(202.5f);
        // The same message 2.5 seconds later shows again.
        Assert.Equal("[notification] A\n", Shown(() => Main.Notify("A")));

        Mod.Capture(() => Mod.Press("Fusion Favorites > Colors & notifications > Notifications: important only (default)"));
        Time.SetFrame(210f);
        // In important-only mode, plain notifications are dropped.
        Assert.Equal("[notification] I\n", Shown(() => { Main.Notify("O"); Main.NotifyImportant("I"); }));

        Mod.Capture(() => Mod.Press("Fusion Favorites > Colors & notifications > Notifications: off"));
        Time.SetFrame(220f);
        // With notifications off, an important message still reaches the log with the mod's
        // prefix.
        var all = Mod.Capture(() => Main.NotifyImportant("Z"));
        Assert.Contains("[Fusion Favorites] Z", all);
        Assert.DoesNotContain("[notification]", all);
        // Sets the mode back to the default.
        Mod.Capture(() => Mod.Press("Fusion Favorites > Colors & notifications > Notifications: important only (default)"));
    }
}
