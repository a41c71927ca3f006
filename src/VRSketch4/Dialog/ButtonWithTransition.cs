using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    // customized button which reports its state transitions,
    // to customize when *_selected images start to show.

    public class ButtonWithTransition : Button
    {
        /// <summary>
        /// Values must equal SelectionState's numbers, since the cast below is numeric.
        /// </summary>
        public enum TransitionState { Normal = 0, Highlighted = 1, Pressed = 2, Disabled = 4 };
        public delegate void StateTransition(TransitionState state);
        public StateTransition onStateTransition { get; set; }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // Base visuals are applied before listeners hear of the new state.
            base.DoStateTransition(state, instant);
            if (onStateTransition != null)
                onStateTransition((TransitionState)state);
        }
    }
}
