using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4
{
    /* A label for a segment (e.g. its length), facing the user's head and of the same size in the world
     * whatever the Model's scale.  Positions are in the coordinates of the overlay's parent (the Model's,
     * or the world's without a parent).  The colour is chosen by 'from': see 'colors'.
     */
    public class O_TextHint : Overlay
    {
        const float NEAR_HEADSET = 0.5f;        // meters
        static readonly Vector2 MIN_CLICK_HALF_SIZE = new Vector2(0.02f, 0.012f);

        public Text text;               // the label; null: the Text in the children, made if none
        // 0: the other controller is over the label, 1: plain, 2: highlighted, 3: the scale, 4: darker
        public Color[] colors = {
            new Color(1f, 0.85f, 0.2f), Color.white, new Color(1f, 1f, 0.45f), Color.white, new Color(0.6f, 0.6f, 0.6f),
        };

        Vector3 base_scale;     // the prefab's scale

        Text Label()
        {
            if (text == null)
                text = GetComponentInChildren<Text>(true);
            if (text == null)
            {
                var go = new GameObject("Text");
                go.transform.SetParent(transform, false);
                text = go.AddComponent<Text>();
            }
            return text;
        }

        /* The label goes to 'pcenter', or the middle of p1-p2; if 'from_near_headset', not farther than
           NEAR_HEADSET from the head, on the way to that point. */
        public void SetPositionAndText(Vector3 p1, Vector3 p2, int from, string text,
                                       Vector3? pcenter = null, bool from_near_headset = false)
        {
            Transform tr = transform, parent = tr.parent;
            if (base_scale == Vector3.zero)
                base_scale = tr.localScale;
            Vector3 center = pcenter ?? (p1 + p2) * 0.5f;
            if (parent != null)
                center = parent.TransformPoint(center);
            Vector3 head = Baroque.GetHeadTransform().position;
            if (from_near_headset && Vector3.Distance(center, head) > NEAR_HEADSET)
                center = head + (center - head).normalized * NEAR_HEADSET;
            Vector3 dir = center - head;
            tr.SetPositionAndRotation(center, Quaternion.LookRotation(dir.sqrMagnitude > 1e-8f ? dir : Vector3.forward, Vector3.up));
            tr.localScale = base_scale / (parent != null ? parent.lossyScale.y : 1f);
            ChangeText(text);
            ChangeColor(from);
        }

        public void ChangeText(string new_text)
        {
            Label().text = new_text;
        }

        public void ChangeColor(int from)
        {
            if (colors.Length > 0)
                Label().color = colors[Mathf.Clamp(from, 0, colors.Length - 1)];
        }

        // where the label is in the world, and its half-size in meters
        public void GetClickZone(out Vector3 position, out Quaternion rotation, out Vector2 half_size)
        {
            var label = Label();
            position = label.transform.position;
            rotation = label.transform.rotation;
            float scale = label.transform.lossyScale.y;
            half_size = new Vector2(Mathf.Max(MIN_CLICK_HALF_SIZE.x, 0.5f * scale * label.preferredWidth),
                                    Mathf.Max(MIN_CLICK_HALF_SIZE.y, 0.5f * scale * label.preferredHeight));
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            base.SerializeOverlay(ser);
            var label = Label();
            ser.Add(label.color);
            ser.AddUShort((ushort)label.text.Length);
            foreach (char c in label.text)
                ser.AddUShort(c);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            base.DeserializeOverlay(deser, scale);
            var label = Label();
            label.color = deser.NextColor();
            var chars = new char[deser.NextUShort()];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = (char)deser.NextUShort();
            label.text = new string(chars);
        }
    }
}
