/*
 * Saves the visible faces of the current model to a binary file and rebuilds them later as a
 * backdrop that replaces the "Studio" child under the static-geometry root. Initialize must run
 * first, since Reload uses the root it creates. A registry flag records whether a custom backdrop
 * is active: LoadFromRegistry reads it and reloads the file, falling back to the studio on any
 * error; StoreUpdatedRegistry writes it back; RemoveOldFile deletes the file when the flag is off.
 * Dump and Reload share one file layout, so a change to one must be mirrored in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VRSketch4
{
    // The static geometry around the model in the warehouse tableau: the standard studio, or a
    // custom background, which is a model that the user "dumped" at its place in the world.  The
    // dump holds the faces (never the edges) with their colors and textures, in a file.
    public static class CustomWarehouse
    {
        const string REGISTRY_KEY = "unity_custom_warehouse";
        const int FILE_MAGIC = 0x31575356;    // "VSW1"

        /// <summary>
        /// custom_geometry is the loaded backdrop root, a child of static_geometry, or null while
        /// the studio shows.
        /// </summary>
        static GameObject static_geometry, custom_geometry;

        public static bool HasGotCustomWarehouse { get; private set; }

        static string FileName => Path.Combine(Application.persistentDataPath, "custom_warehouse.dat");

        // Makes the root of the static geometry, with its child "Studio" for the standard warehouse.
        public static GameObject Initialize()
        {
            static_geometry = new GameObject("Static Geometry");
            new GameObject("Studio").transform.SetParent(static_geometry.transform, false);
            custom_geometry = null;
            HasGotCustomWarehouse = false;    // until LoadFromRegistry(), once the Materials are there
            return static_geometry;
        }

        public static void LoadFromRegistry()
        {
            // The flag must be exactly "1" and the file must exist; otherwise the studio stays as
            // Initialize left it.
            if (MessageBox.ReadRegistry(REGISTRY_KEY, "0") != "1" || !File.Exists(FileName))
                return;
            try
            {
                Reload();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // A corrupt or half-read file falls back to the studio and clears the flag, so
                // StoreUpdatedRegistry later writes "0".
                ResetStandardWarehouse();
            }
        }

        public static void StoreUpdatedRegistry()
        {
            MessageBox.WriteRegistry(REGISTRY_KEY, HasGotCustomWarehouse ? "1" : "0");
        }

        // At exit: a custom warehouse that was reset, and not restored, is gone for good.
        public static void RemoveOldFile()
        {
            if (!HasGotCustomWarehouse && File.Exists(FileName))
                File.Delete(FileName);
        }

        // Writes the faces of the current model, as they are shown now, in world coordinates.
        public static void Dump()
        {
            var model = SceneLoader.Get<Model>();
            if (model.geometry == null)
                throw new InvalidOperationException("no model to use as custom warehouse");
            // Each tuple is one submesh: its material, the world-space positions and normals and
            // the UVs of its mesh, and its own triangle indices; submeshes of one mesh share the
            // same vertex arrays.
            var parts = new List<(Material, Vector3[], Vector3[], List<Vector3>, int[])>();
            foreach (var ls in model.geometry.large_sketches)
            {
                // Inactive sketches are skipped, so only what is shown now is dumped.
                if (!ls.gameObject.activeInHierarchy)
                    continue;
                foreach (var mf in ls.GetComponentsInChildren<MeshFilter>())
                {
                    var renderer = mf.GetComponent<MeshRenderer>();
                    Mesh mesh = mf.sharedMesh;
                    if (renderer == null || mesh == null)
                        continue;
                    // Baking the world transform into the vertices lets Reload build parts with no
                    // transform of their own.
                    Matrix4x4 m = mf.transform.localToWorldMatrix;
                    var positions = mesh.vertices;
                    var normals = mesh.normals;
                    for (int i = 0; i < positions.Length; i++)
                        positions[i] = m.MultiplyPoint(positions[i]);
                    for (int i = 0; i < normals.Length; i++)
                        normals[i] = m.MultiplyVector(normals[i]).normalized;
                    var uvs = new List<Vector3>();
                    mesh.GetUVs(0, uvs);
                    var materials = renderer.sharedMaterials;
                    // Submeshes beyond the number of materials, with a null material, or with line
                    // or point topology are dropped.
                    for (int sub = 0; sub < mesh.subMeshCount && sub < materials.Length; sub++)
                        if (materials[sub] != null && mesh.GetTopology(sub) == MeshTopology.Triangles)
                            parts.Add((materials[sub], positions, normals, uvs, mesh.GetIndices(sub)));
                }
            }

            // Layout: int magic, int part count, then per part four colour floats, int image
            // length and its bytes, int vertex count with position, normal and UV as three floats
            // each, and int index count followed by the indices.
            using (var w = new BinaryWriter(File.Create(FileName)))
            {
                w.Write(FILE_MAGIC);
                w.Write(parts.Count);
                foreach (var (mat, positions, normals, uvs, indices) in parts)
                {
                    Color c = mat.color;
                    w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a);
                    var tex = mat.mainTexture as Texture2D;
                    // A material without a Texture2D main texture writes a zero-length image,
                    // which Reload reads back as no texture.
                    byte[] image = tex != null ? tex.EncodeToJPG() : new byte[0];
                    w.Write(image.Length);
                    w.Write(image);
                    w.Write(positions.Length);
                    for (int i = 0; i < positions.Length; i++)
                    {
                        WriteVector(w, positions[i]);
                        // Missing normals or UVs are padded with zero vectors so every vertex
                        // takes exactly nine floats, the stride Reload reads.
                        WriteVector(w, i < normals.Length ? normals[i] : Vector3.zero);
                        WriteVector(w, i < uvs.Count ? uvs[i] : Vector3.zero);
                    }
                    w.Write(indices.Length);
                    foreach (int index in indices)
                        w.Write(index);
                }
            }
        }

        static void WriteVector(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x); w.Write(v.y); w.Write(v.z);
        }

        static Vector3 ReadVector(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        // (Re)builds the custom warehouse from the file and shows it instead of the studio.
        public static void Reload()
        {
            // The new root is built apart and swapped in only after the whole file is read, so a
            // failure leaves the current backdrop untouched.
            var root = new GameObject("Custom Warehouse");
            try
            {
                using (var r = new BinaryReader(File.OpenRead(FileName)))
                {
                    if (r.ReadInt32() != FILE_MAGIC)
                        throw new InvalidDataException("not a custom warehouse file: " + FileName);
                    int count = r.ReadInt32();
                    var materials = SceneLoader.Get<Materials>();
                    for (int p = 0; p < count; p++)
                    {
                        var color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        byte[] image = r.ReadBytes(r.ReadInt32());
                        Texture2D tex = null;
                        if (image.Length > 0)
                        {
                            // LoadImage replaces the 2x2 size with that of the decoded image; if
                            // decoding fails the part is shown with its colour only.
                            tex = new Texture2D(2, 2);
                            if (!tex.LoadImage(image))
                                tex = null;
                        }
                        int nverts = r.ReadInt32();
                        var positions = new Vector3[nverts];
                        var normals = new Vector3[nverts];
                        var uvs = new List<Vector3>(nverts);
                        for (int i = 0; i < nverts; i++)
                        {
                            positions[i] = ReadVector(r);
                            normals[i] = ReadVector(r);
                            uvs.Add(ReadVector(r));
                        }
                        var indices = new int[r.ReadInt32()];
                        for (int i = 0; i < indices.Length; i++)
                            indices[i] = r.ReadInt32();

                        var mesh = new Mesh();
                        mesh.SetVerticesAndIndexFormat(positions);
                        mesh.normals = normals;
                        mesh.SetUVs(0, uvs);
                        // All indices go into submesh 0, matching the single material given to
                        // each part below.
                        mesh.SetTriangles(indices, 0);
                        var go = new GameObject("part " + p);
                        go.transform.SetParent(root.transform, false);
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        go.AddComponent<MeshRenderer>().sharedMaterial = materials.NewModelMaterial(color, tex);
                    }
                }
            }
            catch
            {
                // Drops the partly built parts before rethrowing, so nothing half-loaded stays in
                // the scene.
                UnityEngine.Object.Destroy(root);
                throw;
            }
            RemoveCustomGeometry();
            custom_geometry = root;
            root.transform.SetParent(static_geometry.transform, false);
            static_geometry.transform.Find("Studio").gameObject.SetActive(false);
            HasGotCustomWarehouse = true;
            // Called after each switch between studio and backdrop, here and in
            // ResetStandardWarehouse.
            Model.SetShadowProjectionMode();
        }

        public static void ResetStandardWarehouse()
        {
            RemoveCustomGeometry();
            // The check lets this run even when Initialize has not made the root yet.
            if (static_geometry)
                static_geometry.transform.Find("Studio").gameObject.SetActive(true);
            HasGotCustomWarehouse = false;
            Model.SetShadowProjectionMode();
        }

        static void RemoveCustomGeometry()
        {
            if (custom_geometry)
                UnityEngine.Object.Destroy(custom_geometry);
            custom_geometry = null;
        }
    }
}
