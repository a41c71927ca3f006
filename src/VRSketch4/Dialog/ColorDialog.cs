/*
 * Opens a popup whose four 0..1 sliders are seeded from the initial colour without firing their
 * listeners, so opening reports no change. Each slider move updates the preview and calls
 * changing_color; OK closes the dialog and then hands the final colour to accept_color; OK and
 * Cancel both end in OnDisable, which calls changed_color.
 */
using System;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /* Picks a colour with red, green, blue and opacity sliders (0..1).  Every change is previewed through
     * 'changing_color'; OK gives the colour to 'accept_color'; 'changed_color' is called when the dialog
     * goes away, either way.
     */
    public class ColorDialog : MonoBehaviour
    {
        public Text titleText;
        public Slider redSlider, greenSlider, blueSlider, alphaSlider;
        public Graphic preview;
        public Button okButton, cancelButton;

        Action<Color> accept_color, changing_color;
        Action changed_color;

        public static void OpenColorDialog(Controller ctrl, string title, Color initial_color,
                                           Action<Color> accept_color, Action<Color> changing_color,
                                           Action changed_color, Transform in_front_of)
        {
            var dlg = PopupDialogsContainer.OpenDialog<ColorDialog>(ctrl, 0f, in_front_of);
            dlg.titleText.text = title;
            dlg.redSlider.SetValueWithoutNotify(initial_color.r);
            dlg.greenSlider.SetValueWithoutNotify(initial_color.g);
            dlg.blueSlider.SetValueWithoutNotify(initial_color.b);
            dlg.alphaSlider.SetValueWithoutNotify(initial_color.a);
            dlg.preview.color = initial_color;
            dlg.accept_color = accept_color;
            dlg.changing_color = changing_color;
            dlg.changed_color = changed_color;
        }

        Color CurrentColor => new Color(redSlider.value, greenSlider.value, blueSlider.value, alphaSlider.value);

        void Awake()
        {
            foreach (var slider in new[] { redSlider, greenSlider, blueSlider, alphaSlider })
                slider.onValueChanged.AddListener(_ => SliderChanged());
            // The callback and colour are read before closing because closing deactivates and
            // destroys the dialog; deactivation runs OnDisable first, so changed_color is called
            // before accept_color.
            okButton.onClick.AddListener(() =>
            {
                var accept = accept_color;
                var color = CurrentColor;
                GetComponent<PopupDialog>().DoCloseDialog();
                accept?.Invoke(color);
            });
            cancelButton.onClick.AddListener(() => GetComponent<PopupDialog>().DoCloseDialog());
        }

        void SliderChanged()
        {
            preview.color = CurrentColor;
            changing_color?.Invoke(CurrentColor);
        }

        void OnDisable()
        {
            // The field is cleared before invoking so the callback runs at most once, even if the
            // object is disabled again before it is destroyed.
            var changed = changed_color;
            changed_color = null;
            changed?.Invoke();
        }
    }
}
