using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace VRSketch4.Dialog {
    public abstract class PageDlg : PopulationDlg {
        /* Abstract class for panels that are scrolling pages, single or multiple */

        public string pageName;
        public bool pageActive;

        public abstract void PreparePanel();

        /// <summary>
        /// Pages open their popups in front of the page itself.
        /// </summary>
        protected override Transform InFrontOf() {
            return transform;
        }
    }
}
