using System.Collections.Generic;

namespace VRSketch4
{
    // One instance of a component definition (or a group) inside its parent definition.
    public class GroupDefinition
    {
        public int group_id;                   // the SketchUp entity id of the instance
        public ComponentDefinition cdef;
        public ComponentDefinition parent_cdef;
        public Matrix4x4d matrix;              // from cdef's coordinates to parent_cdef's
        public SourceMaterial material;
        public int group_layer = -1;           // index in the model's layers, or -1
        public bool locked;
        public Animation animation;            // or null
        public Dictionary<string, string> dyn_comp_attributes;    // Dynamic Component attributes, or null
        public bool _seen_flag;                // for the walks of GeomBkgndThread

        public GroupDefinition()
        {
        }

        public GroupDefinition(GroupDefinition other)
        {
            group_id = other.group_id;
            cdef = other.cdef;
            parent_cdef = other.parent_cdef;
            matrix = other.matrix;
            material = other.material;
            group_layer = other.group_layer;
            locked = other.locked;
            animation = other.animation;
            dyn_comp_attributes = other.dyn_comp_attributes;
        }

        // A simple animation of the instance along one of its own axes, or around it.  Positions
        // are in metres, angles in degrees; speed in seconds for a move, ease_in/ease_out in percent.
        public class Animation
        {
            public enum EVariable
            {
                X, Y, Z,
                RotX, RotY, RotZ,
                ANGLE_1 = RotX,    // the first angle: the variables before it are positions
            }

            public EVariable variable;
            public double current, minimum, maximum;
            public float speed, ease_in, ease_out;
            public float[] sequence;       // the stops when clicked, or null
        }
    }
}
