/*
 * Holds the wrist panel's display and alert settings and stores them as indented JSON in the
 * MelonLoader user data folder. Load returns a new PanelSettings object when the file is missing,
 * unreadable or deserializes to null, so callers always get a non-null instance.
 */
using System;
using System.IO;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace FavoritesMod;

public class PanelSettings
{
    public int  OpenGesture     { get; set; }
    public bool LeftWrist       { get; set; }
    public bool HapticAlerts    { get; set; }
    public bool FollowFriends   { get; set; }
    public bool Rainbow         { get; set; }
    /// <summary>
    /// The default hue, saturation and value match the Red entry in ThemePresets.All.
    /// </summary>
    public float ThemeHue       { get; set; } = 0.985f;
    public float ThemeSat       { get; set; } = 0.85f;
    public float ThemeVal       { get; set; } = 0.95f;
    public float Opacity        { get; set; } = 0.94f;
    public float Up             { get; set; }
    public float Along          { get; set; }
    public float Side           { get; set; }
    public float Scale          { get; set; } = 1.0f;
    public float RainbowSpeed   { get; set; } = 0.15f;
    public float TapRadius      { get; set; } = 0.08f;
    public float PointerNudgeUp { get; set; } = 0.02f;
    public float PointerNudgeAhead { get; set; }
    /// <summary>
    /// System.Text.Json runs these initializers before it applies the file's values, so properties
    /// missing from an older file keep these defaults.
    /// </summary>
    public int   Notifications  { get; set; } = 1;
    public bool  OnlineAlerts   { get; set; } = true;
    public int   AlertIntervalMinutes { get; set; } = 2;
}

public static class PanelSettingsStore
{
    static readonly string FilePath = Path.Combine(
        MelonEnvironment.UserDataDirectory, "FusionFavorites.panel.json");

    public static PanelSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<PanelSettings>(File.ReadAllText(FilePath)) ?? new PanelSettings();
        }
        catch (Exception e) { MelonLogger.Error("Couldn't load panel settings: " + e.Message); }
        // After a failed read, the error is logged and defaults are returned; the bad file is left
        // until the next Save overwrites it.
        return new PanelSettings();
    }

    public static void Save(PanelSettings s)
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception e) { MelonLogger.Error("Couldn't save panel settings: " + e.Message); }
    }
}
