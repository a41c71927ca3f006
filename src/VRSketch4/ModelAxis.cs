namespace VRSketch4
{
    // The index in Model.axes: the three axes of the model referential, then the normals of its planes.
    public enum ModelAxis { X, Y, Z, YZ, ZX, XY }
}
