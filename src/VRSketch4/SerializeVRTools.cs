/*
 * Turns the local VR scene into a flat list of floats and applies such a list back as ghost
 * overlays, for both network updates and video files. At startup, the static registry walks
 * prefabs by reflection and indexes every Overlay it meets by overlay_id. GetPositionUpdate writes
 * the time, the model scale, optional geometry changes, the headset, ready controllers and tool
 * overlays, then packs the floats into bytes. SetRemotePosition reverses this: each record starts
 * with an id that names a registered prefab to clone into model_ghosts, or, if negative, a frozen
 * geometry to release. Both sides must agree on this record order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {
/* Serialization of VRSketch state, used in both networking and the .vrvideo file.
 * This includes serialization of Overlay instances.
 */
public class SerializeVRTools {
    public const float NETWORK_UPDATE_TIME = 0.05f;    // 20 network updates per second max

    /// <summary>
    /// Ghost copies of remote overlays, rebuilt on each SetRemotePosition and parented under the
    /// transform given to the constructor.
    /// </summary>
    OverlayList model_ghosts;


    /* Serialization of overlays */

    static HashSet<UnityEngine.Object> seen = new HashSet<UnityEngine.Object>();

    public static void RegisterPrefabs(GameObject go)
    {
        foreach (MonoBehaviour comp in go.transform.GetComponentsInChildren<MonoBehaviour>())
            WalkFields(comp);
    }

    public static void RegisterPrefabs(ScriptableObject sobj)
    {
        WalkFields(sobj);
    }

    /// <summary>
    /// Follows public fields of type GameObject, MonoBehaviour or ScriptableObject subclasses, and
    /// arrays of the latter two, recursing into each non-null value. GameObject[] fields are only
    /// reported, not followed.
    /// </summary>
    static void WalkFields(UnityEngine.Object comp)
    {
        if (comp == null) {
            Debug.LogError("null in WalkFields! MonoBehaviour may be missing its script");
            return;
        }
        if (!seen.Add(comp))
            return;

        if (comp is Overlay)
            RegisterPrefabOverlay((Overlay)comp);

        Type type = comp.GetType();
        foreach (FieldInfo f in type.GetFields()) {
            Type ftype = f.FieldType;
            if (ftype == typeof(GameObject)) {
                object go = f.GetValue(comp);
                if (go != null)
                    RegisterPrefabs((GameObject)go);
            }
            else if (ftype.IsSubclassOf(typeof(MonoBehaviour)) || ftype.IsSubclassOf(typeof(ScriptableObject))) {
                object field_o = f.GetValue(comp);
                if (field_o != null)
                    WalkFields((UnityEngine.Object)field_o);
            }
            else if (ftype.IsArray) {
                if (ftype.GetElementType() == typeof(GameObject))
                    Debug.LogError("FIXME GameObject[] field found on " + comp.name);
                else if (ftype.GetElementType().IsSubclassOf(typeof(MonoBehaviour)) || ftype.GetElementType().IsSubclassOf(typeof(ScriptableObject))) {
                    var obj_array = (System.Array)f.GetValue(comp);
                    if (obj_array != null) {
                        foreach (object field_o in obj_array)
                            if (field_o != null)
                                WalkFields((UnityEngine.Object)field_o);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Keyed by overlay_id, which is the id written at the start of each serialized overlay record.
    /// </summary>
    static Dictionary<int, Overlay> prefabs_overlays = new Dictionary<int, Overlay>();

    public static void RegisterPrefabOverlay(Overlay ov)
    {
        // Id 0 is reported but still registered.
        if (ov.overlay_id == 0)
            Debug.LogError("null overlay_id: " + ov.gameObject.name);
        if (prefabs_overlays.ContainsKey(ov.overlay_id))
            Debug.LogError("duplicate overlay_id " + ov.overlay_id + ": " + ov.gameObject.name + " and "
                           + prefabs_overlays[ov.overlay_id].gameObject.name);
        // On a duplicate id the later overlay replaces the earlier one in the table.
        prefabs_overlays[ov.overlay_id] = ov;
    }


    public static bool TryGetPrefabOverlay(int overlay_id, out Overlay ov)
    {
        return prefabs_overlays.TryGetValue(overlay_id, out ov);
    }


    /* Serialization of Model, NetworkConn, etc. */

    internal class PastOverlaysW
    {
        internal Dictionary<object, int> past = new Dictionary<object, int>();
        internal int next_negative_id = -1;
    }

    List<float> pos_update = new List<float>();
    Dictionary<object, int> seen_o_geoms = new Dictionary<object,int>();
    List<O_Geometry> new_geometries = new List<O_Geometry>();

    internal SerializeVRTools(Transform parent=null)
    {
        model_ghosts = new OverlayList("Ghosts", parent);
    }

    internal void ShutDown()
    {
        model_ghosts.Destroy();
    }


    /// <summary>
    /// With geometry_opt, only changes since the previous call are sent. Example: past {A:-1,
    /// B:-2}, scene holds A and C; B is gone so -2 is written, past becomes {A:-1}, then C is
    /// written with id -3 and past becomes {A:-1, C:-3}.
    /// </summary>
    internal byte[] GetPositionUpdate(PastOverlaysW geometry_opt = null)
    {
        Model model = SceneLoader.Get<Model>();
        Transform model_transform = model.transform;
        pos_update.Clear();
        var ser = new Serialization(pos_update);
        // Readers take these two leading floats positionally: the first as a timestamp, the second
        // as the scale.
        ser.Add(Time.time);
        ser.Add(model_transform.localScale.y);

        if (geometry_opt != null) {
            seen_o_geoms.Clear();
            new_geometries.Clear();
            foreach (var ls in model.geometry.large_sketches) {
                foreach (var i in ls.GetComponentsInChildren<O_Geometry>()) {
                    object tag = i.UniqueTag();
                    int id;
                    if (geometry_opt.past.TryGetValue(tag, out id))
                        seen_o_geoms.Add(tag, id);
                    else
                        new_geometries.Add(i);
                }
            }
            // Bare negative ids of geometries no longer in the scene; the reader unfreezes these.
            foreach (KeyValuePair<object, int> p in geometry_opt.past)
                if (!seen_o_geoms.ContainsKey(p.Key))
                    ser.Add(p.Value);
            // Swapping makes the still-present entries the new past and reuses the old dictionary
            // as scratch, so no dictionary is allocated per call.
            Dictionary<object, int> tmp = seen_o_geoms;
            seen_o_geoms = geometry_opt.past;
            geometry_opt.past = tmp;
            seen_o_geoms.Clear();

            if (new_geometries.Count > 0) {
                foreach (var i in new_geometries) {
                    object tag = i.UniqueTag();
                    int id = geometry_opt.next_negative_id--;
                    geometry_opt.past.Add(tag, id);
                    // The reader expects this overlay record followed by its id, which it passes
                    // to FreezeMostRecentOverlay.
                    i.SerializeOverlayWithId(ser);
                    ser.Add(id);
                }
                new_geometries.Clear();
            }
        }

        NetworkConn nconn = SceneLoader.Get<NetworkConn>();
        ser.Add(nconn.ghostHeadset.overlay_id);
        Overlay.SerializeOverlayAt(Baroque.GetHeadTransform(), ser);
        foreach (Controller glove in Baroque.GetControllers())
        {
            if (glove.isReady)
            {
                ser.Add(nconn.ghostController.overlay_id);
                Overlay.SerializeOverlayAt(glove.transform, ser);
            }
        }

        ToolBase.SerializeOverlays(ser);
        ToolBase.SerializeSelectionOverlays(ser);
        {
            ToolSelectionUI toolselection_ui = SceneLoader.Get<ToolSelectionUI>();
            toolselection_ui.SerializeOverlays(ser);
        }

        // Four bytes per float; Buffer.BlockCopy keeps the platform byte order.
        byte[] data = new byte[pos_update.Count * 4];
        Buffer.BlockCopy(pos_update.ToArray(), 0, data, 0, data.Length);
        return data;
    }


    internal float SetRemotePosition(byte[] rawdata)
    {
        float[] data = new float[rawdata.Length / 4];
        Buffer.BlockCopy(rawdata, 0, data, 0, data.Length * 4);

        var deser = new Deserialization(data);
        // The timestamp is skipped here; VideoReader reads it separately for scheduling.
        deser.NextFloat();
        float scale = deser.NextFloat();
        // Overlay scales are divided by the sender's model scale; for example, a prefab scale of 1
        // and a sender scale of 2 give a ghost at 0.5.
        float inv_scale = 1f / scale;

        model_ghosts.Start();
        while (deser.HasMoreData())
        {
            float f_id = deser.NextFloat();
            // Ids travel as floats and are truncated to int here.
            int overlay_id = (int)f_id;
            if (overlay_id >= 0)
            {
                Overlay prefab_overlay;
                if (!prefabs_overlays.TryGetValue(overlay_id, out prefab_overlay))
                {
                    Debug.LogError("Overlay not found: " + f_id);
                    // An unregistered id ends decoding at once and reports scale 1, leaving the
                    // rest of the frame unread.
                    return 1.0f;
                }
                Vector3 scales = prefab_overlay.transform.localScale;
                Overlay ov = model_ghosts.NextOverlay<Overlay>(prefab_overlay);
                ov.DeserializeOverlay(deser, scales * inv_scale);
                if (ov is O_Geometry)
                    model_ghosts.FreezeMostRecentOverlay(ov, deser.NextInt());
            }
            else
            {
                model_ghosts.UnfreezeOverlay(overlay_id);
            }
        }
        model_ghosts.Done();
        return scale;
    }
}
}
