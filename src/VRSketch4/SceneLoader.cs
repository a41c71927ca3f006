/*
 * Builds the scene at startup by instantiating every prefab and ScriptableObject found under the
 * configured Resources folders, recording each by its runtime type so any code can fetch it later
 * through Get<T>(). Awake does the loading and parenting; Start then runs the post-load
 * initialisation and the IResourceWithStart.Start hooks, which is why components that need links
 * fetch them in their own Awake or Start. With no resource paths set, the object instead runs a
 * short coroutine that places the "dodecahedron" in front of the viewer and loads "Scene 1". It
 * also queues actions posted from other threads and runs them on the main thread in Update.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;


namespace VRSketch4 {
    public class SceneLoader : MonoBehaviour {

        [Tooltip("Loads the scene when play mode starts.  This finds all prefabs in the " +
                 "'Resources/<resourcePath>/' directories and instantiates them into the scene.  " +
                 "They cannot have cross-prefab links; instead, they have an Awake or Start script " +
                 "which fills in the links by calling SceneLoader.Get<T>(). You can also just call " +
                 "SceneLoader.Get<T>() at runtime, with in theory no performance hit over reading it " +
                 "from a field of your object.")]
        public string[] resourcePaths;


        /// <summary>
        /// Registry keyed by exact runtime type, so a second object of the same type overwrites the
        /// first; it stays null when no resource paths are set.
        /// </summary>
        static Dictionary<Type, UnityEngine.Object> loaded_components;

        void Awake() {
            ConsoleScreen.InitializeSentry();

            if (resourcePaths == null || resourcePaths.Length == 0)
                return;

            loaded_components = new Dictionary<Type, UnityEngine.Object>();
            loaded_components[typeof(SceneLoader)] = this;

            // The returned root is where the Studio_ prefabs get parented and where the
            // TableauChanger is attached once every path is loaded.
            GameObject static_geometry = CustomWarehouse.Initialize();

            foreach (string resourcePath in resourcePaths)
                LoadGameObjectsFromResources(resourcePath, static_geometry);

            var tagcomp = static_geometry.AddComponent<TableauChanger>();
            tagcomp.tableauxSelection = TableauChanger.Tableau.Warehouse;
        }

        static void LoadGameObjectsFromResources(string resourcePath, GameObject static_geometry) {
            var prefabs_model = new List<GameObject>();
            var prefabs_studio = new List<GameObject>();

            foreach (var scriptable in Resources.LoadAll<ScriptableObject>(resourcePath)) {
                // ScriptableObjects are registered before the prefabs are instantiated, so prefab
                // Awake methods can already Get<T>() them.
                loaded_components[scriptable.GetType()] = scriptable;
                SerializeVRTools.RegisterPrefabs(scriptable);
            }

            foreach (var prefab in Resources.LoadAll<GameObject>(resourcePath)) {
                String prefabname = prefab.name;

                // ignore "editor-only" prefabs
                if (prefabname.StartsWith("EditorOnly_")) {
                    continue;
                }

                // Instantiate runs the prefab's Awake, so a Get<T>() made there only finds types
                // registered earlier in this loop or path.
                GameObject go = Instantiate(prefab);

                // reset the transform right away, before anything else uses it
                Model.SetNoTransform(go.transform);

                // get rid of the "Model_" and "Studio_" prefixes
                if (prefabname.StartsWith("Model_")) {
                    prefabs_model.Add(go);
                    // Cuts the 6 characters of "Model_", so a prefab named "Model_Grid" becomes
                    // "Grid".
                    prefabname = prefabname.Substring(6);
                }
                else if (prefabname.StartsWith("Studio_")) {
                    prefabs_studio.Add(go);
                    prefabname = prefabname.Substring(7);
                }
                go.name = prefabname;

                // only MonoBehaviours, not Scriptable stuff
                foreach (var mb in go.GetComponents<MonoBehaviour>()) {
                    if (mb != null)
                        loaded_components[mb.GetType()] = mb;
                }
                SerializeVRTools.RegisterPrefabs(go);
            }

            // find the Scene/Model and put the Model_ inside
            var model = prefabs_model.Count > 0 ? Get<Model>() : null;
            foreach (var x in prefabs_model)
                x.transform.SetParent(model.transform);

            // find the Scene/Studio and put the Studio_ inside
            Transform studio = static_geometry.transform.Find("Studio");
            foreach (var x in prefabs_studio)
                x.transform.SetParent(studio);
        }

        IEnumerator MoveDodecahedronInFrontAndLoadScene1() {
            GameObject go = FindObjectByName("dodecahedron");
            go.SetActive(false);
            yield return null;
            // Waits one frame and then 0.05 s while the object is hidden, before reading the
            // camera pose; it is placed 3 units ahead along the flattened gaze and 0.68 below eye
            // height.
            yield return new WaitForSeconds(0.05f);
            OVRCameraRig rig = GameObject.FindObjectOfType<OVRCameraRig>();
            Vector3 p = rig.centerEyeAnchor.forward;
            p.y = 0;
            go.transform.position = rig.centerEyeAnchor.position +
                                    p.normalized * 3.0f + 0.68f * Vector3.down;
            go.SetActive(true);
            yield return new WaitForSeconds(0.2f);
            SceneManager.LoadScene("Scene 1");
        }

        void Start() {
            if (resourcePaths == null || resourcePaths.Length == 0) {
                StartCoroutine(MoveDodecahedronInFrontAndLoadScene1());
            } else {
                var tempscene = SceneManager.GetSceneByName("Temporary");
                if (tempscene.IsValid()) {
                    // delete any stray game objects in the "Temporary" scene
                    foreach (var go in tempscene.GetRootGameObjects())
                        DestroyImmediate(go);
                }

                ToolBase.InitializeAfterLoading();

                // Hooks run only after ToolBase.InitializeAfterLoading, so they can depend on
                // everything loaded in Awake.
                foreach (var obj in loaded_components.Values)
                    if (obj is IResourceWithStart)
                        ((IResourceWithStart)obj).Start();

                // after the models folder is put in place
                TableauChanger.UpdateTableau(TableauChanger.Tableau.Warehouse);
            }
        }


        // ------------------------------------------------------------



        public static T Get<T>() where T:UnityEngine.Object
        {
            return Storage<T>.link;
        }

        /// <summary>
        /// The static constructor reads the registry once per T, so a later overwrite in the
        /// registry is not seen; asking for a type never registered makes the dictionary lookup
        /// throw inside the type initialiser.
        /// </summary>
        static class Storage<T> where T : UnityEngine.Object
        {
            internal static readonly T link;

            static Storage()
            {
                link = loaded_components[typeof(T)] as T;
            }
        }

        public static GameObject FindObjectByName(string name) {
            GameObject go = GameObject.Find(name);
            if (go == null)
                throw new Exception("FindObjectByName: not found: " + name);
            return go;
        }

        public static Coroutine StartCustomCoroutine(IEnumerator coroutine)
        {
            return Get<SceneLoader>().StartCoroutine(coroutine);
        }

        public static void StopCustomCoroutine(Coroutine coro)
        {
            Get<SceneLoader>().StopCoroutine(coro);
        }

        // One-shot events are for GUI actions sent from other threads.
        // Collect them and trigger them on the main thread, in regular Updates.

        static List<Action> oneshot_events = new List<Action>();

        public static void OneShotEvent(Action ev) {
            lock (oneshot_events) {
                oneshot_events.Add(ev);
            }
        }

        void Update() {
            Action[] to_call;
            lock (oneshot_events) {
                if (oneshot_events.Count == 0)
                    return;
                // The queue is copied and cleared under the lock, and the actions run outside it,
                // so an action may call OneShotEvent without blocking; such a new action runs on
                // the next Update.
                to_call = oneshot_events.ToArray();
                oneshot_events.Clear();
            }
            foreach (var x in to_call) {
                try {
                    x();
                }
                catch (Exception e) {
                    // One failing action is logged and the remaining ones in the batch still run.
                    Debug.LogException(e);
                }
            }
        }
    }
}
