using System;
using System.IO;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;

namespace FavoritesMod;

/// <summary>
/// How the wrist panel sits on the arm.
///
/// Offsets (Up, Along, Side) are in metres. Along is measured down the arm, so
/// negative reaches toward the hand. Side is across the arm.
/// </summary>
public class PanelSettings
{
    /// <summary>Total size. 1.0 is the default size.</summary>
    public float Scale { get; set; } = 1f;

    /// <summary>Up off the arm (+) or in toward it (-). Default: 0.</summary>
    public float Up { get; set; }

    /// <summary>Toward the elbow (+) or toward the hand (-). Default: 0.</summary>
    public float Along { get; set; }

    /// <summary>Across the arm. Default: 0.</summary>
    public float Side { get; set; }

    /// <summary>The pointer has its own nudge. Default: 0.02.</summary>
    public float PointerNudgeUp { get; set; } = 0.02f;

    /// <summary>Further along the arm. Default: 0.</summary>
    public float PointerNudgeAhead { get; set; }

    /// <summary>
    /// How close your hand has to come to the panel before it counts as a tap, in metres.
    /// </summary>
    public float TapRadius { get; set; } = 0.08f;
}

/// <summary>Saves the panel settings between runs, next to the other mod data.</summary>
public static class PanelSettingsStore
{
    /// <summary>
    /// Resolved once, on the first use of this class.
    /// </summary>
    private static readonly string FilePath =
        Path.Combine(MelonEnvironment.UserDataDirectory, "FusionFavorites.panel.json");

    public static PanelSettings Load()
    {
        try
        {
            // A missing file, bad JSON or a literal null all give fresh defaults. Properties
            // absent from the file keep their initializer values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<PanelSettings>(File.ReadAllText(FilePath)) ?? new PanelSettings();
        }
        catch (Exception ex)
        {
            MelonLogger.Error("Couldn't load panel settings: " + ex.Message);
        }
        return new PanelSettings();
    }

    public static void Save(PanelSettings s)
    {
        try
        {
            // The whole file is rewritten on every call. Failures are logged, not thrown, so a
            // settings button still applies its change in memory.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            MelonLogger.Error("Couldn't save panel settings: " + ex.Message);
        }
    }
}
