// Stand-in for Unity's UI and rendering components (UnityEngine, UnityEngine.UI): they hold what
// the mod sets on them. Nothing is drawn; the host reads the Text objects to print the panel.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Each component here only stores what is set on it and hands it back; no method draws or
    /// checks anything.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum SpriteMeshType { FullRect, Tight }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    /// <summary>
    /// Find never gives null in this stub, while Unity gives null for a shader name it can't find.
    /// </summary>
    public class Shader : Object
    {
        /// <summary>Unity's built-in shaders are always found.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader.name; }
    }

    public class LineRenderer : Behaviour
    {
        readonly List<Vector3> _positions = new();
        public Material material { get; set; }
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int positionCount
        {
            get => _positions.Count;
            set { while (_positions.Count < value) _positions.Add(Vector3.zero); while (_positions.Count > value) _positions.RemoveAt(_positions.Count - 1); }
        }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Only the texture's name is kept, and rect, pivot, border and the rest are ignored, while
        /// Unity builds the sprite from them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
            => new Sprite { name = texture.name };
    }

    public class Font : Object
    {
        /// <summary>The stand-in machine has no OS fonts for the engine.</summary>
        public static Il2CppStringArray GetOSInstalledFontNames() => new Il2CppStringArray(0);
        /// <summary>
        /// Gives null in this stub, while Unity makes a font from the named OS font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => null;
    }

    public static class Resources
    {
        /// <summary>The engine's built-in resources: a font named by its file is always there.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public float dynamicPixelsPerUnit { get; set; } = 1f;
    }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
    }
}
