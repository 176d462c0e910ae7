/*
 * Tests the wrist panel's rules by moving the simulated hands and running frames, then reading the
 * panel's header text and its log output. `Click` converts canvas coordinates to world space
 * through the panel root's transform and offsets the hand by the saved pointer settings, so clicks
 * still land after those settings change. `Root` is null once the panel is closed, and `Close`
 * relies on that. Each test ends by restoring the gesture, position or status it changed.
 */
using BoneLib;
using FavoritesMod;
using UnityEngine;
using UnityEngine.UI;

namespace FusionFavorites.Tests;

public class WristPanelRulesTests
{
    /// <summary>
    /// A point 0.1 units back from the right hand along world forward, used as the spot where the
    /// left hand rests for the wrist gestures.
    /// </summary>
    static Vector3 Spot => Player.RightHand.transform.position - Vector3.forward * 0.1f;

    static Transform Root => GameObject.Find("FusionFavoritesWristPanel")?.transform;

    static string Title => Root.Find("Header").Find("HeaderText").GetComponent<Text>().text;

    static string Press(string button) => Mod.Capture(() => Mod.Press("Fusion Favorites > Wrist panel > " + button));

    /// <summary>Points the left hand's forearm ray at a spot on the panel, in canvas units, and pulls the trigger.</summary>
    static string Click(float x, float y)
    {
        // The settings are reloaded on every click so the hand offset follows whatever pointer
        // nudge the current settings hold.
        var settings = PanelSettingsStore.Load();
        var target = Root.TransformPoint(new Vector3(x, y, 0f));
        Player.LeftHand.MoveTo(target - Vector3.forward * (0.23f + settings.PointerNudgeAhead) - Vector3.up * settings.PointerNudgeUp);
        var output = Frames.Run(0.2f);
        Player.LeftController.Press();
        output += Frames.Run(0.1f);
        Player.RestHands();
        // Output from all three frame runs is joined, so callers can look for messages logged
        // after the trigger and after the hands rest.
        return output + Frames.Run(0.2f);
    }

    static void Close()
    {
        // The menu button toggles the panel, so it is pressed only while `Root` exists; otherwise
        // it would open the panel instead.
        if (Root != null) Press("Open or close panel");
        Player.RestHands();
        Frames.Run(2f);
    }

    [Fact]
    public void GesturesNeedTheirTimings()
    {
        Frames.Enter(new World(), "Alice");
        Press("Open by: hold left hand on wrist (default)");
        Player.LeftHand.MoveTo(Spot);
        // A hold of 0.85 seconds must not open the panel, but by 1.25 seconds in total it must.
        Assert.DoesNotContain("Wrist panel open", Frames.Run(0.85f));
        Assert.Contains("Wrist panel open", Frames.Run(0.4f));

        // Straight after opening, the cooldown keeps a resting hand from opening it again.
        Press("Open or close panel");
        Assert.DoesNotContain("Wrist panel open", Frames.Run(1.2f));
        Assert.Contains("Wrist panel open", Frames.Run(1.5f));
        Close();

        // With double tap set, taps 0.6 seconds apart open the panel and taps 1.1 seconds apart do
        // not.
        Press("Open by: double tap wrist");
        string Taps(float gap)
        {
            Player.LeftHand.MoveTo(Spot);
            var output = Frames.Run(0.2f);
            Player.RestHands();
            output += Frames.Run(gap - 0.2f);
            Player.LeftHand.MoveTo(Spot);
            return output + Frames.Run(0.2f);
        }
        Assert.Contains("Wrist panel open", Taps(0.6f));
        Close();
        Assert.DoesNotContain("Wrist panel open", Taps(1.1f));
        Close();
        // Sets the default hold gesture back again.
        Press("Open by: hold left hand on wrist (default)");
    }

    [Fact]
    public void HitTestSplitsTheHeaderAndLeavesEmptySlotsDead()
    {
        Frames.Enter(new World(), "Alice", "Bob");
        Press("Reset position and size");
        Press("Bigger");
        Press("Open or close panel");
        Frames.Run(0.5f);
        Assert.Equal("Fusion Favorites", Title);
        // The scale after one "Bigger" press is the base 0.0005 times 1.1.
        Assert.Equal(0.0005f * 1.1f, Root.localScale.x, 6);
        // Row centres sit at y = 190 − (52 + (i + 0.5) × 40); for the second row that gives 190 −
        // 112 = 78, which opens My favorites.
        Click(0f, 190f - (52f + 1.5f * 40f));
        Assert.Equal("< My favorites", Title);
        // One row shown: the third slot is dead.
        Click(0f, 190f - (52f + 2.5f * 40f));
        Assert.Equal("< My favorites", Title);
        // The gap between back and close counts as back; right of x = 110 is close.
        Click(107f, 165f);
        Assert.Equal("Fusion Favorites", Title);
        Assert.Contains("Wrist panel closed", Click(112f, 165f));
        Assert.Null(Root);
        Press("Reset position and size");
        Close();
    }

    [Fact]
    public void BrokenPageFallsBackHomeWithNoHistory()
    {
        Frames.Enter(new World(), "Alice", "Bob");
        Press("Open or close panel");
        Frames.Run(1f);
        // Bob's status gets null player names, so building his page fails when it is opened.
        Mod.Main.Status["bob-id"] = new LobbyStatus { Level = "Hub", PlayerNames = null! };
        Click(0f, 190f - (52f + 1.5f * 40f));
        Assert.Equal("< My favorites", Title);
        var output = Click(0f, 190f - (52f + 0.5f * 40f));
        Assert.Contains("Wrist panel page failed", output);
        Assert.Equal("Fusion Favorites", Title);
        // The header back spot leaves the title as it is, because the failed page left no history
        // to return to.
        Click(0f, 165f);
        Assert.Equal("Fusion Favorites", Title);
        Mod.Main.Status.Clear();
        Close();
    }
}
