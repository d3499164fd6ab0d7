using UnityEngine;

namespace RouteOptimizer
{
    /// <summary>Texts in the game's language: Chinese when the game runs in Chinese, else English.</summary>
    public static class L
    {
        public static bool Zh { get { return Localization.isZHCN; } }

        public static string T(string english, string chinese)
        {
            return Zh ? chinese : english;
        }

        /// <summary>The window's last line: where the texts come from.</summary>
        public static void DrawNote()
        {
            GUILayout.Label(T("Texts follow the game's language (English or Chinese).", "文字跟随游戏语言（中文或英文）。"),
                GameSkin.DimLabel ?? GUI.skin.label);
        }
    }

    internal static class Util
    {
        /// <summary>Reads a typed number with a point or a comma as the decimal mark.</summary>
        public static bool TryParse(string text, out double value)
        {
            return double.TryParse((text ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }

    internal static class Sound
    {
        /// <summary>Plays one of the game's UI sounds by name; a missing sound is logged, not thrown.</summary>
        public static void Play(string name)
        {
            try { VFAudio.Create(name, null, Vector3.zero, true); }
            catch (System.Exception e) { Plugin.Log?.LogWarning("Could not play " + name + ": " + e.Message); }
        }
    }
}
