using System.Collections.Generic;

namespace VRSketch4.DynComp {
    // a group with SketchUp Dynamic Component attributes; its numerical attributes are its cells
    public class DynComponent {
        public GroupGeometry ggeom;
        public string name;
        public double lengthunit;   // meters per length unit of the component (0.0254 or 0.01)
        // Parser.Normalize'd attribute name -> cell
        public Dictionary<string, Cell> variables = new Dictionary<string, Cell>();

        public override string ToString() {
            return "component '" + name + "'";
        }
    }

    // one numerical attribute of a component; lengths are in the component's length unit
    public class Cell {
        public DynComponent component;
        public string name;
        public double value;

        public override string ToString() {
            return (component == null ? "" : component.name + "!") + name + " = " + value;
        }
    }
}
