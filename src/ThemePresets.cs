/*
 * Lists the named colour presets for the panel theme, each stored as HSV values between 0 and 1
 * and converted to RGB by Unity's Color.HSVToRGB.
 */
using UnityEngine;

namespace FavoritesMod;

public static class ThemePresets
{
    public sealed class Preset
    {
        public string Name;
        public float H, S, V;
        public Color ToColor() => Color.HSVToRGB(H, S, V);
    }

    public static readonly Preset[] All =
    {
        new Preset { Name = "Red",    H = 0.985f, S = 0.85f, V = 0.95f },
        new Preset { Name = "Orange", H = 0.07f,  S = 0.90f, V = 1.00f },
        new Preset { Name = "Yellow", H = 0.14f,  S = 0.85f, V = 1.00f },
        new Preset { Name = "Green",  H = 0.36f,  S = 0.75f, V = 0.90f },
        new Preset { Name = "Cyan",   H = 0.52f,  S = 0.80f, V = 1.00f },
        new Preset { Name = "Blue",   H = 0.62f,  S = 0.80f, V = 1.00f },
        new Preset { Name = "Purple", H = 0.76f,  S = 0.65f, V = 1.00f },
        new Preset { Name = "Pink",   H = 0.90f,  S = 0.60f, V = 1.00f },
        new Preset { Name = "White",  H = 0f,     S = 0f,    V = 1.00f },
    };
}
