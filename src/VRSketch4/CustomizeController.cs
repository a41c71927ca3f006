using BaroqueUI;
using UnityEngine;

namespace VRSketch4
{
    /* The look of the user's controllers: the player's colour (set in a multiplayer session), and the
     * highlight of the touchpad button, which tells what it does now (ToolBase.IsCurrentlyTracking).  The
     * models are copies of 'controllerModelPrefab', put on the controllers by StartCustomizing().
     */
    public class CustomizeController : MonoBehaviour
    {
        // other values: bit 24 set and a colour 0xBBGGRR in the low bits (e.g. the colour of the notes)
        public enum ETouchpadHighlight { Plain, MenuIcon, Cancel, AlmostHiddenController }
        const int COLOR_FLAG = 1 << 24;
        const float ALMOST_HIDDEN_ALPHA = 0.2f;
        static readonly Color CANCEL_COLOR = new Color(0.9f, 0.2f, 0.15f);

        public GameObject controllerModelPrefab;    // its renderer named "Touchpad" shows the highlight
        public Color defaultColor = new Color(0.35f, 0.35f, 0.38f);

        public string MyUserName { get; private set; }
        Color? player_color;
        GameObject[] models = new GameObject[0];
        ETouchpadHighlight?[] highlights = new ETouchpadHighlight?[0];     // as shown; null: to do again
        bool customizing;

        public void StartCustomizing()
        {
            var controllers = Baroque.GetControllers();
            if (models.Length != controllers.Length)
                System.Array.Resize(ref models, controllers.Length);
            for (int i = 0; i < models.Length; i++)
                if (!models[i] && controllerModelPrefab != null)
                    models[i] = Instantiate(controllerModelPrefab, controllers[i].transform);
            customizing = true;
            ResetTouchpadHighlights();
        }

        public void ResetTouchpadHighlights()
        {
            highlights = new ETouchpadHighlight?[models.Length];
        }

        public Color GetControllersColor()
        {
            return player_color ?? defaultColor;
        }

        public void SetControllersColor(Color color, string user_name)
        {
            MyUserName = user_name;
            if (player_color == color)
                return;
            player_color = color;
            ResetTouchpadHighlights();
        }

        void Update()
        {
            if (!customizing)
                return;
            var controllers = Baroque.GetControllers();
            for (int i = 0; i < models.Length && i < controllers.Length; i++)
            {
                var highlight = ToolBase.IsCurrentlyTracking(controllers[i]);
                if (highlights[i] == highlight)
                    continue;
                highlights[i] = highlight;
                if (models[i])
                    Colorize(models[i], highlight);
            }
        }

        void Colorize(GameObject model, ETouchpadHighlight highlight)
        {
            int h = (int)highlight;
            Color body = GetControllersColor(), touchpad;
            if ((h & COLOR_FLAG) != 0)
                touchpad = new Color32((byte)h, (byte)(h >> 8), (byte)(h >> 16), 255);
            else if (highlight == ETouchpadHighlight.Cancel)
                touchpad = CANCEL_COLOR;
            else if (highlight == ETouchpadHighlight.MenuIcon)
                touchpad = Color.white;
            else
                touchpad = body;
            float alpha = highlight == ETouchpadHighlight.AlmostHiddenController ? ALMOST_HIDDEN_ALPHA : 1f;
            foreach (var rend in model.GetComponentsInChildren<Renderer>(true))
                foreach (var mat in rend.materials)
                    if (mat != null && mat.HasProperty("_Color"))
                        mat.color = (rend.name == "Touchpad" ? touchpad : body).CustomizeAlpha(alpha);
        }
    }
}
