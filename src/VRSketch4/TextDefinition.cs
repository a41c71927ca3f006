namespace VRSketch4
{
    // A SketchUp text note: the text at v2, with a leader line from v1 (the point it refers to).
    public class TextDefinition
    {
        public enum Style { NoLeader, NoArrow, Arrow, Dot }

        public int entity_id;
        public Vector3d v1, v2;
        public string text;
        public Style style;
        public bool has_sound;     // a voice note is attached
    }
}
