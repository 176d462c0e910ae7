/*
 * Sets the system clipboard text by scanning every loaded assembly for a type named
 * UnityEngine.GUIUtility and writing its static systemCopyBuffer property. The first assembly that
 * has both wins and the call returns true. Android, no match, or any exception returns false.
 */
namespace FavoritesMod
{
    /// Copies text to the system clipboard. GUIUtility lives in UnityEngine.IMGUIModule,
    /// which this mod doesn't reference, so it's reached through reflection at runtime.
    public static class FusionClipboard
    {
        public static bool Copy(string text)
        {
            try
            {
                // The clipboard isn't used on Android builds.
                if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.Android)
                    return false;
                foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Type guiUtility;
                    // GetType can throw for some loaded assemblies, so a failure only skips that
                    // assembly.
                    try { guiUtility = assembly.GetType("UnityEngine.GUIUtility"); }
                    catch { continue; }
                    if (guiUtility == null) continue;

                    var prop = guiUtility.GetProperty("systemCopyBuffer",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (prop == null) continue;

                    prop.SetValue(null, text);
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
