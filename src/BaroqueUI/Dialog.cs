using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BaroqueUI
{
    // A panel of UI.  Given a renderTexture, it is drawn into that texture, at the end of the frame in which
    // ScheduleRendering asked for it.  Nothing is drawn here: a rendering keeps the texts that it drew.
    public class Dialog : MonoBehaviour
    {
        RenderTexture render_texture;
        bool rendering_scheduled;

        public RenderTexture renderTexture
        {
            get => render_texture;
            set { render_texture = value; ScheduleRendering(); }
        }

        // the texts of the panel at its last rendering into renderTexture
        public string[] renderedTexts { get; private set; } = new string[0];

        public void ScheduleRendering()
        {
            rendering_scheduled = true;
        }

        void LateUpdate()
        {
            if (!rendering_scheduled || render_texture == null)
                return;
            rendering_scheduled = false;
            renderedTexts = GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
        }
    }
}
