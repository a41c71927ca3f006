/*
 * Turns the formula strings of a DynComponent into delegates that are evaluated later. Parse
 * builds a Node tree, turning a syntax error into an Error node. Compile(Node) wraps the result of
 * CompileNode as a Func<double>, and Compile(string, …) turns an 'onclick' formula into one Action
 * and fills a list of Animation records. CompileNode recurses over the tree and yields
 * Func<object>, each returning a boxed double or a string, and ToNumber/ToText convert between
 * them. Component and cell names are resolved once at compile time through FindCell/FindComponent
 * and the two delegates, while cell values are read on each evaluation. Errors are tagged with
 * their formula's description through In(descr).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AnimationError = VRSketch4.DynComp.Parser.AnimationError;
using Kind = VRSketch4.DynComp.Parser.Kind;
using Node = VRSketch4.DynComp.Parser.Node;

namespace VRSketch4.DynComp {
    // Compiles the formulas of one DynComponent into delegates. The two functions give the parent of
    // a component (null for none) and its children, for references like "Parent!LenX" or "Door!RotZ".
    // Values are doubles or strings; truth is a non-zero number.
    public class CompilationContext {
        /// <summary>
        /// Filled by CompileStatement. Its 'sequence' is only written when the Action returned by
        /// Compile(string, …) runs, and holds zeros until then.
        /// </summary>
        public class Animation {
            public Cell cell;                  // the animated attribute
            public double[] sequence;          // its states, one step further at each click
            public double speed;               // seconds from a state to the next; 0 sets at once
            public double ease_in, ease_out;   // percents
            public int index;                  // statement in 'onclick': its state is in '_onclick_state<index+1>'
            public int initial_state;
            public bool force_inches;          // states of x, y, z are in inches, whatever the component's unit
        }

        const double INCH = 0.0254;
        const double DEG = Math.PI / 180;   // trigonometry is in degrees
        /// <summary>
        /// As the maximum in CheckArgs, this means no limit, and the error message reads "at least
        /// &lt;min&gt;".
        /// </summary>
        const int MANY = int.MaxValue;

        /// <summary>
        /// Used only for bare names that are not a cell of this component, so an attribute named
        /// "pi" hides this entry.
        /// </summary>
        static readonly Dictionary<string, double> constants = new Dictionary<string, double> {
            { "true", 1 }, { "false", 0 }, { "pi", Math.PI },
        };

        /// <summary>
        /// Each name maps to its allowed argument count and a function over the already evaluated
        /// numbers. Trigonometry uses degrees, so sin(90) = 1. MOD follows floor: mod(-1, 3) = -1 -
        /// 3·floor(-1/3) = 2. PI(), TRUE() and FALSE() take no arguments.
        /// </summary>
        static readonly Dictionary<string, (int min, int max, Func<double[], double> f)> functions =
            new Dictionary<string, (int min, int max, Func<double[], double> f)> {
            { "abs", (1, 1, a => Math.Abs(a[0])) },
            { "sqrt", (1, 1, a => Math.Sqrt(a[0])) },
            { "sin", (1, 1, a => Math.Sin(a[0] * DEG)) },
            { "cos", (1, 1, a => Math.Cos(a[0] * DEG)) },
            { "tan", (1, 1, a => Math.Tan(a[0] * DEG)) },
            { "asin", (1, 1, a => Math.Asin(a[0]) / DEG) },
            { "acos", (1, 1, a => Math.Acos(a[0]) / DEG) },
            { "atan", (1, 1, a => Math.Atan(a[0]) / DEG) },
            { "degrees", (1, 1, a => a[0] / DEG) },
            { "radians", (1, 1, a => a[0] * DEG) },
            { "exp", (1, 1, a => Math.Exp(a[0])) },
            { "ln", (1, 1, a => Math.Log(a[0])) },
            { "log10", (1, 1, a => Math.Log10(a[0])) },
            { "power", (2, 2, a => Math.Pow(a[0], a[1])) },
            { "int", (1, 1, a => Math.Floor(a[0])) },
            { "round", (1, 2, a => Round(a[0], a.Length > 1 ? (int)a[1] : 0)) },
            { "floor", (1, 2, a => Step(a, Math.Floor)) },
            { "ceiling", (1, 2, a => Step(a, Math.Ceiling)) },
            { "mod", (2, 2, a => a[0] - a[1] * Math.Floor(a[0] / a[1])) },
            { "sign", (1, 1, a => Math.Sign(a[0])) },
            { "min", (1, MANY, a => a.Min()) },
            { "smallest", (1, MANY, a => a.Min()) },
            { "max", (1, MANY, a => a.Max()) },
            { "largest", (1, MANY, a => a.Max()) },
            { "sum", (1, MANY, a => a.Sum()) },
            { "average", (1, MANY, a => a.Average()) },
            { "not", (1, 1, a => a[0] == 0 ? 1 : 0) },
            { "pi", (0, 0, a => Math.PI) },
            { "true", (0, 0, a => 1) },
            { "false", (0, 0, a => 0) },
        };

        readonly DynComponent dyncomp;
        readonly Func<DynComponent, DynComponent> get_parent;
        readonly Func<DynComponent, IEnumerable<DynComponent>> get_children;

        public CompilationContext(DynComponent dyncomp, Func<DynComponent, DynComponent> get_parent,
                                  Func<DynComponent, IEnumerable<DynComponent>> get_children) {
            this.dyncomp = dyncomp;
            this.get_parent = get_parent;
            this.get_children = get_children;
        }

        // a syntax error gives an Error node, which throws once its formula is compiled and evaluated
        public Node Parse(string formula, string descr) {
            // On a syntax error the Error node keeps the references that ScanRefs finds, so
            // EnumDependencies still reports them.
            Node node;
            try {
                node = Parser.ParseFormula(formula);
            } catch (AnimationError e) {
                node = new Node { kind = Kind.Error, error = e.In(descr), args = Parser.ScanRefs(formula) };
            }
            node.source_descr = descr;
            return node;
        }

        // the existing cells that the formula reads
        public IEnumerable<Cell> EnumDependencies(Node node) {
            // References to a missing component or attribute are skipped.
            foreach (var r in node.EnumRefs()) {
                var cell = FindCell(r, out _);
                if (cell != null) yield return cell;
            }
        }

        // the value of a formula, in the component's length unit; errors are thrown as AnimationError
        // by the returned function, not here
        public Func<double> Compile(Node node, string descr) {
            // A null descr falls back to the description given to Parse.
            descr = descr ?? node.source_descr;
            Func<object> f;
            try {
                // Compile-time errors such as an unknown function or a wrong argument count become
                // a function that throws them. A text result is converted by ToNumber: blank text
                // gives 0, and other non-numeric text throws.
                f = CompileNode(node, dyncomp.lengthunit);
            } catch (AnimationError e) {
                var located = e.In(descr);
                return () => throw located;
            }
            return () => {
                try {
                    return ToNumber(f());
                } catch (AnimationError e) {
                    throw e.In(descr);
                }
            };
        }

        // the 'onclick' formula: adds an Animation for each ANIMATE.../SET statement and returns the
        // action that computes their states; errors throw AnimationError, here or from the action
        public Action Compile(string formula, string descr, List<Animation> animations) {
            // Statements are chained into one multicast delegate. REDRAW yields null, which adds
            // nothing, so a formula with only REDRAW ends with run still null.
            Action run = null;
            try {
                var statements = Parser.ParseStatements(formula);
                for (int i = 0; i < statements.Length; i++)
                    run += CompileStatement(statements[i], i, animations);
            } catch (AnimationError e) {
                throw e.In(descr);
            }
            if (run == null) throw new AnimationError("'onclick' animates nothing", descr);
            return () => {
                try {
                    run();
                } catch (AnimationError e) {
                    throw e.In(descr);
                }
            };
        }

        Action CompileStatement(Node st, int index, List<Animation> animations) {
            if (st.kind != Kind.Call)
                throw new AnimationError("'onclick' expects functions such as ANIMATE(X, 0, 10)");
            // The upper-case name is only for messages. The switch matches st.name as it is.
            var fname = st.name.ToUpperInvariant();
            int first_state = 1;
            double speed = 0;
            switch (st.name) {
                case "animate": speed = 0.5; break;
                case "animateslow": speed = 2; break;
                // For ANIMATECUSTOM, arguments 1 to 3 are seconds, ease in and ease out, and the
                // states start at argument 4. For the other functions the states start at argument
                // 1.
                case "animatecustom": first_state = 4; break;   // (attribute, seconds, ease in, ease out, states...)
                case "set": break;
                case "redraw": return null;   // the VR view redraws by itself
                default: throw new AnimationError(fname + "() is not supported in VR");
            }
            // At least one state is needed: ANIMATE(X) has 1 argument, which is not more than
            // first_state = 1, so it throws.
            if (st.args.Length <= first_state)
                throw new AnimationError(fname + "() needs an attribute and its states");

            var target = st.args[0];
            // A text target is parsed as a formula, so "x" becomes the reference x.
            if (target.kind == Kind.Text) target = Parser.ParseFormula(target.text);   // ANIMATE("x", ...)
            if (target.kind != Kind.Ref)
                throw new AnimationError(fname + "() needs an attribute name first");
            var cell = FindCell(target, out var comp);
            if (cell == null) {
                if (comp == null) throw new AnimationError("no component '" + target.component + "'");
                // an attribute that is not set yet starts at 0
                cell = new Cell { component = comp, name = target.name };
                if (comp.variables == null) comp.variables = new Dictionary<string, Cell>();
                comp.variables[target.name] = cell;
            }

            // as in SketchUp, numbers in 'onclick' are inches; states computed from cells are
            // in this component's unit and converted to the cell's unit here
            int n = st.args.Length - first_state;
            // The unit is forced to inches when no state reads a cell. A plain 10 then stays 10,
            // and 10cm becomes 10·0.01/0.0254 ≈ 3.94, assuming the literal's unit is 0.01 meters.
            bool force_inches = !st.args.Skip(first_state).Any(a => a.EnumRefs().Any());
            double unit = force_inches ? INCH : dyncomp.lengthunit;
            double factor = 1;
            // Only x, y and z are rescaled, and only when the states come from cells. For example,
            // if this component's unit is 1 and the target component's unit is 0.0254, factor ≈
            // 39.37, so a state of 1 is stored as 39.37.
            if (!force_inches && (cell.name == "x" || cell.name == "y" || cell.name == "z"))
                factor = dyncomp.lengthunit / cell.component.lengthunit;
            var states = st.args.Skip(first_state).Select(a => CompileNode(a, unit)).ToArray();
            // This list is empty except for ANIMATECUSTOM, where Take(3) yields the seconds and
            // the two eases.
            var custom = st.args.Skip(1).Take(first_state - 1).Select(a => CompileNode(a, unit)).ToArray();

            var anim = new Animation {
                cell = cell, index = index, speed = speed, force_inches = force_inches, sequence = new double[n],
            };
            // The record is added at compile time, so its index and cell are known before the
            // action first runs.
            animations.Add(anim);
            return () => {
                // Only ANIMATECUSTOM has three custom delegates. The eases are clamped to 0..100,
                // while the speed is taken as computed.
                if (custom.Length == 3) {
                    anim.speed = ToNumber(custom[0]());
                    anim.ease_in = Math.Max(0, Math.Min(100, ToNumber(custom[1]())));
                    anim.ease_out = Math.Max(0, Math.Min(100, ToNumber(custom[2]())));
                }
                for (int i = 0; i < n; i++)
                    anim.sequence[i] = ToNumber(states[i]()) * factor;
            };
        }

        // 'unit': meters per unit of the result, for literals like 10cm
        Func<object> CompileNode(Node n, double unit) {
            switch (n.kind) {
                case Kind.Number: {
                    // A number without a unit is kept as written. A number with a unit is
                    // converted into 'unit', and the value is boxed once, outside the closure.
                    object value = n.unit == 0 ? n.number : n.number * n.unit / unit;
                    return () => value;
                }
                case Kind.Text: {
                    object text = n.text;
                    return () => text;
                }
                case Kind.Ref:
                    return CompileRef(n);
                case Kind.Unary: {
                    var a = CompileNode(n.args[0], unit);
                    // The only unary operator is negation.
                    return () => -ToNumber(a());
                }
                case Kind.Binary:
                    return CompileBinary(n.name, CompileNode(n.args[0], unit), CompileNode(n.args[1], unit));
                case Kind.Call:
                    return CompileCall(n, unit);
                default:
                    // An Error node throws its parse error here, at compile time, where Compile
                    // catches it.
                    throw n.error ?? new AnimationError("bad formula");
            }
        }

        Func<object> CompileRef(Node n) {
            var cell = FindCell(n, out var comp);
            // The cell is found once, but its value is read on each call, so later changes to the
            // value are seen without recompiling. A cell created after this point is not found.
            if (cell != null) return () => cell.value;
            // Constants apply only to names without a component prefix.
            if (n.component == null && constants.TryGetValue(n.name, out var k)) {
                object value = k;
                return () => value;
            }
            // thrown only if evaluated: "IF(a<b, 1, Missing)" is fine when a<b
            var error = comp == null
                ? new AnimationError("no component '" + n.component + "' for '" + n.component + "!" + n.name + "'")
                : new AnimationError("unknown attribute '" + n.name + "'" +
                                     (n.component == null ? "" : " in component '" + n.component + "'"));
            return () => throw error;
        }

        static Func<object> CompileBinary(string op, Func<object> a, Func<object> b) {
            switch (op) {
                case "+": return () => ToNumber(a()) + ToNumber(b());
                case "-": return () => ToNumber(a()) - ToNumber(b());
                case "*": return () => ToNumber(a()) * ToNumber(b());
                case "/": return () => ToNumber(a()) / ToNumber(b());   // x/0 is not finite: not stored by the caller
                case "^": return () => Math.Pow(ToNumber(a()), ToNumber(b()));
                // "&" joins texts, with numbers formatted in invariant culture: 2 & "cm" gives
                // "2cm".
                case "&": return () => ToText(a()) + ToText(b());
                default: return () => Compare(op, a(), b()) ? 1.0 : 0.0;
            }
        }

        Func<object> CompileCall(Node n, double unit) {
            var args = n.args.Select(a => CompileNode(a, unit)).ToArray();
            switch (n.name) {
                case "if":   // only the chosen branch is evaluated
                    CheckArgs(n, 2, 3);
                    // With two arguments, a false condition gives 0.
                    return () => ToNumber(args[0]()) != 0 ? args[1]() : (args.Length > 2 ? args[2]() : 0.0);
                case "choose":
                    CheckArgs(n, 2, MANY);
                    return () => {
                        // The index is 1-based and truncated: CHOOSE(2.7, a, b) picks args[2],
                        // which is b. An index of 0 or one past the last argument throws.
                        var i = (int)ToNumber(args[0]());
                        if (i < 1 || i >= args.Length) throw new AnimationError("CHOOSE(" + i + ", ...) is out of range");
                        return args[i]();
                    };
                case "and":
                    CheckArgs(n, 1, MANY);
                    // All and Any stop at the first argument that decides the result, so the later
                    // arguments are not evaluated.
                    return () => args.All(a => ToNumber(a()) != 0) ? 1.0 : 0.0;
                case "or":
                    CheckArgs(n, 1, MANY);
                    return () => args.Any(a => ToNumber(a()) != 0) ? 1.0 : 0.0;
                // No argument check here: CONCATENATE() gives an empty text.
                case "concatenate":
                    return () => string.Concat(args.Select(a => ToText(a())));
            }
            if (!functions.TryGetValue(n.name, out var fn))
                throw new AnimationError("unknown function " + n.name.ToUpperInvariant() + "()");
            CheckArgs(n, fn.min, fn.max);
            // Every argument is evaluated and converted to a number before the function is called.
            return () => fn.f(args.Select(a => ToNumber(a())).ToArray());
        }

        static void CheckArgs(Node n, int min, int max) {
            if (n.args.Length >= min && n.args.Length <= max) return;
            // For example: "ROUND() takes 1 to 2 arguments, not 3".
            var expected = min == max ? min.ToString() : max == MANY ? "at least " + min : min + " to " + max;
            throw new AnimationError(n.name.ToUpperInvariant() + "() takes " + expected + " arguments, not " + n.args.Length);
        }

        /// <summary>
        /// comp is set even when the cell is missing, so callers can tell a missing component (comp
        /// null) from a missing attribute.
        /// </summary>
        Cell FindCell(Node r, out DynComponent comp) {
            comp = FindComponent(r.component);
            if (comp == null || comp.variables == null) return null;
            comp.variables.TryGetValue(r.name, out var cell);
            return cell;
        }

        // "parent", else a child, else a sibling by its name
        DynComponent FindComponent(string name) {
            // A reference without a component prefix means this component. Otherwise "parent" is
            // checked first, then children before siblings, and the first match wins.
            if (name == null) return dyncomp;
            var parent = get_parent(dyncomp);
            if (name == "parent") return parent;
            foreach (var child in get_children(dyncomp))
                if (Parser.Normalize(child.name ?? "") == name) return child;
            if (parent != null) {
                foreach (var sibling in get_children(parent))
                    if (sibling != dyncomp && Parser.Normalize(sibling.name ?? "") == name) return sibling;
            }
            return null;
        }

        static bool Compare(string op, object x, object y) {
            int c;
            if (TryNumber(x, out var dx) && TryNumber(y, out var dy)) {
                // equal up to rounding, as lengths go through unit conversions
                c = Math.Abs(dx - dy) <= 1e-9 * Math.Max(1, Math.Abs(dx) + Math.Abs(dy)) ? 0 : dx.CompareTo(dy);
            } else {
                // When either side is not numeric, both sides are compared as text, ignoring case.
                // A numeric text like "10" still compares as a number.
                c = string.Compare(ToText(x), ToText(y), StringComparison.OrdinalIgnoreCase);
            }
            switch (op) {
                case "=": return c == 0;
                case "<>": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                default: return c >= 0;
            }
        }

        static bool TryNumber(object v, out double d) {
            if (v is double x) {
                d = x;
                return true;
            }
            // Text is parsed in invariant culture with exponents allowed, so "1.5e3" is 1500.
            return double.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        static double ToNumber(object v) {
            if (TryNumber(v, out var d)) return d;
            // Blank or whitespace text counts as 0.
            if (string.IsNullOrWhiteSpace((string)v)) return 0;
            throw new AnimationError("'" + v + "' is not a number");
        }

        static string ToText(object v) {
            return v is double d ? d.ToString(CultureInfo.InvariantCulture) : (string)v;
        }

        static double Round(double x, int digits) {
            var p = Math.Pow(10, digits);
            // Midpoints round away from zero: ROUND(2.5) = 3. Negative digits also work:
            // ROUND(1234, -2) computes 12.34, rounds it to 12 and gives 1200.
            return Math.Round(x * p, MidpointRounding.AwayFromZero) / p;
        }

        // FLOOR(x, step), CEILING(x, step): to a multiple of step, 1 by default
        static double Step(double[] a, Func<double, double> round) {
            var step = a.Length > 1 ? a[1] : 1;
            // For example, FLOOR(7, 3) = floor(2.33)·3 = 6. A step of 0 gives 0 instead of
            // dividing by zero.
            return step == 0 ? 0 : round(a[0] / step) * step;
        }
    }
}
