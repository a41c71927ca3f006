/*
 * Shows .skm files as material swatches: each file gets a placeholder material at once, and its
 * thumbnail texture is swapped in later. PageFetchMats creates placeholders for paths not yet in
 * the static cache, then starts LoadSkmFiles. That coroutine asks the ISkmReader to fetch
 * thumbnails and polls each PendingLoading until bytes arrive. Two static fields let a material
 * chosen from a file keep its swatch current while the model's own copy of it is selected. The two
 * square classes supply shared box meshes for the swatch graphics.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace VRSketch4.Dialog {
    public class MaterialSkmContent : MaterialBaseContent {
        public Material skmLoadingMat;
        internal List<string> skmFiles;
        internal ISkmReader skm_reader;

        /// <summary>
        /// Keyed by full file path and shared by every instance, so a file is read at most once
        /// until ClearCache. A later fetch reuses the same SourceMaterial, including one still
        /// showing the loading material.
        /// </summary>
        static readonly Dictionary<string, SourceMaterial> loaded_cache = new Dictionary<string, SourceMaterial>();

        public static void ClearCache() {
            loaded_cache.Clear();
        }

        static string GetFileNameWithoutExt(string filepath) {
            // Takes the text after the last '/' or '\', whichever comes later, then drops
            // everything from the last dot. 'C:/a\b/foo.bar.skm' gives 'foo.bar'. A name whose
            // only dot is its first character, like '.skm', is kept whole, because the dot must
            // lie past index 0.
            int index = filepath.LastIndexOf('/');
            int x = filepath.LastIndexOf('\\');
            if (x > index)
                index = x;
            string s = filepath.Substring(index + 1);
            index = s.LastIndexOf('.');
            if (index > 0)
                s = s.Substring(0, index);
            return s;
        }

        protected override SourceMaterial[] PageFetchMats() {
            var pendings = new List<PendingLoading>();
            var result = new SourceMaterial[skmFiles.Count];
            for (int i = 0; i < result.Length; i++) {
                string skmfile = skmFiles[i];
                // Only cache misses create a placeholder and a pending load, so fetching the same
                // page again starts no new reads.
                if (!loaded_cache.TryGetValue(skmfile, out SourceMaterial srcmat)) {
                    string filenameonly = GetFileNameWithoutExt(skmfile);
                    srcmat = materials.BuildTemporaryMaterialFromTexture(filenameonly, skmfile, skmLoadingMat);
                    loaded_cache[skmfile] = srcmat;
                    pendings.Add(new PendingLoading { filepath = skmfile, srcmat = srcmat });
                }
                result[i] = srcmat;
            }
            if (pendings.Count > 0)
                StartCoroutine(LoadSkmFiles(pendings));
            return result;
        }

        IEnumerator LoadSkmFiles(List<PendingLoading> pending) {
            skm_reader.TriggerLoadThumbnails(pending);

            yield return null;

            var shader = Shader.Find("Standard");
            int i = 0, speedup = 0;
            // Entries are consumed strictly in list order: if the current one has no bytes yet,
            // the loop yields and retries the same index, even when later entries are ready.
            while (i < pending.Count) {
                var pend = pending[i];
                byte[] bytes;
                // This lock pairs with the readers, which set bytes from other threads.
                lock (pend) {
                    bytes = pend.bytes;
                }
                if (bytes != null) {
                    pend.bytes = null;
                    var tex = new Texture2D(1, 1);
                    // The empty array left by a failed read also takes this path, so the loop
                    // moves on whether or not the image decoded.
                    tex.LoadImage(bytes);
                    bytes = null;
                    var mat = new Material(shader);
                    mat.SetTexture("_MainTex", tex);
                    // Replaces the placeholder on the cached SourceMaterial itself, so every
                    // holder of that object sees the new material; PageUpdateMat refreshes its
                    // swatch.
                    pend.srcmat.material = mat;
                    PageUpdateMat(pend.srcmat);
                    // At most four textures are built per frame: after the fourth consecutive
                    // success the loop yields and resets the count. With ten entries ready, it
                    // handles 4, then 4, then 2 per frame.
                    i++; speedup++;
                    if (speedup < 4)
                        continue;
                }
                yield return null;
                speedup = 0;
            }
        }

        /// <summary>
        /// Hand-off record between a reader and LoadSkmFiles: bytes stays null until a reader
        /// stores the thumbnail, always under a lock on this object.
        /// </summary>
        public class PendingLoading {
            internal string filepath;
            internal SourceMaterial srcmat;
            internal byte[] bytes;
        }

        protected override int PageCurrentIndex() {
            var mat = materials.GetSelectedMaterial();
            // While the model's selected material is the one recorded by SkmMaterialStillSelected,
            // the file-based material stands in for it in the lookup. Any other selection clears
            // the pair for good.
            if (mat == hack_mat_in_model) {
                mat = hack_mat_skm;
            }
            else {
                hack_mat_skm = null;
                hack_mat_in_model = null;
            }
            if (srcmats_dict.TryGetValue(mat, out int index))
                return index;
            return -1;
        }

        /// <summary>
        /// Forgets the pair when the page is disabled, so it cannot match after the page is
        /// reopened.
        /// </summary>
        void OnDisable() {
            hack_mat_skm = null;
            hack_mat_in_model = null;
        }

        static SourceMaterial hack_mat_in_model;
        static SourceMaterial hack_mat_skm;
        public static void SkmMaterialStillSelected(SourceMaterial mat_in_model, SourceMaterial mat_skm) {
            hack_mat_in_model = mat_in_model;
            hack_mat_skm = mat_skm;
        }
    }


    /// <summary>
    /// Box 0.054 by 0.054 with a depth of 0.013 along z. It has one face at z = 0 (vertices 0-3, UV
    /// 0..1) plus four side walls (vertices 4-11) whose U spans 0 to 5 across each wall.
    /// </summary>
    public class MaterialSkmSquare : MaterialSphere {
        static Mesh cubeMesh;

        protected override void UpdateGeometry() {
            // Built on first use and shared by all instances.
            if (cubeMesh == null) {
                cubeMesh = new Mesh();
                cubeMesh.vertices = new Vector3[] {
                    /* 0 */ new Vector3(0.027f, 0.027f, 0),
                    /* 1 */ new Vector3(0.027f, -0.027f, 0),
                    /* 2 */ new Vector3(-0.027f, -0.027f, 0),
                    /* 3 */ new Vector3(-0.027f, 0.027f, 0),
                    /* 4 */ new Vector3(0.027f, 0.027f, 0),
                    /* 5 */ new Vector3(0.027f, 0.027f, 0.013f),
                    /* 6 */ new Vector3(0.027f, -0.027f, 0),
                    /* 7 */ new Vector3(0.027f, -0.027f, 0.013f),
                    /* 8 */ new Vector3(-0.027f, -0.027f, 0),
                    /* 9 */ new Vector3(-0.027f, -0.027f, 0.013f),
                    /*10 */ new Vector3(-0.027f, 0.027f, 0),
                    /*11 */ new Vector3(-0.027f, 0.027f, 0.013f),
                };
                cubeMesh.uv = new Vector2[] {
                    new Vector2(1, 1),
                    new Vector2(1, 0),
                    new Vector2(0, 0),
                    new Vector2(0, 1),
                    new Vector2(0, 0),
                    new Vector2(0, 1),
                    new Vector2(5, 0),
                    new Vector2(5, 1),
                    new Vector2(0, 0),
                    new Vector2(0, 1),
                    new Vector2(5, 0),
                    new Vector2(5, 1),
                };
                // Five quads of two triangles each: the face at z = 0, then the four walls around
                // it.
                int[] cube_index_buffer = new[] {
                    0,  2,  3 , 0,  1,  2,
                    4,  7,  5 , 4,  6,  7,
                    6,  9,  7,  6,  8,  9,
                    8,  11, 9 , 8,  10, 11,
                    10, 5,  11, 10, 4,  5,
                };
                cubeMesh.SetTriangles(cube_index_buffer, 0);
            }
            canvasRenderer.SetMesh(cubeMesh);
        }
    }

    /// <summary>
    /// Same outline as MaterialSkmSquare, but built from eight shared vertices with no UVs. Its
    /// closed face sits at z = 0.013 (vertices 1, 3, 5, 7) instead of z = 0.
    /// </summary>
    public class MaterialSkmSquareCurrent : MaterialSphere {
        static Mesh cubeMesh;

        protected override void UpdateGeometry() {
            if (cubeMesh == null) {
                cubeMesh = new Mesh();
                cubeMesh.vertices = new Vector3[] {
                    new Vector3(0.027f, 0.027f, 0),
                    new Vector3(0.027f, 0.027f, 0.013f),
                    new Vector3(0.027f, -0.027f, 0),
                    new Vector3(0.027f, -0.027f, 0.013f),
                    new Vector3(-0.027f, -0.027f, 0),
                    new Vector3(-0.027f, -0.027f, 0.013f),
                    new Vector3(-0.027f, 0.027f, 0),
                    new Vector3(-0.027f, 0.027f, 0.013f),
                };
                int[] cube_index_buffer = new[] {
                    1, 7, 5, 1, 5, 3,
                    0, 1, 3, 0, 3, 2,
                    2, 3, 5, 2, 5, 4,
                    4, 5, 7, 4, 7, 6,
                    6, 7, 1, 6, 1, 0,
                };
                cubeMesh.SetTriangles(cube_index_buffer, 0);
            }
            canvasRenderer.SetMesh(cubeMesh);
        }
    }
}
