/*
 * Recursive-descent parser over the string src with a cursor pos: each precedence level is a
 * method that calls the next higher level and loops over its own operators, building
 * left-associative Binary nodes. Accept and AtEnd skip whitespace before looking, so tokens may be
 * separated by any spaces. ParseFormula and ParseStatements must consume the whole input and throw
 * AnimationError without a location otherwise; ScanRefs is a separate tolerant scan that never
 * throws on syntax and only collects reference-like names. Identifiers are normalized, so later
 * lookups are case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VRSketch4.DynComp {
    // Parses the formula language of SketchUp's Dynamic Components into Node trees:
    //   =LenX*2    IF(a>b, 1, 2)    Parent!LenX    10cm    "text" & Name
    // and the 'onclick' statements, separated by ';':  ANIMATE(X, 0, 10); SET(Door!RotZ, 0, 90)
    public class Parser {
        public class AnimationError : Exception {
            public readonly string source_descr;   // e.g. "component 'Door' in 'x' formula 'LenX*2'"

            public AnimationError(string message, string source_descr = null) : base(message) {
                this.source_descr = source_descr;
            }

            // the same error, located in 'descr' if it was not located yet
            public AnimationError In(string descr) {
                // Keeps the innermost location: once an error is located, outer In calls return it
                // unchanged.
                if (source_descr != null || descr == null) return this;
                return new AnimationError(Message, descr);
            }

            public override string ToString() {
                if (source_descr == null) return Message;
                return Message + "\n(" + source_descr + ")";
            }
        }

        public enum Kind { Number, Text, Ref, Call, Unary, Binary, Error }

        public class Node {
            public Kind kind;
            public string name;        // Ref: normalized attribute name; Call: normalized function name; Unary, Binary: operator
            public string component;   // Ref: normalized "parent" or component name, null for the own component
            public double number;      // Number: the literal
            public double unit;        // Number: meters per unit of the literal, 0 when it has no unit
            public string text;        // Text: the string literal
            public Node[] args;        // Call: arguments; Unary, Binary: operands
            public string source_descr;
            public AnimationError error;   // Error: the syntax error, thrown when compiled

            /// <summary>
            /// Depth-first, in source order, including references inside call arguments and
            /// operands.
            /// </summary>
            public IEnumerable<Node> EnumRefs() {
                if (kind == Kind.Ref) yield return this;
                if (args != null) {
                    foreach (var arg in args)
                        foreach (var r in arg.EnumRefs()) yield return r;
                }
            }
        }

        // names are case-insensitive: "LenX" and "lenx" are the same attribute
        public static string Normalize(string name) {
            // Surrounding spaces are trimmed too; a null name throws.
            return name.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Meters per unit word; ParseNumber looks words up in lower case, so "CM" also matches.
        /// </summary>
        static readonly Dictionary<string, double> units = new Dictionary<string, double> {
            { "in", 0.0254 }, { "inch", 0.0254 }, { "inches", 0.0254 },
            { "ft", 0.3048 }, { "foot", 0.3048 }, { "feet", 0.3048 },
            { "mm", 0.001 }, { "cm", 0.01 }, { "m", 1.0 },
        };

        readonly string src;
        int pos;

        Parser(string src) {
            // A null formula reads as empty: ParseFormula then throws "unexpected end" and
            // ParseStatements "empty formula".
            this.src = src ?? "";
        }

        // one formula; throws AnimationError (not yet located)
        public static Node ParseFormula(string formula) {
            var p = new Parser(formula);
            p.SkipLeadingEquals();
            var node = p.ParseExpr();
            // Rejects leftover text: "1 2" parses 1 and then fails on "2".
            if (!p.AtEnd()) throw p.Error("unexpected '" + p.src.Substring(p.pos) + "'");
            return node;
        }

        // the statements of an 'onclick' formula
        public static Node[] ParseStatements(string formula) {
            var p = new Parser(formula);
            p.SkipLeadingEquals();
            var result = new List<Node>();
            while (!p.AtEnd()) {
                result.Add(p.ParseExpr());
                // A trailing ';' is allowed: "A; B;" gives two statements, while "A;;B" fails on
                // ";B".
                if (p.Accept(";")) continue;
                if (!p.AtEnd()) throw p.Error("expected ';' before '" + p.src.Substring(p.pos) + "'");
            }
            if (result.Count == 0) throw p.Error("empty formula");
            return result.ToArray();
        }

        // the references that a formula with a syntax error seems to make, so that its cell still
        // depends on them and its error gets reported when it is recomputed
        public static Node[] ScanRefs(string formula) {
            var p = new Parser(formula);
            var refs = new List<Node>();
            while (!p.AtEnd()) {
                char c = p.src[p.pos];
                if (c == '"') {
                    // Quoted text is skipped so words inside it are not taken as references; an
                    // unterminated quote skips to the end.
                    int end = p.src.IndexOf('"', p.pos + 1);
                    p.pos = end < 0 ? p.src.Length : end + 1;
                } else if (char.IsLetter(c) || c == '_') {
                    var name = Normalize(p.ReadIdent());
                    if (p.Accept("!")) {
                        if (!p.AtEnd() && (char.IsLetter(p.src[p.pos]) || p.src[p.pos] == '_'))
                            refs.Add(new Node { kind = Kind.Ref, component = name, name = Normalize(p.ReadIdent()) });
                    } else if (!p.Accept("(")) {
                        refs.Add(new Node { kind = Kind.Ref, name = name });
                    }
                } else if (char.IsDigit(c)) {
                    // Reading the number as an identifier also swallows a unit word, so "10cm"
                    // adds no ref to cm; the dot loop covers "2.5mm".
                    p.ReadIdent();   // a number and its unit
                    while (p.pos < p.src.Length && p.src[p.pos] == '.') {
                        p.pos++;
                        p.ReadIdent();
                    }
                } else {
                    // Any other character, such as an operator or a stray quote-free symbol, is
                    // skipped.
                    p.pos++;
                }
            }
            return refs.ToArray();
        }

        AnimationError Error(string message) {
            return new AnimationError("Syntax error in formula: " + message);
        }

        void SkipSpaces() {
            while (pos < src.Length && char.IsWhiteSpace(src[pos])) pos++;
        }

        bool AtEnd() {
            SkipSpaces();
            return pos == src.Length;
        }

        void SkipLeadingEquals() {
            SkipSpaces();
            if (pos < src.Length && src[pos] == '=') pos++;
        }

        bool Accept(string token) {
            SkipSpaces();
            // Ordinal, exact-character comparison; near the end of src it simply fails rather than
            // reading past it.
            if (string.CompareOrdinal(src, pos, token, 0, token.Length) != 0) return false;
            pos += token.Length;
            return true;
        }

        void Expect(string token) {
            if (!Accept(token)) throw Error(AtEnd() ? "missing '" + token + "'" :
                                            "expected '" + token + "' before '" + src.Substring(pos) + "'");
        }

        static Node Binary(string op, Node a, Node b) {
            return new Node { kind = Kind.Binary, name = op, args = new[] { a, b } };
        }

        // precedence from low to high: comparisons, '&', '+ -', '* /', '^', unary '-'
        Node ParseExpr() {
            var node = ParseConcat();
            while (true) {
                string op;
                // Two-character operators are tried before their one-character prefixes so "<=" is
                // not read as "<" followed by "="; "==" and "=" give the same node. "a<b<c"
                // becomes (a<b)<c.
                if (Accept("<>")) op = "<>";
                else if (Accept("<=")) op = "<=";
                else if (Accept(">=")) op = ">=";
                else if (Accept("==") || Accept("=")) op = "=";
                else if (Accept("<")) op = "<";
                else if (Accept(">")) op = ">";
                else return node;
                node = Binary(op, node, ParseConcat());
            }
        }

        Node ParseConcat() {
            var node = ParseSum();
            while (Accept("&")) node = Binary("&", node, ParseSum());
            return node;
        }

        Node ParseSum() {
            var node = ParseTerm();
            while (true) {
                if (Accept("+")) node = Binary("+", node, ParseTerm());
                else if (Accept("-")) node = Binary("-", node, ParseTerm());
                else return node;
            }
        }

        Node ParseTerm() {
            var node = ParsePower();
            while (true) {
                if (Accept("*")) node = Binary("*", node, ParsePower());
                else if (Accept("/")) node = Binary("/", node, ParsePower());
                else return node;
            }
        }

        Node ParsePower() {
            var node = ParseUnary();
            while (Accept("^")) node = Binary("^", node, ParseUnary());
            return node;
        }

        Node ParseUnary() {
            // Recursive, so "--x" nests two minus nodes; a unary '+' adds no node.
            if (Accept("-")) return new Node { kind = Kind.Unary, name = "-", args = new[] { ParseUnary() } };
            if (Accept("+")) return ParseUnary();
            return ParsePrimary();
        }

        Node ParsePrimary() {
            if (AtEnd()) throw Error("unexpected end");
            char c = src[pos];
            // ".5" starts a number, but a lone "." does not.
            if (char.IsDigit(c) || (c == '.' && pos + 1 < src.Length && char.IsDigit(src[pos + 1])))
                return ParseNumber();
            if (c == '"') return ParseText();
            if (Accept("(")) {
                var node = ParseExpr();
                Expect(")");
                return node;
            }
            if (char.IsLetter(c) || c == '_') {
                var name = Normalize(ReadIdent());
                // "Parent!LenX" gives a reference with component "parent" and name "lenx".
                if (Accept("!")) {
                    if (AtEnd() || !(char.IsLetter(src[pos]) || src[pos] == '_'))
                        throw Error("expected an attribute name after '" + name + "!'");
                    return new Node { kind = Kind.Ref, component = name, name = Normalize(ReadIdent()) };
                }
                // A bare name refers to an attribute of the own component; spaces before '(' are
                // allowed, so "IF (a)" is still a call.
                if (!Accept("(")) return new Node { kind = Kind.Ref, name = name };
                var args = new List<Node>();
                // "PI()" gives a call with no arguments.
                if (!Accept(")")) {
                    do args.Add(ParseExpr()); while (Accept(","));
                    Expect(")");
                }
                return new Node { kind = Kind.Call, name = name, args = args.ToArray() };
            }
            throw Error("unexpected '" + src.Substring(pos) + "'");
        }

        string ReadIdent() {
            int start = pos;
            while (pos < src.Length && (char.IsLetterOrDigit(src[pos]) || src[pos] == '_')) pos++;
            return src.Substring(start, pos - start);
        }

        Node ParseNumber() {
            int start = pos;
            while (pos < src.Length && (char.IsDigit(src[pos]) || src[pos] == '.')) pos++;
            // exponent, only if digits follow: "1e3", "2.5E-2"
            if (pos < src.Length && (src[pos] == 'e' || src[pos] == 'E')) {
                int k = pos + 1;
                if (k < src.Length && (src[k] == '+' || src[k] == '-')) k++;
                // The exponent is taken only when digits follow: "1e3" is 1000, while in "3em" the
                // number is 3 and "em" is left unread.
                if (k < src.Length && char.IsDigit(src[k])) {
                    pos = k;
                    while (pos < src.Length && char.IsDigit(src[pos])) pos++;
                }
            }
            var literal = src.Substring(start, pos - start);
            if (!double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw Error("bad number '" + literal + "'");
            var node = new Node { kind = Kind.Number, number = value };

            // a unit: 2" (inches) and 3' (feet) right after the number, or a unit word: 10cm, 10 mm
            if (pos < src.Length && src[pos] == '"') {
                pos++;
                // A quote right after a number is always inches, never the start of a text.
                node.unit = 0.0254;
            } else if (pos < src.Length && src[pos] == '\'') {
                pos++;
                node.unit = 0.3048;
            } else {
                // If the next word is not a unit, pos goes back to just after the number,
                // returning the spaces and the word: "10 m" has unit 1.0, "10 mx" leaves " mx"
                // unread.
                int save = pos;
                SkipSpaces();
                double unit;
                if (pos < src.Length && char.IsLetter(src[pos]) && units.TryGetValue(ReadIdent().ToLowerInvariant(), out unit))
                    node.unit = unit;
                else
                    pos = save;
            }
            return node;
        }

        Node ParseText() {
            // Example: the source "a""b" gives the text a"b.
            pos++;   // opening quote; "" inside the literal is a quote
            var text = new System.Text.StringBuilder();
            while (true) {
                // An unterminated text throws instead of running to the end.
                if (pos >= src.Length) throw Error("missing '\"' at the end of a text");
                char c = src[pos++];
                if (c == '"') {
                    if (pos < src.Length && src[pos] == '"') {
                        pos++;
                    } else {
                        break;
                    }
                }
                text.Append(c);
            }
            return new Node { kind = Kind.Text, text = text.ToString() };
        }
    }
}
