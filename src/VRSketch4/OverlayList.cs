using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace VRSketch4
{
    /* The overlays drawn by one user of overlays (the tools, the selection, another player...), under
     * one GameObject, by default a child of the Model.  Each frame: Start(), then NextOverlay() for each
     * thing to draw, then Done().  NextOverlay() reuses an overlay of the previous frame made from the
     * same prefab; Done() destroys those that were not drawn again.  A frozen overlay stays until
     * UnfreezeOverlay().
     */
    public class OverlayList
    {
        readonly GameObject parent;
        readonly List<Overlay> overlays = new List<Overlay>();
        readonly List<Overlay> prefabs = new List<Overlay>();     // the prefab of each overlay
        readonly Dictionary<int, Overlay> frozen = new Dictionary<int, Overlay>();
        int count;      // the overlays drawn since Start() are the first 'count'

        public OverlayList(string name, Transform parent = null)
        {
            this.parent = new GameObject(name);
            this.parent.transform.SetParent(parent != null ? parent : SceneLoader.Get<Model>().transform, false);
        }

        public GameObject GetParent()
        {
            return parent;
        }

        public void Start()
        {
            count = 0;
        }

        public T NextOverlay<T>(T prefab) where T : Overlay
        {
            int i = prefabs.IndexOf(prefab, count);
            if (i >= 0 && !overlays[i])
            {
                overlays.RemoveAt(i);       // destroyed by someone else
                prefabs.RemoveAt(i);
                i = -1;
            }
            T ov;
            if (i < 0)
            {
                ov = Object.Instantiate(prefab, parent.transform);
                overlays.Insert(count, ov);
                prefabs.Insert(count, prefab);
            }
            else
            {
                ov = (T)overlays[i];
                overlays[i] = overlays[count];
                prefabs[i] = prefabs[count];
                overlays[count] = ov;
                prefabs[count] = prefab;
                Transform tr = ov.transform, ptr = prefab.transform;
                tr.localPosition = ptr.localPosition;
                tr.localRotation = ptr.localRotation;
                tr.localScale = ptr.localScale;
            }
            if (!ov.gameObject.activeSelf)
                ov.gameObject.SetActive(true);
            count++;
            return ov;
        }

        public void Done()
        {
            for (int i = count; i < overlays.Count; i++)
                if (overlays[i])
                    Object.Destroy(overlays[i].gameObject);
            overlays.RemoveRange(count, overlays.Count - count);
            prefabs.RemoveRange(count, prefabs.Count - count);
        }

        // the overlays shown now, or drawn since Start() (not the frozen ones)
        public IEnumerable<Overlay> EnumCurrentOverlays()
        {
            return overlays.Where(ov => ov).ToArray();
        }

        public IEnumerable<Overlay> EnumActiveOverlays()
        {
            return overlays.Concat(frozen.Values).Where(ov => ov && ov.enabled && ov.gameObject.activeSelf).ToArray();
        }

        public void CancelCurrentOverlays()
        {
            foreach (var ov in overlays)
                if (ov)
                    Object.Destroy(ov.gameObject);
            overlays.Clear();
            prefabs.Clear();
            count = 0;
        }

        // 'ov', just returned by NextOverlay(), stays shown across frames until UnfreezeOverlay(id)
        public void FreezeMostRecentOverlay(Overlay ov, int id)
        {
            int i = overlays.IndexOf(ov);
            if (i >= 0)
            {
                overlays.RemoveAt(i);
                prefabs.RemoveAt(i);
                if (i < count)
                    count--;
            }
            UnfreezeOverlay(id);
            frozen[id] = ov;
        }

        public void UnfreezeOverlay(int id)
        {
            if (frozen.TryGetValue(id, out var ov))
            {
                frozen.Remove(id);
                if (ov)
                    Object.Destroy(ov.gameObject);
            }
        }

        // the overlays shown now, for the other players; those without an id cannot be shown there
        public void SerializeOverlays(ISerialization ser)
        {
            foreach (var ov in overlays)
                if (ov && ov.overlay_id != 0 && ov.gameObject.activeInHierarchy)
                    ov.SerializeOverlayWithId(ser);
        }

        public void Destroy()
        {
            Object.Destroy(parent);
            overlays.Clear();
            prefabs.Clear();
            frozen.Clear();
        }
    }
}
