/*
 * Implements a paint-bucket tool. The user picks a material from a quick palette or samples one
 * from a face, then paints faces, whole groups or faces inside groups by pointing a laser and
 * dragging. HandleHover either samples the material under the pointer tip or previews the laser
 * target; a trigger press seeds the front/back face maps and the group set, HandleDrag keeps
 * adding to them, and HandleAccept turns them into pick commands followed by a paint command sent
 * through ExecuteOp. UpdateMaterialInPaintBucket has no effect until PrepareMenuOptions has stored
 * the static bucket instance and its renderer material. The whole-groups option is cached
 * statically and persisted in the registry.
 */
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;
using BaroqueUI;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public class T_Bucket : ToolBase
    {
        /// <summary>
        /// Fills slot 0 of every palette swatch's material array, beneath the swatch's pointer
        /// material in slot 1.
        /// </summary>
        public Material tiledCheckerboard;
        /// <summary>
        /// Slot 2 of a swatch while it is hovered. currentOutlineMaterial takes that slot when the
        /// swatch holds the selected material and is not hovered. With neither, the array is cut
        /// back to two slots.
        /// </summary>
        public Material selectedOutlineMaterial;
        public Material currentOutlineMaterial;
        /// <summary>
        /// Overlays for the laser path: changeMat marks a target that would change, changeMatNoop
        /// one that already bears the selected material, and changeMatDigSubgroup a face reached
        /// inside a group. copyMat and copyMatNoop play the same roles when sampling with the
        /// pointer tip.
        /// </summary>
        public Material copyMat, changeMat;
        public Material copyMatNoop, changeMatNoop, changeMatDigSubgroup;

        /// <summary>
        /// Returned for the default material by GetMaterialForPointer instead of a shader-swapped
        /// copy.
        /// </summary>
        public Material defaultMatForPointer;
        /// <summary>
        /// Pointer shown at the hit point while sampling; cantDoThat replaces it when the face
        /// can't be sampled.
        /// </summary>
        public O_Pointer paintBucketWithArrow;

        public GrayTool tableauMaterialsPrefab;

        /// <summary>
        /// Colors of the laser line: applyMat for a paintable target, cantApplyMat for a miss or
        /// locked target, and noopApplyMat when the target already has the selected material.
        /// takeSphereMat and betweenSpheresMat are used while the ray is over the materials dialog.
        /// </summary>
        public Material applyMat, cantApplyMat;
        public Material noopApplyMat;
        public Material takeSphereMat;
        public Material betweenSpheresMat;

        /// <summary>
        /// Templates copied once into face_color_mat and group_color_mat. Those copies are
        /// recolored on each press to the selected material's color with these templates' alpha.
        /// </summary>
        public Material paintingFaceMat;
        public Material paintingGroupMat;
        /// <summary>
        /// Shown by the prebuilt apply_paint operation built in InitializeTool.
        /// </summary>
        public GameObject paintBucketEmptyPrefab;

        public T_EditUV editUVTool;

        /// <summary>
        /// Inactive swatch template, created once per tool instance by GetMatPrefab and cloned for
        /// each palette entry.
        /// </summary>
        private GrayTool matPrefab;

        /// <summary>
        /// Set by the first instance whose PrepareMenuOptions runs; the static
        /// UpdateMaterialInPaintBucket does nothing while it is null.
        /// </summary>
        static T_Bucket t_bucket;
        /// <summary>
        /// Per-renderer material of the bucket's paint mesh. UpdateMaterialInPaintBucket overwrites
        /// its shader and properties with the selected material's pointer material.
        /// </summary>
        static Material bucket_material;

        static O_Pointer cantDoThat => selection.cantUseToolPrefab;

        //
        static Mesh matSphereDoubleMesh, matSphereSingleMesh;
        /// <summary>
        /// Builds a UV sphere of radius 0.027 with 33 columns of 17 vertices, once per sidedness;
        /// later calls return the static cache. Longitude covers a full turn in 32 steps and
        /// latitude runs from -90 to +90 degrees in 16 steps. The double-sided mesh stores every
        /// position twice and has two submeshes with opposite normals and opposite winding.
        /// </summary>
        public static Mesh GetMatSphereMesh(bool double_sided = true)
        {
            Mesh matSphereMesh = double_sided ? matSphereDoubleMesh : matSphereSingleMesh;
            if (matSphereMesh != null)
                return matSphereMesh;

            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            for (int x = 0; x <= 32; x++)
            {
                // Each step is 11.25 degrees, so x = 8 gives 90 degrees. u = x/16 runs from 0 to
                // 2, so the texture repeats twice around the sphere.
                float angle_x = x * (360f / 32) * Mathf.PI / 180;
                // Column 32 must coincide exactly with column 0 so the seam closes, while u still
                // differs there (2 against 0).
                if (x == 32) angle_x = 0;   //precision errors
                float nx = Mathf.Sin(angle_x);
                float ny = Mathf.Cos(angle_x);
                float u = x / 16f;

                for (int y = -8; y <= 8; y++)
                {
                    // y from -8 to 8 gives latitudes from -90 to +90 degrees, and v = (y+8)/16
                    // maps that range to 0..1.
                    float angle_y = y * (360f / 32) * Mathf.PI / 180;
                    float nz = Mathf.Sin(angle_y);
                    float nr = Mathf.Cos(angle_y);
                    float v = (y + 8) / 16f;

                    Vector3 normal = new Vector3(ny * nr, nz, nx * nr);
                    vertices.Add(0.027f * normal);
                    // The first copy of each position gets an inward normal. In the double-sided
                    // mesh that copy has the even index 2k, and the outward copy follows at 2k+1.
                    normals.Add(-normal);
                    uvs.Add(new Vector2(u, v));
                    if (double_sided) {
                        vertices.Add(0.027f * normal);
                        normals.Add(normal);
                        uvs.Add(new Vector2(u, v));
                    }
                }
            }
            // 33 columns × 17 rows = 561 positions, doubled to 1122 when double-sided.
            Debug.Assert(vertices.Count == 33 * 17 * (double_sided ? 2 : 1));

            List<int> triangles = new List<int>();
            // x is the index of the first vertex of a column (column c starts at 17c). Each of the
            // 32 strips joins column c to c+1 with 16 quads of two triangles. Example: c = 1, y =
            // 0 uses vertices 17, 18, 35 and 34 in the single-sided mesh.
            for (int x = 0; x < 32 * 17; x += 17)
            {
                for (int y = 0; y < 16; y++)
                {
                    if (double_sided)
                    {
                        // Indices are doubled to address the inward-normal copies, and the first
                        // two are swapped compared with the single-sided branch, reversing the
                        // winding.
                        triangles.Add(2 * (x + y + 1));
                        triangles.Add(2 * (x + y));
                        triangles.Add(2 * (x + y + 1 + 17));
                        triangles.Add(2 * (x + y + 1 + 17));
                        triangles.Add(2 * (x + y));
                        triangles.Add(2 * (x + y + 17));
                    }
                    else
                    {
                        triangles.Add(x + y);
                        triangles.Add(x + y + 1);
                        triangles.Add(x + y + 1 + 17);
                        triangles.Add(x + y);
                        triangles.Add(x + y + 1 + 17);
                        triangles.Add(x + y + 17);
                    }
                }
            }
            matSphereMesh = new Mesh();
            matSphereMesh.subMeshCount = double_sided ? 2 : 1;
            matSphereMesh.SetVertices(vertices);
            matSphereMesh.SetNormals(normals);
            matSphereMesh.SetUVs(0, uvs);
            matSphereMesh.SetTriangles(triangles, 0, false);
            // Swapping the first two indices back restores the single-sided winding, and adding 1
            // moves each index to the outward-normal copy. Submesh 1 therefore faces the opposite
            // way from submesh 0, with normals to match.
            if (double_sided)
            {
                //new submesh for the inside triangles
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    int x = triangles[i + 1];
                    int y = triangles[i];
                    int z = triangles[i + 2];
                    triangles[i] = x + 1;
                    triangles[i + 1] = y + 1;
                    triangles[i + 2] = z + 1;
                }
                matSphereMesh.SetTriangles(triangles, 1, false);
            }

            // Needed because the triangles were set with bounds calculation turned off.
            matSphereMesh.RecalculateBounds();

            if (double_sided)
                matSphereDoubleMesh = matSphereMesh;
            else
                matSphereSingleMesh = matSphereMesh;

            return matSphereMesh;
        }

        /// <summary>
        /// Creates the swatch template once: a sphere primitive stripped of its collider, given the
        /// double-sided swatch mesh and a GrayTool, then deactivated so clones start inactive.
        /// </summary>
        private GrayTool GetMatPrefab()
        {
            if (matPrefab != null)
                return matPrefab;
            Mesh mesh = GetMatSphereMesh();
            GameObject spherePrimitive = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(spherePrimitive.GetComponent<Collider>());
            spherePrimitive.GetComponent<MeshFilter>().sharedMesh = mesh;

            matPrefab = spherePrimitive.AddComponent<GrayTool>();
            spherePrimitive.SetActive(false);
            matPrefab.textHintColor = Color.white;
            return matPrefab;
        }

        static readonly byte[] _COL_GRAY = { 255, 226, 198, 170, 142, 114, 86, 58, 30, 0 };
        static readonly Color32[] _COL =
        {
            new Color32(4, 0, 0, 4),
            new Color32(4, 1, 0, 4),
            new Color32(4, 2, 0, 4),
            new Color32(4, 3, 0, 4),
            new Color32(4, 4, 0, 4),
            new Color32(2, 4, 0, 4),
            new Color32(0, 4, 0, 4),
            new Color32(0, 4, 4, 4),
            new Color32(0, 0, 4, 4),
            new Color32(2, 0, 4, 4),
            new Color32(4, 0, 4, 4),
            new Color32(4, 0, 2, 4),
        };
        static readonly byte[][] _mapping = new byte[][] {
            new byte[] { 204,  216,  229,  242,  255 },
            new byte[] { 153,  178,  204,  229,  255 },
            new byte[] { 101,  140,  178,  216,  255 },
            new byte[] { 50,  101,  153,  204,  255 },
            new byte[] { 0,   63,  127,  191,  255 },
            new byte[] { 0,   51,  102,  153,  204 },
            new byte[] { 0,    38,  76,  114,  153 },
            new byte[] { 0,    25,  51,  76,   102 },
        };

        static int GetColorArrayLineLength(int y)
        {
            if (y == 0) return 10;
            else if (y <= 12) return 8;
            else return -1;
        }

        static Color32 GetColorForArray(int x, int y)
        {
            if (y == 0)
                return new Color32(_COL_GRAY[x], _COL_GRAY[x], _COL_GRAY[x], 255);
            else
            {
                Color32 c = _COL[_COL.Length - y];
                byte[] bx = _mapping[x];
                return new Color32(bx[c.r], bx[c.g], bx[c.b], 255);
            }
        }

        /// <summary>
        /// Builds the palette: one swatch for the default material, then one per quick-access
        /// material, laid out in rows of three beside the bucket. It also adds a button that opens
        /// the full materials dialog. Each swatch's materials are built only the first time it is
        /// hovered.
        /// </summary>
        public override void PrepareMenuOptions(AddGrayedToolDelegate add_tool)
        {
            GrayTool myPrefab = GetMatPrefab();
            List<SourceMaterial> all_materials = model.materials.GetQuickAccessMaterials();
            GrayTool myGrayTool = GetComponent<GrayTool>();

            // Only the first call captures the bucket renderer's material and registers this
            // instance as t_bucket. Renderer.material returns a per-renderer instance, so later
            // changes don't touch the shared asset.
            if (t_bucket == null)
            {
                O_Pointer tool = myGrayTool.GetToolPrefabInstance();

                Transform paintTr = tool.transform.Find("Bucket/Paint");
                bucket_material = paintTr.GetComponent<Renderer>().material;

                t_bucket = this;
                UpdateMaterialInPaintBucket();
            }

            List<GrayTool> tools = new List<GrayTool>();
            // Index -1 stands for the default material, so the default swatch always comes first.
            for (int i = -1; i < all_materials.Count; i++)
            {
                SourceMaterial srcmaterial;
                if (i < 0)
                    srcmaterial = model.materials.GetDefaultMaterial();
                else
                    srcmaterial = all_materials[i];
                // srcmaterial is declared inside the loop body, so every delegate below captures
                // its own material.
                GrayTool tool = Object.Instantiate<GrayTool>(myPrefab, transform.parent);
                // Deferred so the shader-swapped pointer material is built only for swatches that
                // get hovered; the handler clears itself after its first run.
                tool.onActivate = delegate
                {
                    Material[] mats = new Material[] { tiledCheckerboard, GetMaterialForPointer(srcmaterial) };
                    if (srcmaterial == model.materials.GetSelectedMaterial())
                    {
                        System.Array.Resize(ref mats, 3);
                        mats[2] = currentOutlineMaterial;
                    }
                    tool.GetComponent<Renderer>().sharedMaterials = mats;
                    tool.onActivate = null; // release this for GC
                };
                tool.onSelectMat = delegate (bool selected) {
                    // The first hover builds the base two or three slots before the outline slot
                    // is adjusted.
                    if (tool.onActivate != null) tool.onActivate();   // activate the first time we hover the material
                    Renderer renderer = tool.GetComponent<Renderer>();
                    Material[] mats = renderer.sharedMaterials;
                    if (selected)
                    {
                        System.Array.Resize(ref mats, 3);
                        mats[2] = selectedOutlineMaterial;
                    }
                    else
                    {
                        if (srcmaterial == model.materials.GetSelectedMaterial())
                        {
                            System.Array.Resize(ref mats, 3);
                            mats[2] = currentOutlineMaterial;
                        }
                        else
                            System.Array.Resize(ref mats, 2);
                    }
                    renderer.sharedMaterials = mats;
                };
                // Picking a swatch selects its material and switches the controller back to the
                // bucket itself.
                tool.executeCmd = delegate (Controller ctrl)
                {
                    this.ActionTakeMaterial(srcmaterial);
                    tsel_ui.ChangeSelectedTool(ctrl, myGrayTool);
                };
                tool.toolName = srcmaterial.display_name;
                tool.toolNameAlternatePosition = true;
                tools.Add(tool);
            }

            // make a zig-zag of tools that starts with 'myGrayTool' and ends with 'lastTool'
            int itools = 0;
            // Each row takes up to three swatches, 0.076 apart, starting 0.13 to the side of the
            // bucket, with rows 0.08 apart. Each swatch links to its left neighbour, and a row's
            // first swatch links to the previous row's first swatch (the bucket for row 0).
            // Example with five swatches: s0→bucket, s1→s0, s2→s1, s3→s0, s4→s3.
            GrayTool lastTool = myGrayTool;
            for (int tworow = 0; itools < tools.Count; tworow++)
            {
                GrayTool row1 = lastTool;
                for (int x = 0; x < 3 && itools < tools.Count; x++)
                {
                    GrayTool toolitem = tools[itools++];
                    toolitem.transform.localPosition = myGrayTool.original_xyz + new Vector3(0.13f + 0.076f * x, 0.06f + 0.08f * tworow, 0);
                    add_tool(toolitem, row1);
                    row1 = toolitem;
                    if (x == 0)
                        lastTool = toolitem;
                }
            }

            // Refreshes the bucket's label from the material selected now.
            UpdateToolName(model.materials.GetSelectedMaterial());

            // third button: full tableau
            GrayTool buttonTableau = Object.Instantiate(tableauMaterialsPrefab, transform.parent);
            // The dialog button sits 0.09 above the bucket and is linked to it. Using it opens the
            // materials dialog and switches to the bucket tool.
            buttonTableau.transform.localPosition = myGrayTool.original_xyz + new Vector3(0, 0.09f, 0);
            buttonTableau.executeCmd = delegate (BaroqueUI.Controller ctrl)
            {
                VRSketch4.Dialog.PopupDialogsContainer.OpenDialog<MaterialsDialog>(ctrl, 0f, null, false, false);
                MaterialBaseContent.SwitchToBucketTool(ctrl);
            };
            add_tool(buttonTableau, myGrayTool);
        }

        /// <summary>
        /// Dropping LaserFinder's cache and the sibling scratch set makes the next hover start from
        /// fresh data.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            LaserFinder.ClearCache();
            _siblings = null;
        }

        /// <summary>
        /// Decides which side of a face the laser sees. Plain faces use their own plane normal, and
        /// a face inside a group uses its plane transformed by that group instance's matrix. Every
        /// other kind of target counts as front.
        /// </summary>
        bool OnFront(Controller ctrl, Selection.Select closest)
        {
            if (closest is Selection.SelectOnFace)
            {
                return OnFront(ctrl, ((Selection.SelectOnFace)closest).face);
            }
            if (closest is Selection.SelectGroup)
            {
                Selection.SelectGroup sg = (Selection.SelectGroup)closest;
                if (sg.item_select is Selection.SelectOnFace)
                {
                    FaceDefinition fdef = ((Selection.SelectOnFace)sg.item_select).face;
                    Plane plane = fdef.plane.Transform(sg.ggeom.matrix).GrowRandomlyToPlane();
                    return OnFront(ctrl, plane.normal);
                }

            }
            return true;
        }
        bool OnFront(Controller ctrl, FaceDefinition face)
        {
            return OnFront(ctrl, face.plane.normal);
        }
        /// <summary>
        /// The ray direction is brought into model-local space and compared with the normal. The
        /// front is seen when the ray points against the normal or runs along the plane. Example:
        /// normal (0,1,0) with a ray going straight down gives a dot of -1 (front); a ray going up
        /// gives +1 (back).
        /// </summary>
        bool OnFront(Controller ctrl, Vector3d normal)
        {
            Vector3 in_local_coords = model.transform.InverseTransformVector(LaserFinder.RayDirection(ctrl));
            return Vector3.Dot((Vector3)normal, in_local_coords) <= 0;
        }

        /// <summary>
        /// A null set means the face belongs to the current group and is drawn in place. Otherwise
        /// it is drawn once per group instance with that instance's matrix, and an empty set draws
        /// nothing.
        /// </summary>
        void DrawOverlayOneFace(FaceDefinition fdef, HashSet<GroupGeometry> ggeoms, bool on_front, Material mat, Material mat2 = null)
        {
            if (ggeoms == null)
            {
                OverlayFace(fdef, mat, mat2, on_front);
            }
            else
                foreach (var ggeom in ggeoms)
                    OverlayFace(fdef, mat, mat2, on_front, transform: ggeom.matrix);
        }

        /// <summary>
        /// Outlines a group as the bounds of its component definition, placed by the group
        /// definition's matrix as a non-axis-aligned box.
        /// </summary>
        void DrawOverlayOneGroup(Geometry.ReadAccess read_access, GroupGeometry ggeom, Material mat, Material mat2 = null)
        {
            Bounds bounds = read_access.ComputeBounds(ggeom.gdef.cdef);
            NotAlignedBounds b = new NotAlignedBounds(bounds, ggeom.gdef.matrix);
            OverlayBox(b, mat, mat2);
        }

        /// <summary>
        /// Preview for one hovered item: a face drawn directly, a whole top-level group when the
        /// whole-groups option is on, or a face inside a group drawn on every sibling instance.
        /// </summary>
        void DrawOverlayOneItem(Selection.Select closest, bool on_front, Material mat)
        {
            Selection.SelectOnFace fsel;
            if ((fsel = closest as Selection.SelectOnFace) != null)
            {
                DrawOverlayOneFace(fsel.face, null, on_front, mat);
            }
            else if (closest.IsSubgroup())
            {
                Selection.SelectGroup selg = (Selection.SelectGroup)closest;
                if (GetWholeGroupsOption())
                {
                    // TryReadAccess may yield null, and the group outline is then skipped for this
                    // frame.
                    using (Geometry.ReadAccess read_access = model.geometry.TryReadAccess())
                    {
                        if (read_access != null)
                            DrawOverlayOneGroup(read_access, selg.topggeom, mat);
                    }
                }
                else if ((fsel = selg.item_select as Selection.SelectOnFace) != null)
                {
                    // _siblings is a reused scratch set, cleared before each fill.
                    if (_siblings == null) _siblings = new HashSet<GroupGeometry>();
                    _siblings.Clear();
                    AddSiblingGGeoms(_siblings, selg.ggeom);

                    DrawOverlayOneFace(fsel.face, _siblings, on_front, mat);
                }
            }
        }


        Material face_color_mat, group_color_mat;
        HashSet<GroupGeometry> _siblings;


        /// <summary>
        /// Filled during a drag. Each face maps to null when it lies in the current group, or to
        /// the set of group instances in which it is painted. Front and back are kept apart because
        /// each side carries its own material.
        /// </summary>
        Dictionary<FaceDefinition, HashSet<GroupGeometry>> selected_faces_front;
        Dictionary<FaceDefinition, HashSet<GroupGeometry>> selected_faces_back;
        /// <summary>
        /// Top-level group instances painted as a whole.
        /// </summary>
        HashSet<GroupGeometry> selected_groups;
        /// <summary>
        /// Whether any item of the existing selection was added when the press started; this
        /// chooses the apply operation that keeps the selection.
        /// </summary>
        bool selected_the_current_selection;

        /// <summary>
        /// Draws everything collected so far, faces in the tinted face color and groups in the
        /// tinted group color, both with changeMat as second material. Read access is requested
        /// only when there are groups to outline.
        /// </summary>
        void DrawSelection()
        {
            Material mat1 = face_color_mat, mat2 = changeMat;
            foreach (var kv in selected_faces_front)
                DrawOverlayOneFace(kv.Key, kv.Value, true, mat1, mat2);
            foreach (var kv in selected_faces_back)
                DrawOverlayOneFace(kv.Key, kv.Value, false, mat1, mat2);

            mat1 = group_color_mat;
            if (selected_groups.Count > 0)
            {
                using (Geometry.ReadAccess read_access = model.geometry.WaitReadAccess())
                {
                    foreach (var ggeom in selected_groups)
                        DrawOverlayOneGroup(read_access, ggeom, mat1, mat2);
                }
            }
        }

        /// <summary>
        /// Traces the laser, draws it, sets the hint and reports what would be painted; returns
        /// true only for a paintable hit. Over the materials dialog it picks from the dialog
        /// instead and returns false with closest set to null. dig_subgroups is updated in place:
        /// it is cleared when the hit belongs to the current selection, unless ignore_selection is
        /// set.
        /// </summary>
        bool PickMaterialWithLaserLine(Controller ctrl, out Selection.Select closest, out bool on_front, out Material mat, bool check_mat_dialog, ref bool dig_subgroups, bool ignore_selection = false)
        {
            Ray ray;
            float ray_length;
            bool hit = LaserFinder.RayTrace(ctrl, out ray, out ray_length, out closest);

            string item_type = null;
            string extra_hint = null;
            Material pickerMat;

            int takeSphere;
            float finalUVy;

            // A negative takeSphere selects the between-spheres line color, and finalUVy serves as
            // the drawn line's length.
            if (check_mat_dialog && MaterialBaseContent.TryPickMaterialFromRay(ctrl, ray, out takeSphere, out finalUVy))
            {
                on_front = true;
                closest = null;
                mat = null;
                pickerMat = takeSphere >= 0 ? takeSphereMat : betweenSpheresMat;
                ray_length = finalUVy;
                if (takeSphere >= 0) MaterialBaseContent.EnterTemporarilyFromAfar(takeSphere);
                // Holding the trigger while over the dialog clicks the material entered from afar.
                if (ctrl.triggerPressed) MaterialBaseContent.ClickOnTemporaryMaterial();

                hit = false;
                extra_hint = "select material";
            }
            else
            {
                check_mat_dialog = false;
                on_front = OnFront(ctrl, closest);
                mat = changeMat;
                pickerMat = applyMat;

                if (dig_subgroups && !ignore_selection)
                    dig_subgroups = closest == null || !selection.IsTogetherWithSelection(closest);

                // When the target already bears the selected material, the noop overlay and line
                // colors are used.
                if (ExistingActualMaterialIsCurrent(closest, on_front, dig_subgroups))
                {
                    mat = changeMatNoop;
                    pickerMat = noopApplyMat;
                }

                bool ok;
                if (closest is Selection.SelectOnFace)
                {
                    item_type = "face";
                    ok = true;
                }
                else if (closest != null && closest.IsSubgroup())
                {
                    if (!dig_subgroups)
                    {
                        GroupGeometry ggeom = ((Selection.SelectGroup)closest).topggeom;
                        if (ggeom.gdef.cdef.is_component_instance)
                            item_type = "component";
                        else
                            item_type = "group";

                        // IsLocked may fill extra_hint. A locked group stays the closest item, but
                        // the hit is reported as a miss.
                        if (closest.IsLocked(ref extra_hint))
                        {
                            item_type = null;
                            pickerMat = cantApplyMat;
                            hit = false;
                        }

                        ok = true;
                    }
                    else if (((Selection.SelectGroup)closest).item_select is Selection.SelectOnFace)
                    {
                        item_type = "face inside group/component";
                        if (mat == changeMat)
                            mat = changeMatDigSubgroup;

                        // Walks from the innermost group instance up to, but not including, the
                        // top one. Any locked group on the way blocks painting the face.
                        for (GroupGeometry ggeom = ((Selection.SelectGroup)closest).ggeom;
                             ggeom != null && ggeom != ((Selection.SelectGroup)closest).topggeom;
                             ggeom = ggeom.parent)
                        {
                            if (ggeom.gdef.locked)
                            {
                                item_type = null;
                                pickerMat = cantApplyMat;
                                hit = false;
                                extra_hint = "locked group/component";
                                break;
                            }
                        }

                        ok = true;
                    }
                    else
                        ok = false;
                }
                else
                    ok = false;

                // Any other target, including no hit at all, draws a miss line of
                // LaserFinder.MISS_RAY_DISTANCE converted to model-local length.
                if (!ok)
                {
                    closest = null;
                    pickerMat = cantApplyMat;
                    ray_length = model.transform.InverseTransformVector(LaserFinder.RayDirection(ctrl) * LaserFinder.MISS_RAY_DISTANCE).magnitude;
                    hit = false;
                }
            }

            // A target that is part of the selection is announced as painting the selection
            // instead of its item type.
            if (item_type != null)
                extra_hint = "paint " + (selection.IsTogetherWithSelection(closest) ? "selection" : item_type);

            CustomHint(ctrl, extra_hint);
            OverlayPointer(GetPos(ctrl), GetRot(ctrl));

            if (ray_length > 0)
            {
                // Longer lines are clamped to 1000 model units before drawing.
                if (ray_length > 1000) ray_length = 1000;
                OverlayEdge((Vector3d)ray.origin, (Vector3d)(ray.origin + ray_length * ray.direction), pickerMat);
            }

            return hit;
        }


        /// <summary>
        /// Runs each hover frame. When FindClosest gives SelectVoid, the laser path previews a
        /// paint target; on trigger press it resets and seeds the paint collections and returns
        /// true. Otherwise the pointer tip samples the visible material of the face under it, and a
        /// press selects that material. Every other path returns false.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            Selection.Select closest = FindClosest(ctrl);

            AlignmentHapticFeedback(closest, ctrl, true, 0);

            var tmm = ctrl.GetAdditionalData(ref take_materials_menu);
            // The per-controller menu record is cleared every frame, so the popup offers only the
            // face hovered now.
            tmm.fdef = null; tmm.ggeom = null;

            if (closest is Selection.SelectVoid)
            {
                bool on_front;
                Material mat;
                bool dig_subgroups = !GetWholeGroupsOption();

                if (!PickMaterialWithLaserLine(ctrl, out closest, out on_front, out mat, true, ref dig_subgroups))
                    return false;

                if (closest != null)
                {
                    // Hovering the selection tints the whole selection's outline instead of
                    // drawing the single item; HandleDrag clears this color again.
                    if (selection.IsTogetherWithSelection(closest))
                        overlay_selection_color = mat.GetColor("g_vOutlineColor");
                    else
                        DrawOverlayOneItem(closest, on_front, mat);

                    if (closest is Selection.SelectOnFace)
                    {
                        using (Geometry.ReadAccess read_access = model.geometry.TryReadAccess())
                        {
                            if (read_access != null)
                            {
                                // A face of the current group is recorded with the current group
                                // instance and flagged as current, which the popup menu requires
                                // for texture editing.
                                tmm.fdef = ((Selection.SelectOnFace)closest).face;
                                tmm.ggeom = read_access.CurrentGroup();
                                tmm.ggeom_is_current = true;
                            }
                        }
                    }
                    else if (closest is Selection.SelectGroup)
                    {
                        Selection.SelectGroup selgroup = (Selection.SelectGroup)closest;
                        if (selgroup.item_select is Selection.SelectOnFace)
                        {
                            tmm.fdef = ((Selection.SelectOnFace)selgroup.item_select).face;
                            tmm.ggeom = selgroup.ggeom;
                            tmm.ggeom_is_current = false;
                        }
                    }
                    tmm.on_front = on_front;
                }

                if (PressDown(ctrl))
                {
                    // The tinted copies are made once and recolored on every press to the selected
                    // material's color with the templates' alpha.
                    if (face_color_mat == null)
                    {
                        group_color_mat = new Material(paintingGroupMat);
                        face_color_mat = new Material(paintingFaceMat);
                    }
                    Color col = model.materials.GetSelectedMaterial().color;

                    col.a = paintingFaceMat.color.a;
                    face_color_mat.color = col;

                    col.a = paintingGroupMat.color.a;
                    group_color_mat.color = col;

                    selected_faces_front = new Dictionary<FaceDefinition, HashSet<GroupGeometry>>();
                    selected_faces_back = new Dictionary<FaceDefinition, HashSet<GroupGeometry>>();
                    selected_groups = new HashSet<GroupGeometry>();
                    selected_the_current_selection = false;

                    // Starting on the selection adds all of it without digging, then adds the
                    // hovered item, which AddSelection skips if it is already present.
                    if (selection.IsTogetherWithSelection(closest))
                    {
                        foreach (var select in selection.currently_selected)
                        {
                            selected_the_current_selection |= AddSelection(select, on_front, false);
                        }
                    }
                    AddSelection(closest, on_front, dig_subgroups);

                    return true;
                }
            }
            else
            {
                GroupGeometry ggeom;
                bool current_ok, beyond_image;
                // beyond_image blocks sampling and swaps in the cantDoThat pointer.
                FaceDefinition fdef = PickFace(closest, out ggeom, out current_ok, out beyond_image);
                Materials.SourceUV source_uv = null;
                SourceMaterial srcmat = null;
                string extra_hint = null;
                bool on_front = true;
                if (fdef != null && ggeom != null)
                {
                    on_front = OnFront(ctrl, fdef);
                    tmm.fdef = fdef; tmm.ggeom = ggeom; tmm.ggeom_is_current = current_ok;
                    tmm.on_front = on_front;

                    bool dummy;
                    // The side under the laser decides whether mat1 or mat2 is sampled. A side
                    // with the default material yields the enclosing group's material.
                    srcmat = ExistingVisibleMaterial(fdef, ggeom, on_front, out source_uv, out dummy);
                    Material overlayMat = copyMat;
                    if (srcmat == model.materials.GetSelectedMaterial())   // we can hardly get the *same* material, but we might still get another material with the same visible effect
                    {
                        overlayMat = copyMatNoop;
                        extra_hint = string.Format("got '{0}'", srcmat.display_name);
                    }
                    else extra_hint = string.Format("sample material '{0}'", srcmat.display_name);
                    OverlayFace(fdef, overlayMat, sides: on_front);
                }
                else if (beyond_image)
                    extra_hint = "can't sample image, explode it first";

                CustomHintSticky(ctrl, closest, extra_hint);
                Quaternion rot = GetRot(ctrl);
                // Turns the pointer so its up axis follows the face normal, flipped when the back
                // is seen.
                if (fdef != null)
                {
                    Vector3 normal = (Vector3)fdef.plane.normal;
                    if (!on_front) normal = -normal;
                    Vector3 up = rot * Vector3.up;
                    rot = Quaternion.FromToRotation(up, normal) * rot;
                }
                OverlayPointer(closest.GetPoint(), rot, beyond_image ? cantDoThat : paintBucketWithArrow);

                // Sampling needs only a press; no drag follows.
                if (srcmat != null && PressDown(ctrl))
                {
                    ActionTakeMaterial(srcmat, source_uv);
                }
            }
            return false;
        }


        /// <summary>
        /// Gives the material used to show srcmat on the pointer and swatches, cached on srcmat
        /// after the first call. The default material maps to defaultMatForPointer without caching.
        /// A material whose render queue is below the custom shader's is copied with that shader
        /// swapped in; any other is used as is.
        /// </summary>
        Material GetMaterialForPointer(SourceMaterial srcmat)
        {
            if (srcmat._material_for_pointer != null)
                return srcmat._material_for_pointer;
            if (srcmat == model.materials.GetDefaultMaterial())
                return defaultMatForPointer;
            //answer a copy of srcmat.material with its shader replaced by the first tools' one
            //it's done this way so that we keep all the properties set for the material, but at rendering we don't see the lights and whatnot
            //if it's replaced with the standard shader, you see a good cross section thumbnail, without transparency... sadly
            Material newmat = srcmat.material;
            Shader custom = tsel_ui.customShader;
            if (newmat.renderQueue < custom.renderQueue)
            {
                newmat = new Material(newmat);
                newmat.shader = custom;
            }
            srcmat._material_for_pointer = newmat;
            return newmat;
        }


        /// <summary>
        /// True when the hovered target already has the selected material, so painting would change
        /// nothing.
        /// </summary>
        bool ExistingActualMaterialIsCurrent(Selection.Select closest, bool on_front, bool dig_subgroups)
        {
            return ExistingActualMaterial(closest, on_front, dig_subgroups) == model.materials.GetSelectedMaterial();
        }

        /// <summary>
        /// Material that painting would replace: the seen side of a face (mat1 front, mat2 back);
        /// the seen side of a face inside a group when digging; or the top group's own material
        /// when not digging. Null for anything else.
        /// </summary>
        SourceMaterial ExistingActualMaterial(Selection.Select closest, bool on_front, bool dig_subgroups)
        {
            if (closest == null)
                return null;

            if (closest is Selection.SelectOnFace)
            {
                FaceDefinition fdef = ((Selection.SelectOnFace)closest).face;
                if (fdef != null)
                    return on_front ? fdef.mat1 : fdef.mat2;
            }
            else if (closest.IsSubgroup())
            {
                if (dig_subgroups)
                {
                    Selection.SelectOnFace sel;
                    if ((sel = ((Selection.SelectGroup)closest).item_select as Selection.SelectOnFace) != null)
                    {
                        if (sel.face != null)
                            return on_front ? sel.face.mat1 : sel.face.mat2;
                    }
                }
                else
                {
                    GroupGeometry ggeom = ((Selection.SelectGroup)closest).topggeom;
                    return ggeom.gdef.material;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the face to sample and the group instance holding it. A face of the current group
        /// comes back as is, with the current group (null if read access fails). A face inside a
        /// subgroup comes back as a temporary copy transformed by the instance's matrix, with
        /// ggeom_is_current false.
        /// </summary>
        FaceDefinition PickFace(Selection.Select closest, out GroupGeometry ggeom, out bool ggeom_is_current, out bool is_image)
        {
            FaceDefinition fdef = null;
            ggeom = null;
            ggeom_is_current = false;
            is_image = false;

            if (closest is Selection.SelectOnFace)
            {
                fdef = ((Selection.SelectOnFace)closest).face;
                using (Geometry.ReadAccess read_access = model.geometry.TryReadAccess())
                {
                    if (read_access != null)
                        ggeom = read_access.CurrentGroup();
                }
                ggeom_is_current = true;
            }
            else if (closest.IsSubgroup())
            {
                ggeom = ((Selection.SelectGroup)closest).ggeom;
                closest = ((Selection.SelectGroup)closest).item_select;

                if (closest is Selection.SelectOnFace)
                {
                    fdef = FaceDefinition.TemporaryTransformedFace(((Selection.SelectOnFace)closest).face, ggeom.matrix);
                }
            }
            else
                is_image = closest.IsSubgroup(include_images: false);   // other subgroup -> images
            return fdef;
        }

        /// <summary>
        /// Material seen on one side of a face. A side with the default material shows the
        /// enclosing group's material, which is returned with from_enclosing set. A textured side
        /// also yields a SourceUV, so its texture placement can be carried along when the material
        /// is selected.
        /// </summary>
        SourceMaterial ExistingVisibleMaterial(FaceDefinition face, GroupGeometry ggeom, bool on_front, out Materials.SourceUV source_uv, out bool from_enclosing)
        {
            SourceMaterial sm = on_front ? face.mat1 : face.mat2;
            source_uv = null;
            if (sm.is_default_material)
            {
                from_enclosing = true;
                return ggeom.material;
            }
            else
            {
                if (sm.has_texture)
                {
                    source_uv = new Materials.SourceUV(face, on_front, ggeom);
                }
                from_enclosing = false;
                return sm;
            }
        }


        /// <summary>
        /// Shows plain "paint" for the default or an unnamed material; otherwise the name in
        /// quotes, e.g. paint "Wood".
        /// </summary>
        void UpdateToolName(SourceMaterial srcmat)
        {
            GrayTool myGrayTool = GetComponent<GrayTool>();
            if (srcmat == model.materials.GetDefaultMaterial() || srcmat.display_name == "")
                myGrayTool.toolName = "paint";  // default
            else
                myGrayTool.toolName = "paint \"" + srcmat.display_name + "\"";
        }

        /// <summary>
        /// Materials marked for_image are not selected, but the bucket is still refreshed.
        /// </summary>
        public void ActionTakeMaterial(SourceMaterial srcmat, Materials.SourceUV source_uv = null)
        {
            if (!srcmat.for_image)
                model.materials.SetSelectedMaterial(srcmat, source_uv);
            UpdateMaterialInPaintBucket();
        }

        /// <summary>
        /// Copies the selected material's pointer material into the bucket's paint material and
        /// relabels the tool. Returns early until PrepareMenuOptions has stored t_bucket.
        /// </summary>
        public static void UpdateMaterialInPaintBucket()
        {
            if (t_bucket == null) // not created yet, e.g. we're still booting VRSketch4
                return;

            Materials materials = SceneLoader.Get<Materials>();
            SourceMaterial srcmat = materials.GetSelectedMaterial();
            Material selected_material = t_bucket.GetMaterialForPointer(srcmat);
            bucket_material.shader = selected_material.shader;
            bucket_material.CopyPropertiesFromMaterial(selected_material);

            t_bucket.UpdateToolName(srcmat);
        }

        /// <summary>
        /// Two instances are siblings when they render the same component definition. For a
        /// component instance that is enough; for a plain group, the group definitions must also
        /// match and the parents must be siblings in turn.
        /// </summary>
        static bool IsSibling(GroupGeometry ggeom1, GroupGeometry ggeom2)
        {
            ComponentDefinition cdef = ggeom1.gdef.cdef;
            if (cdef != ggeom2.gdef.cdef)
                return false;
            if (cdef.is_component_instance)
                return true;
            if (ggeom1.gdef != ggeom2.gdef)
                return false;
            return IsSibling(ggeom1.parent, ggeom2.parent);
        }

        /// <summary>
        /// Lets a face painted inside one group instance also be drawn and picked in each sibling
        /// instance listed in the component definition's rendered groups.
        /// </summary>
        static void AddSiblingGGeoms(HashSet<GroupGeometry> siblings, GroupGeometry ggeom)
        {
            //add to 'siblings' ggeom and the ggeoms that are "similar" to it
            siblings.Add(ggeom);

            foreach (var other_ggeom in ggeom.gdef.cdef.rendered_groups)
            {
                if (other_ggeom != ggeom && IsSibling(ggeom, other_ggeom))
                    siblings.Add(other_ggeom);
            }
        }

        /// <summary>
        /// Adds one target to the drag collections and returns true only if something new went in.
        /// Faces of the current group are stored with a null set, and whole groups go into
        /// selected_groups. A face inside a group adds its instance and all siblings, unless its
        /// top group is already selected whole, a group on the way is locked, or the face was
        /// already stored with a null set.
        /// </summary>
        bool AddSelection(Selection.Select closest, bool on_front, bool dig_subgroups)
        {
            bool added = false;
            if (closest is Selection.SelectOnFace)
            {
                FaceDefinition fdef = ((Selection.SelectOnFace)closest).face;
                if (fdef != null)
                {
                    Dictionary<FaceDefinition, HashSet<GroupGeometry>> selected_faces = on_front ? selected_faces_front : selected_faces_back;

                    if (!selected_faces.ContainsKey(fdef))
                    {
                        selected_faces[fdef] = null;
                        added = true;
                    }
                }
            }
            else if (closest is Selection.SelectGroup)
            {
                Selection.SelectGroup selgrp = (Selection.SelectGroup)closest;
                GroupGeometry top_ggeom = selgrp.topggeom;
                if (top_ggeom == null || selgrp.IsLocked()) return false;

                if (!dig_subgroups)
                {
                    added = selected_groups.Add(top_ggeom);
                }
                else
                {
                    if (selected_groups.Contains(top_ggeom))
                        return false;

                    // Reaching null before the top instance also aborts.
                    for (GroupGeometry ggeom = selgrp.ggeom; ggeom != top_ggeom; ggeom = ggeom.parent)
                        if (ggeom == null || ggeom.gdef.locked) return false;

                    FaceDefinition fdef = (selgrp.item_select as Selection.SelectOnFace)?.face;
                    if (fdef != null && !selected_groups.Contains(top_ggeom))
                    {
                        Dictionary<FaceDefinition, HashSet<GroupGeometry>> selected_faces = on_front ? selected_faces_front : selected_faces_back;

                        HashSet<GroupGeometry> siblings;
                        if (!selected_faces.TryGetValue(fdef, out siblings))
                        {
                            siblings = new HashSet<GroupGeometry>();
                            selected_faces[fdef] = siblings;
                        }

                        GroupGeometry ggeom = selgrp.ggeom;
                        // A null set means the face was already added as a face of the current
                        // group, so nothing more is added.
                        if (siblings != null && !siblings.Contains(ggeom))
                        {
                            AddSiblingGGeoms(siblings, ggeom);
                            added = true;
                        }
                    }
                }
            }
            return added;
        }

        /// <summary>
        /// Each drag frame adds whatever the laser hits, with a haptic pulse for each new item, and
        /// redraws the collection. ignore_selection keeps the digging setting from changing while
        /// sweeping over selected items.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            Selection.Select closest;
            bool on_front;
            Material mat;

            bool dig_subgroups = !GetWholeGroupsOption();
            if (PickMaterialWithLaserLine(follow_ctrl, out closest, out on_front, out mat, false, ref dig_subgroups, ignore_selection: true))
            {
                if (AddSelection(closest, on_front, dig_subgroups))
                    follow_ctrl.HapticPulse(400);
            }
            DrawSelection();
            //restore it
            overlay_selection_color = Color.clear;
        }

        /// <summary>
        /// The paint operation ends as soon as the trigger is released.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease() => true;

        /// <summary>
        /// Dropping the collections ends the drag; the next press rebuilds them.
        /// </summary>
        protected override void HandleCancel()
        {
            selected_faces_front = selected_faces_back = null;
            selected_groups = null;
        }

        /// <summary>
        /// The material is applied before the collections are cleared, because ActionApplyMaterial
        /// reads them.
        /// </summary>
        protected override void HandleAccept()
        {
            ActionApplyMaterial();
            HandleCancel();
        }

        /// <summary>
        /// Turns the collections into one command list: picks for back faces, a marker saying the
        /// edit came from the back, picks for front faces and for groups, then the paint command
        /// and the apply operation. Nothing is sent when no target would change and no texture
        /// placement is attached.
        /// </summary>
        void ActionApplyMaterial()
        {
            string texname = model.materials.GetSelectedMaterial().external_file_name;
            // Materials from an external file are identified by file name, with -3 as the index.
            int matid = texname == null ? model.materials.GetSelectedMaterialIndex() : -3;  // doesn't matter much
            SourceMaterial mat = model.materials.GetSelectedMaterial();
            Materials.SourceUV sel_source_uv = model.materials.GetSelectedMaterialSourceUV();
            bool has_change_face = false;
            bool has_image = false;

            List<object> msgs = new List<object>();
            double[] v_list = null;

            using (Geometry.ReadAccess read_access = model.geometry.WaitReadAccess())
            {
                GroupGeometry current_group = read_access.CurrentGroup();

                foreach (var faceandset in selected_faces_back)
                {
                    FaceDefinition face = faceandset.Key;

                    has_change_face |= face.mat2 != mat;
                    has_image |= AddPickFaceCommands(face, faceandset.Value, current_group, msgs);
                }
                // At this point msgs holds only back-face picks, so the marker is added only when
                // some exist.
                if (msgs.Count > 0)
                    msgs.Add(new KSimpleCommand("edit_was_from_back"));
                foreach (var faceandset in selected_faces_front)
                {
                    FaceDefinition face = faceandset.Key;

                    has_change_face |= face.mat1 != mat;
                    has_image |= AddPickFaceCommands(face, faceandset.Value, current_group, msgs);
                }
            }

            foreach (var ggeom in selected_groups)
            {
                has_change_face |= ggeom.gdef.material != mat;
                msgs.Add(new T_Move.KPickGroup { id = ggeom.gdef.group_id });
            }

            // When a face was picked and the selected material has an active source UV, the
            // texture placement travels as three points on the source face's plane with their UVs.
            // The points are the plane point nearest the origin, and that point moved by ortho_x
            // and by ortho_y.
            if (has_image && sel_source_uv != null && sel_source_uv.Active())
            {
                Plane plane = sel_source_uv.fdef.plane;
                Vector3d origin = plane.normal * -plane.distance;
                Vector3d p2 = origin + (Vector3d)sel_source_uv.fdef.ortho_x;
                Vector3d p3 = origin + (Vector3d)sel_source_uv.fdef.ortho_y;

                Vector2 uv1 = sel_source_uv.GetUV((Vector3)origin);
                Vector2 uv2 = sel_source_uv.GetUV((Vector3)p2);
                Vector2 uv3 = sel_source_uv.GetUV((Vector3)p3);

                List<Vector3d> v_abs = new List<Vector3d>();
                v_abs.Add(origin);
                v_abs.Add(Vector3d.zero);
                v_abs.Add(p2);
                v_abs.Add(Vector3d.zero);
                v_abs.Add(p3);
                v_abs.Add(Vector3d.zero);
                v_list = KApplyGeometry.Vec3a(v_abs);
                // Indices 3-4, 9-10 and 15-16 receive the UVs of origin, p2 and p3. With three
                // doubles per vector, these are the first two slots of the zero entry after each
                // point.
                v_list[3] = uv1.x; v_list[4] = uv1.y; v_list[9] = uv2.x; v_list[10] = uv2.y; v_list[15] = uv3.x; v_list[16] = uv3.y;
            }
            else if (!has_change_face)
                return;

            // Draws the collected targets once more as the operation is sent.
            DrawSelection();

            msgs.Add(new KPaint { matid = matid, matextfile = texname, v_list = v_list });
            //restore selection
            msgs.Add(selected_the_current_selection ? apply_paint.KeepSelected : apply_paint);
            ExecuteOp.ExecuteOperations(msgs, ExecuteOp.BlinkSelected.Ignore, face_color_mat.color);
        }

        /// <summary>
        /// Appends pick commands for one face and returns true if any were added. A null set picks
        /// the face directly by entity id. Otherwise each instance yields a path of group ids from
        /// just inside the current group down to the face. Example: face 7 in group 5 inside group
        /// 3 inside the current group gives [7, 5, 3], reversed to [3, 5, 7]. An empty set adds
        /// nothing.
        /// </summary>
        static bool AddPickFaceCommands(FaceDefinition fdef, HashSet<GroupGeometry> ggeoms, GroupGeometry current_group, List<object> msgs)
        {
            if (ggeoms == null)
            {
                msgs.Add(new T_Move.KPickFace { id = fdef.entity_id });
                return true;
            }
            else if (ggeoms.Count > 0)
            {
                foreach (var ggeom in ggeoms)
                {
                    List<int> id_list = new List<int>();
                    id_list.Add(fdef.entity_id);
                    for (GroupGeometry g = ggeom; g != null && g != current_group; g = g.parent)
                        id_list.Add(g.gdef.group_id);
                    id_list.Reverse();
                    msgs.Add(new KPickSubface { id_list = id_list.ToArray() });
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Serialized command holding a group-id path that ends with a face entity id.
        /// </summary>
        [System.Serializable]
        public class KPickSubface
        {
            public int[] id_list;
            public string cmd = "edit_pick_subface";
        }

        /// <summary>
        /// Serialized paint command; v_list stays null unless texture placement is sent.
        /// </summary>
        [System.Serializable]
        public class KPaint
        {
            public int matid;
            public string matextfile;
            public double[] v_list;
            public string cmd = "edit_paint";
        }

        /// <summary>
        /// Prebuilt apply operations, made once in InitializeTool; apply_paint, or its
        /// selection-keeping variant, ends every paint command list.
        /// </summary>
        KApplyGeometry apply_paint;
        internal KApplyGeometry apply_edit_material { get; private set; }
        internal KApplyGeometry apply_rename_material { get; private set; }
        internal KApplyGeometry apply_create_material { get; private set; }
        internal KApplyGeometry apply_delete_material { get; private set; }
        internal KApplyGeometry apply_texture_position { get; private set; }

        // Use this for initialization
        protected override void InitializeTool()
        {
            // The paint and texture position operations get a prefab to show; the other material
            // operations get none.
            apply_paint = KApplyGeometry.Prebuild("Paint", paintBucketEmptyPrefab);
            apply_edit_material = KApplyGeometry.Prebuild("Edit Material", null);
            apply_rename_material = KApplyGeometry.Prebuild("Rename Material", null);
            apply_create_material = KApplyGeometry.Prebuild("Create Material", null);
            apply_delete_material = KApplyGeometry.Prebuild("Delete Material", null);
            apply_texture_position = KApplyGeometry.Prebuild("Texture position", editUVTool.editUVPointerPrefab.gameObject);
        }


        static bool? _paint_whole_groups;
        /// <summary>
        /// Read lazily from the registry with default "1" and cached in the static field. Only a
        /// value that parses as the integer 0 turns it off. Example: "0" → false; "2" or "abc" →
        /// true.
        /// </summary>
        static bool GetWholeGroupsOption()
        {
            if (_paint_whole_groups == null)
            {
                string s = MessageBox.ReadRegistry("unity_paint_whole_groups", "1");
                int v;
                _paint_whole_groups = !int.TryParse(s, out v) || v != 0;
            }
            return _paint_whole_groups.Value;
        }

        /// <summary>
        /// Updates the cache and the registry together so they stay in step.
        /// </summary>
        static void SetWholeGroupsOption(bool value)
        {
            _paint_whole_groups = value;
            MessageBox.WriteRegistry("unity_paint_whole_groups", value ? "1" : "0");
        }

        /// <summary>
        /// Per-controller snapshot of the face hovered last, filled by HandleHover and read when
        /// the popup menu is built.
        /// </summary>
        class TakeMaterialMenu
        {
            internal FaceDefinition fdef;
            internal GroupGeometry ggeom;
            internal bool ggeom_is_current;
            internal bool on_front;
        }
        TakeMaterialMenu[] take_materials_menu;

        /// <summary>
        /// Builds the popup menu from the hover snapshot: texture editing, sampling, adding to the
        /// quick palette, and the choice between painting faces inside groups or whole groups. With
        /// no hovered face, sampling is disabled and the palette entry offers the selected material
        /// instead.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            SourceMaterial existingmat = null;
            Materials.SourceUV source_uv = null;
            string sample_what = "sample material";
            bool from_enclosing = false;

            TakeMaterialMenu tmm = ctrl.GetAdditionalData(ref take_materials_menu);
            if (tmm.fdef != null && tmm.ggeom != null)
            {
                existingmat = ExistingVisibleMaterial(tmm.fdef, tmm.ggeom, tmm.on_front, out source_uv, out from_enclosing);
                sample_what = string.Format("sample '{0}'", existingmat.display_name);
            }
            Materials materials = SceneLoader.Get<Materials>();
            SourceMaterial existingcurrentmat = existingmat != null ? existingmat : materials.GetSelectedMaterial();
            string add_material_text;
            if (existingmat == null)
                add_material_text = string.Format("add '{0}' to quick palette", existingcurrentmat.display_name);
            else
                add_material_text = "sample and add to quick palette";

            bool can_edit_uv = false;
            string label_edit_uv = "texture position...";
            if (existingmat != null)
            {
                // The else binds to the inner if. A face in the current group with an untextured
                // material keeps the default label, with editing disabled.
                if (!tmm.ggeom_is_current)
                    label_edit_uv = "(face is in a subgroup)";
                else if (existingmat.has_texture) if (from_enclosing)
                        label_edit_uv = "(texture comes from enclosing group)";
                    else
                        can_edit_uv = true;
            }
            // The ray is taken now, so texture editing starts from where the controller pointed
            // when the menu opened.
            Ray ray1 = LaserFinder.CtrlRay(ctrl);

            return new PopupMenuItem[]
            {
                new PopupMenuItem(label_edit_uv, PopupMenuItem.ActionIf(can_edit_uv, () => EnterEditUVMode(ctrl, ray1, tmm.fdef, tmm.on_front))),
                PopupMenuItem.separator,
                new PopupMenuItem(sample_what, PopupMenuItem.ActionIf(existingmat != null, () => ActionTakeMaterial(existingmat, source_uv))),
                new PopupMenuItem(add_material_text, PopupMenuItem.ActionIf(existingcurrentmat != materials.GetDefaultMaterial(), delegate ()
                    {
                        // When a face was hovered, its material is sampled first, so that is the
                        // one added; the entry is disabled for the default material.
                        if (existingmat != null)
                            ActionTakeMaterial(existingmat, source_uv);
                        materials.AddQuickAccessMaterial(existingcurrentmat);
                    }), "The quick palette is the list of\nthe 11 most recent materials shown\nabove the paint bucket in the tools."),
                PopupMenuItem.separator,
                new PopupMenuItem("paint faces inside groups", PopupMenuItem.BulletIf(!GetWholeGroupsOption()), () => SetWholeGroupsOption(false),
                    "Paints faces inside groups without\nhaving to open the groups first"),
                new PopupMenuItem("paint whole groups", PopupMenuItem.BulletIf(GetWholeGroupsOption()), () => SetWholeGroupsOption(true),
                    "Apply paint to the groups themselves.\nIt shows up on all the faces in the\ngroup that have the 'default' material\n(the normal SketchUp behavior)"),
            };
        }

        /// <summary>
        /// Reuses a T_EditUV already in the scene or creates one, and switches to it only when UV
        /// picking starts.
        /// </summary>
        void EnterEditUVMode(Controller ctrl, Ray ray1, FaceDefinition fdef, bool on_front)
        {
            T_EditUV tool = FindObjectOfType<T_EditUV>();
            if (tool == null)
                tool = Instantiate(editUVTool);
            if (tool.StartPickingUVs(ctrl, ray1, fdef, on_front))
                ToolBase.StartUsingTool(tool, ctrl);
        }
    }
}
