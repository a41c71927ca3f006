using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    // The "tableau" is the scenery around the model: the warehouse (a room where the model stands
    // at table scale) or the outside (the model at full size on the ground).  Each TableauChanger
    // shows its game object only in the tableaux it selects.
    public class TableauChanger : MonoBehaviour
    {
        [Flags]
        public enum Tableau
        {
            Warehouse = 1,
            Outside = 2,
        }

        public Tableau tableauxSelection = Tableau.Warehouse;

        public static Tableau currentTableau { get; private set; } = Tableau.Warehouse;

        static readonly List<TableauChanger> all_changers = new List<TableauChanger>();

        void Awake()
        {
            all_changers.Add(this);
            Apply();
        }

        void OnDestroy()
        {
            all_changers.Remove(this);
        }

        void Apply()
        {
            gameObject.SetActive((tableauxSelection & currentTableau) != 0);
        }

        public static void UpdateTableau(Tableau tableau)
        {
            currentTableau = tableau;
            all_changers.RemoveAll(tc => !tc);
            foreach (var tc in all_changers.ToArray())
                tc.Apply();
            Model.SetShadowProjectionMode();
        }
    }
}
