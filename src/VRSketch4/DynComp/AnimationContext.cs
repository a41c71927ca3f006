/*
 * Turns a clicked group's 'onclick' formula, and the formulas of nearby groups, into playable
 * animations. IsComplexAnimation builds an AnimationContext and runs ComputeAnimations. That
 * method compiles the onclick formula to collect animations, reads their starting states, finds
 * the cells that depend on the animated cells, and chains their compiled formulas into 'recompute'
 * in dependency order. ExtractAnimation turns a context and an action number into a time callback
 * that moves each animated cell between two sequence values and then runs 'recompute'.
 * DynComponents and CompilationContexts are created on demand and cached per context, so every
 * lookup of a group shares the same cells.
 */
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;

namespace VRSketch4.DynComp {
    public class AnimationContext {
        /// <summary>
        /// Group whose 'onclick' formula drives the animations; set once by the constructor.
        /// </summary>
        GroupGeometry central_ggeom;
        // group -> dynamic component
        Dictionary<GroupGeometry, DynComponent> dyn_comps; 
        // dynamic component -> evaluation context
        Dictionary<DynComponent, CompilationContext> ctxs; 
        // "onclick" animation
        List<CompilationContext.Animation> animations; 
        // action to recompute all variables after onclick on central geometry
        Action recompute;

        public AnimationContext(GroupGeometry ggeom) {
            central_ggeom = ggeom;
            dyn_comps = new Dictionary<GroupGeometry, DynComponent>();
            ctxs = new Dictionary<DynComponent, CompilationContext>();
        }

        /// <summary>
        /// Returns false if the onclick formula throws an AnimationError, after passing the message
        /// to 'report'. Otherwise it returns true only when at least one x/y/z/rotx/roty/rotz cell
        /// is affected.
        /// </summary>
        public bool ComputeAnimations(System.Action<string> report) {
            // parse all formulas and build a call-back graph ( 'recompute' ) and a rev_dependency graph ( 'cell_rev_dependencies' )
            var cc = GetCompilationContext(GetDynComp(central_ggeom));

            animations = new List<CompilationContext.Animation>();

            var onclick_formula = GetAttr(central_ggeom, "onclick");
            var source_descr = string.Format("component '{0}' in 'onclick' formula '{1}'",
                GetAttr(central_ggeom, "_name"), onclick_formula);
            Action fonclick;
            try {
                // Compile fills 'animations' as it compiles, then the result is run once; errors
                // from either step are caught below.
                fonclick = cc.Compile(onclick_formula, source_descr, animations);
                fonclick();
            } catch (Parser.AnimationError e) {
                report(e.ToString());
                return false;
            }
            foreach (var anim in animations) { // read initial state
                // Animation states are stored in attributes numbered from 1, so index 0 reads
                // "_onclick_state1".
                var state_attr = GetAttr(anim.cell.component.ggeom, "_onclick_state" + (anim.index+1));
                // TryParse writes 0 when it fails, so a missing or non-numeric state attribute
                // starts the animation at state 0.
                int.TryParse(state_attr, NumberStyles.Integer, CultureInfo.InvariantCulture, out anim.initial_state);
            }

            var onclick_cells = new HashSet<Cell>(animations.Select(anim => anim.cell));

            // keep only relevant stuff below this node
            var pending_cells = new HashSet<Cell>();
            // all formulas are parsed in these groups
            var all_parsed_groups = new HashSet<GroupGeometry>();
            // Cell -> list of Cells that depends on it (used when a Cell changes, e.g. after user onclick)
            var cell_rev_dependencies = new Dictionary<Cell, HashSet<Cell>>();
            // for all cells in pending, Cell -> its formula tree
            var cell_node = new Dictionary<Cell, Parser.Node>();
            // Worklist over the cells reached from the animated cells through reverse
            // dependencies; 'pending_cells' doubles as the visited set, so each cell is expanded
            // once even if dependencies form a cycle.
            var cells_todo = new Stack<Cell>(onclick_cells);
            while (cells_todo.Count > 0) {
                var n = cells_todo.Pop();
                if (!pending_cells.Add(n))
                    continue; // already done
                // Formulas of the cell's group, its parent, its siblings and its children are
                // parsed before the lookup below. This way, any formula in those groups that reads
                // n is already recorded as a dependent of n.
                foreach (var ggeom in EnumNeighbors(n.component.ggeom)) {
                    ParseFormulasInDynComp(ggeom);
                }
                HashSet<Cell> deps;
                if (cell_rev_dependencies.TryGetValue(n, out deps)) {
                    foreach (var u in deps) cells_todo.Push(u);
                }
            }

            // Reset so that RecomputeCell appends only callbacks built in this run.
            recompute = null;

            // which variables are animated?
            animated_geometry_cells = new List<Cell>();
            // Onclick cells get their values from the animation itself, so their own formulas are
            // dropped and never compiled into 'recompute'.
            foreach (var n in onclick_cells) cell_node.Remove(n);
            foreach (var n in pending_cells) {
                if (n.name=="x" || n.name=="rotx" || n.name=="y" || n.name=="roty" || n.name=="z" || n.name=="rotz") {
                    animated_geometry_cells.Add(n);
                    // Adds callbacks for this cell and, recursively, for every formula it reads
                    // that has not been compiled yet.
                    RecomputeCell(n);
                }
            }

            // The per-component variable maps are released here; the cells stay referenced by the
            // animations and by 'animated_geometry_cells'.
            foreach (var x in dyn_comps.Values) x.variables = null;

            return animated_geometry_cells.Count > 0;

            void ParseFormulasInDynComp(GroupGeometry ggeom) {
                // Each group is parsed only once per run, which also keeps cell_node.Add below
                // from ever seeing the same cell twice.
                if (!all_parsed_groups.Add(ggeom)) return;

                CompilationContext comp_cc = null;

                var dyncomp = GetDynComp(ggeom);
                foreach (var kv in dyncomp.variables) {
                    var name = kv.Key;
                    // A variable is formula-driven only if its group has a non-blank
                    // "_<name>_formula" attribute; plain numeric variables are left as constants.
                    if (TryGetAttrFormula(ggeom, name, out var formula)) {
                        if (comp_cc == null) comp_cc = GetCompilationContext(dyncomp);
                        var formula_descr = "component '" + dyncomp.name + "' in '" + name + "' formula '" + formula + "'";
                        var node = comp_cc.Parse(formula, formula_descr);
                        cell_node.Add(kv.Value, node);
                        // Records the reverse edge: every cell this formula reads gets this cell
                        // added as a dependent.
                        foreach (var cell2 in comp_cc.EnumDependencies(node)) {
                            if (!cell_rev_dependencies.TryGetValue(cell2, out var deps)) {
                                deps = new HashSet<Cell>();
                                cell_rev_dependencies.Add(cell2, deps);
                            }
                            deps.Add(kv.Value);
                        }
                    }
                }
            }

            void RecomputeCell(Cell n) {
                Parser.Node formula;
                // Also returns for cells already compiled, because compiled cells are removed from
                // 'cell_node'.
                if (!cell_node.TryGetValue(n, out formula)) return; // no formula in the component of n

                // Removing the cell before recursing means each cell is compiled once. A cycle
                // such as A reading B and B reading A also stops, because the second visit to A
                // finds nothing.
                cell_node.Remove(n);
                var cell_cc = GetCompilationContext(n.component);
                // Dependencies are compiled first, so their callbacks are appended to 'recompute'
                // earlier and have run by the time this cell's callback reads them.
                foreach (var cell2 in cell_cc.EnumDependencies(formula))
                    RecomputeCell(cell2); // depend on 'cell2'

                // recompute callback
                var fvalue = cell_cc.Compile(formula, null);
                recompute += () =>  {
                    try {
                        var val = fvalue();
                        // A NaN or infinite result is discarded and the cell keeps its previous
                        // value.
                        if (CheckFinite.IsFinite(val)) {
                            n.value = val;
                        }
                    } catch (Parser.AnimationError e) {
                        report(e.ToString());
                    }
                };
            }
        }

        public static bool GroupIsClickable(GroupDefinition gdef) {
            // A group is clickable if it has its own animation or a non-blank 'onclick' attribute.
            return gdef.animation != null || HasGotOnClick(gdef);
        }

        public static bool HasGotOnClick(GroupDefinition gdef) {
            var attrs = gdef.dyn_comp_attributes;
            string onclick;
            return attrs != null && attrs.TryGetValue("onclick", out onclick) &&
                !string.IsNullOrWhiteSpace(onclick);
        }
        
        internal static void DebugCompileAll() {
            DebugCompileAll(SceneLoader.Get<Model>().geometry.topggeom);
        }

        /// <summary>
        /// Walks the whole group tree depth-first and builds a context for every group with an
        /// onclick formula, logging any compile errors.
        /// </summary>
        internal static void DebugCompileAll(GroupGeometry ggeom) {
            IsComplexAnimation(ggeom, delegate (string s) {
                UnityEngine.Debug.LogError("DebugCompileAll: " +s);
            }, out var ctx);

            foreach (var child in ggeom.children)
                DebugCompileAll(child);
        }

        /// <returns>true if the animation needs the full animation context</returns>
        public static bool IsComplexAnimation(GroupGeometry anim_ggeom, System.Action<string> report, out AnimationContext ac) {
            // Without a non-blank onclick formula there is nothing to compile, so no context is
            // built.
            if (!HasGotOnClick(anim_ggeom.gdef)) {
                ac = null;
                return false;
            }

            ac = new AnimationContext(anim_ggeom);
            if (!ac.ComputeAnimations(report)) {
                ac = null; // inconsistent animation
                return false;
            }

            // With no built-in animation on the definition, the onclick formula is the only way to
            // animate, so the full context is needed.
            if (anim_ggeom.gdef.animation == null) return true;

            var animated_geometry_cells = ac.animated_geometry_cells;
            // Trivial means the formula moves exactly one position/rotation cell, and that cell
            // belongs to the clicked group itself.
            bool is_trivial = animated_geometry_cells.Count == 1 && animated_geometry_cells[0].component.ggeom == anim_ggeom;

            return !is_trivial;
        }

        public static void ExtractAnimation(AnimationContext animation_context, int action_number, out Action<double> activate_time, 
            out double end_time, 
            out List<Cell> animated_geometry_cells) {
            var anims = animation_context.animations;
            var recompute = animation_context.recompute;

            // Floor on the duration; it grows to the largest speed, which acts as the time at
            // which an animation reaches its target.
            end_time = 0.01f;
            foreach (var anim in anims) end_time = Math.Max(end_time, anim.speed);

            activate_time = null;
            foreach (var anim in anims) {
                // With a sequence of length 3, initial_state 1 and action_number 4, index is
                // (1+4)%3 = 2. So value1 = sequence[2], and value2 wraps to sequence[0].
                var index = (anim.initial_state + action_number) % anim.sequence.Length;
                var value1 = anim.sequence[index];
                index++;
                if (index == anim.sequence.Length) index = 0;
                var value2 = anim.sequence[index];

                // Ease percentages become factors from 0 to 1.
                var k_ease_in = anim.ease_in * 0.01;
                var k_ease_out = anim.ease_out * 0.01;

                var cell = anim.cell;

                // positions given in inches are converted to the component's length unit
                if (anim.force_inches && (cell.name=="x" || cell.name=="y" || cell.name=="z")) {
                    // With the default inch length unit, f is 1 and the values are unchanged.
                    var f = QCommand.INCH / cell.component.lengthunit;
                    value1 *= f;
                    value2 *= f;
                }

                if (anim.speed > 0) {
                    var inverse_speed = 1 / anim.speed;
                    // Example with ease_in 100 and ease_out 0, at a = 0.5: eased_in = sin(-pi/4)+1
                    // ≈ 0.293, so b = 0.5 + (0.293-0.5)*1*0.5 ≈ 0.396, which starts slower than
                    // linear. At a = 0 and a = 1, b is exactly 0 and 1 whatever the ease factors.
                    activate_time += t => {
                        var a = t * inverse_speed;
                        double value;
                        if (a < 1) {
                            const double c = Math.PI / 2;
                            var eased_in = Math.Sin((a - 1) * c) + 1;
                            var eased_out = Math.Sin(a * c);
                            var b = a + (eased_in - a) * k_ease_in * (1 - a) + (eased_out - a) * k_ease_out * a;
                            value = value1 + b * (value2 - value1);
                        } else {
                            value = value2;
                        }

                        cell.value = value;
                    };
                } else {
                    // A non-positive speed jumps straight to the target value whatever t is.
                    activate_time += t => {
                        cell.value = value2;
                    };
                }

            }

            // Appended last, so dependent formulas read the cell values this frame has just set.
            // With no animations and no recompute, activate_time stays null.
            if (recompute != null) activate_time += t => { recompute(); };

            animated_geometry_cells = animation_context.animated_geometry_cells;
        }

        // CompilationContext for a DynComponent, created once and cached.
        CompilationContext GetCompilationContext(DynComponent dyncomp) {
            // The two delegates give the CompilationContext a way to reach a component's parent
            // (null at the root) and its children. Each creates DynComponents lazily through this
            // context's cache.
            if (!ctxs.TryGetValue(dyncomp, out var cc)) {
                cc = new CompilationContext(dyncomp,
                    dc => {
                        if (dc.ggeom.parent == null) {
                            return null;
                        }
                        return GetDynComp(dc.ggeom.parent);
                    },
                    dc => EnumChildren(dc)
                );
                ctxs.Add(dyncomp, cc);
            }
            return cc;
        }

        public static string GetAttr(GroupGeometry ggeom, string key) {
            var attrs = ggeom.gdef.dyn_comp_attributes;
            if (attrs != null && attrs.TryGetValue(key, out var val))
                return val;
            // Missing attributes, or a group with no attribute map, read as the empty string.
            return "";
        }

        private static bool TryGetAttrFormula(GroupGeometry ggeom, string key, out string formula) {
            // For key "x", the formula is looked up in attribute "_x_formula".
            formula = GetAttr(ggeom, "_" + key + "_formula");
            return !string.IsNullOrWhiteSpace(formula);
        }

        // enum attributes from ggeom.gdef (in JSON) that have a name with no "_" prefix.
        private static IEnumerable<KeyValuePair<string, string>> EnumAttrs(GroupGeometry ggeom) {
            var dcattrs = ggeom.gdef.dyn_comp_attributes;
            if (dcattrs != null) {
                // Keys starting with "_" hold metadata such as "_name", "_lengthunits" and
                // formulas, and are not variables.
                foreach (var kv in dcattrs) if (!kv.Key.StartsWith("_")) yield return kv; // not special attributes
            }
        }

        // GroupDefinition with a position or rotation attribute that may be animated
        public static bool CanBeAnimated(GroupDefinition gdef) {
            var attrs = gdef.dyn_comp_attributes;
            if (attrs == null) return false;
            return attrs.ContainsKey("x") || attrs.ContainsKey("rotx") || 
                   attrs.ContainsKey("y") || attrs.ContainsKey("roty") || 
                   attrs.ContainsKey("z") || attrs.ContainsKey("rotz");
        }

        private DynComponent GetDynComp(GroupGeometry ggeom) {
            if (dyn_comps.TryGetValue(ggeom, out var dyncomp)) return dyncomp;

            var lengthunit = QCommand.INCH; // inches by default
            // The comparison ignores case; any other or missing value keeps inches.
            if (string.Compare(GetAttr(ggeom, "_lengthunits"), "CENTIMETERS", true) == 0)
                lengthunit = 0.01;

            dyncomp = new DynComponent {
                ggeom = ggeom,
                name = GetAttr(ggeom, "_name"),
                lengthunit = lengthunit
            };
            
            // numerical attributes -> variables
            foreach (var kv in EnumAttrs(ggeom)) {
                // Only attributes that parse as numbers in the invariant culture become variables;
                // other values are skipped.
                if (double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var val)) {
                    var normed = Parser.Normalize(kv.Key);
                    var cell = new Cell {
                        component = dyncomp,
                        name = normed,
                        value = val
                    };
                    // Two attributes that normalize to the same name share one slot, and the later
                    // one in enumeration order wins.
                    dyncomp.variables[normed] = cell;
                }
            }

            // Cached only after its variables are built, so later lookups for this group return
            // the same cells.
            dyn_comps.Add(ggeom, dyncomp);
            return dyncomp;
        }

        // ggeom, ggeom.parent, all siblings of ggeom, all children of ggeom
        IEnumerable<GroupGeometry> EnumNeighbors(GroupGeometry ggeom) {
            // Order: the group itself, then its parent, then its siblings, then its own children;
            // the root yields only itself and its children.
            yield return ggeom;
            if (ggeom.parent != null) {
                yield return ggeom.parent;
                foreach (var child in ggeom.parent.children)
                    if (child!=ggeom) yield return child;
            }
            foreach (var child in ggeom.children)
                yield return child;
        }

        // dynamic components of all children of dc
        IEnumerable<DynComponent> EnumChildren(DynComponent dc) {
            // Each child's DynComponent is created and cached on first request.
            foreach (var child in dc.ggeom.children)
                yield return GetDynComp(child);
        }

        // variables changed after onclick (i.e. x rotx y roty z rotz)
        List<Cell> animated_geometry_cells;
    }
}
