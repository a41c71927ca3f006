using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4
{
    public static class TextFontSizeExtension
    {
        /// <summary>
        /// Returns the sum of glyph advances at the Text's font size. Characters with no glyph add
        /// 0, and empty text gives 0.
        /// </summary>
        public static float ComputeMeshTextWidth(this Text ui_text, string text)
        {
            int total_advance = 0;
            int fontSize = ui_text.fontSize;   // save it, just in case it changes because of RequestCharactersInTexture()
            bool said_request = false;

            foreach (char c in text)
            {
                CharacterInfo info;
                if (!ui_text.font.GetCharacterInfo(c, out info, fontSize))
                {
                    // Request only once, for the whole string, so later characters are already in
                    // the font texture.
                    if (!said_request)
                    {
                        // The font texture is dynamic, and "text" might not fit in it,
                        // which a naive font.GetCharacterInfo() would cause to return false.
                        ui_text.font.RequestCharactersInTexture(text, fontSize);
                        said_request = true;
                    }
                    if (!ui_text.font.GetCharacterInfo(c, out info, fontSize))
                        info.advance = 0;      // no character available, give it up
                }
                total_advance += info.advance;
            }
            return total_advance;
        }
    }
}
