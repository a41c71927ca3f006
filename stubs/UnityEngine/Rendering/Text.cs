// Plain stand-in for the Unity engine: text assets and fonts; text sizes are estimated from the characters.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public byte[] bytes = new byte[0];
        public TextAsset() { }
        public TextAsset(string text) { bytes = Encoding.UTF8.GetBytes(text); }
        public string text => Encoding.UTF8.GetString(bytes);
    }

    public struct CharacterInfo
    {
        public int index, size;
        public int advance { get; set; }
    }

    public class Font : Object
    {
        internal static readonly Font Default = new Font { name = "Arial" };
        /// <summary>
        /// Always returns true, with an advance estimated from the character and size, unlike
        /// Unity, which gives false for a character not yet requested into the font texture.
        /// </summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = new CharacterInfo { index = ch, size = size, advance = (int)Math.Round(TextGenerator.Advance(ch) * size) };
            return true;
        }
        /// <summary>
        /// Does nothing here, where Unity adds the characters to the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size) { }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public Vector2 generationExtents;
    }

    public class TextGenerator
    {
        internal static float Advance(char c) => c == ' ' ? 0.28f : char.IsUpper(c) || char.IsDigit(c) ? 0.62f : c == '\n' ? 0f : 0.52f;

        static string[] Lines(string text, bool rich) => (rich ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "").Split('\n');
        static float Width(string line, int size) { float w = 0; foreach (char c in line) w += Advance(c); return w * size; }

        internal static float PreferredWidth(string text, bool rich, int size)
        {
            float w = 0;
            foreach (var l in Lines(text, rich)) w = Math.Max(w, Width(l, size));
            return w;
        }

        internal static float PreferredHeight(string text, bool rich, int size, float spacing, float wrapWidth)
        {
            int n = 0;
            foreach (var l in Lines(text, rich))
            {
                float x = 0; n++;
                foreach (var word in l.Split(' '))
                {
                    float w = Width(word + " ", size);
                    if (wrapWidth > 0 && x > 0 && x + w > wrapWidth) { n++; x = 0; }
                    x += w;
                }
            }
            return n * size * 1.15f * (spacing > 0 ? spacing : 1f);
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings) => PreferredWidth(str, settings.richText, settings.fontSize);
        public float GetPreferredHeight(string str, TextGenerationSettings settings) =>
            PreferredHeight(str, settings.richText, settings.fontSize, settings.lineSpacing, settings.generationExtents.x);
    }
}
