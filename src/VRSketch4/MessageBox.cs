using System.IO;
using UnityEngine;

namespace VRSketch4
{
    public static class MessageBox
    {
        private const uint MB_ICONERROR = 16u;
        private const uint MB_ICONQUESTION = 32u;
        private const uint MB_ICONEXCLAMATION = 48u;
        private const uint MB_YESNO = 4u;
        private const uint MB_SETFOREGROUND = 65536u;
        private const int IDYES = 6;

        /// <summary>
        /// Log the specified text as an error.
        /// </summary>
        /// <param name="text">The text to log.</param>
        /// <param name="caption">The title of the message.</param>
        public static void Show(string text, string caption = "VR Sketch")
        {
            // Nothing is shown on screen, and caption is ignored.
            Debug.LogError(text);
        }

        #region GetOpenFileName
        public static long GetMyWindow() => 0;

        public static string GetOpenFileName(string title, string file_description, string extension, bool save)
        {
            return null;
        }
        #endregion

        #region [Registry Access]
        public static string ReadRegistry(string key_name, string default_value = "")
        {
            // Registry values live in PlayerPrefs, and default_value is returned when the key is
            // absent.
            return PlayerPrefs.GetString(key_name, default_value);
        }

        public static void WriteRegistry(string key_name, string value)
        {
            PlayerPrefs.SetString(key_name, value);

            //
            // Since we're setting the registry here anyway, let us be nice and imply that
            // we need to actually save it asap.
            //
            SceneLoader.OneShotEvent(PlayerPrefs.Save);
        }
        #endregion

        public static bool SendToRecycleBin(string filename)
        {
            // The file is deleted outright, not moved to a bin. File.Delete does not throw for a
            // missing file, so that case also returns true, and any exception gives false.
            try
            {
                File.Delete(filename);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
