/*
 * Builds JSON text in a StringBuilder through chained calls. Opening an object or array pushes its
 * closing bracket and a first-element flag. Sep runs before every key, value or opening bracket
 * and writes a comma unless the element is first or follows a Key. End pops both stacks. Callers
 * must pair each Begin with an End and follow each Key with exactly one value. ToString returns
 * the text so far, which another writer can splice in with Raw.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MuninMap.Util
{
    // A small forward-only JSON builder. Commas are placed by the writer: each open object or
    // array keeps a "first element" flag, and the value after a Key takes no comma.
    internal sealed class JsonWriter
    {
        private readonly StringBuilder sb;
        /// <summary>
        /// Parallel stacks with one entry per open container: whether it has taken no element yet,
        /// and the bracket that closes it.
        /// </summary>
        private readonly Stack<bool> first = new Stack<bool>();
        private readonly Stack<char> close = new Stack<char>();
        /// <summary>
        /// Set by Key so the next Sep writes no comma; cleared by that Sep or by End.
        /// </summary>
        private bool afterKey;

        public JsonWriter(int capacity) { sb = new StringBuilder(capacity); }

        public JsonWriter BeginObject() { return Open('{', '}'); }
        public JsonWriter BeginArray() { return Open('[', ']'); }

        // Closes the innermost open object or array.
        public JsonWriter End() { first.Pop(); sb.Append(close.Pop()); afterKey = false; return this; }

        public JsonWriter Key(string key) { Sep(); Str(key); sb.Append(':'); afterKey = true; return this; }

        /// <summary>
        /// A null string is written as JSON null.
        /// </summary>
        public JsonWriter Value(string v) { Sep(); if (v == null) sb.Append("null"); else Str(v); return this; }
        public JsonWriter Value(int v) { Sep(); sb.Append(v.ToString(CultureInfo.InvariantCulture)); return this; }
        public JsonWriter Value(long v) { Sep(); sb.Append(v.ToString(CultureInfo.InvariantCulture)); return this; }
        public JsonWriter Value(bool v) { Sep(); sb.Append(v ? "true" : "false"); return this; }

        public JsonWriter Value(float v, int digits)
        {
            Sep();
            // NaN and infinities have no JSON form; they are written as 0.
            if (float.IsNaN(v) || float.IsInfinity(v)) { sb.Append('0'); return this; }
            // digits is the most decimals kept, with trailing zeros dropped: 0.5 with 4 gives
            // "0.5", 1/3 with 4 gives "0.3333", 2.0 gives "2"; digits of 0 rounds to an integer.
            var s = v.ToString(digits > 0 ? "0." + new string('#', digits) : "0", CultureInfo.InvariantCulture);
            // Small negatives can round to "-0", which is written as 0.
            sb.Append(s == "-0" ? "0" : s);
            return this;
        }

        // Already-formed JSON, placed as one value.
        public JsonWriter Raw(string json) { Sep(); sb.Append(json); return this; }

        public JsonWriter Prop(string key, string v) { return Key(key).Value(v); }
        public JsonWriter Prop(string key, int v) { return Key(key).Value(v); }
        public JsonWriter Prop(string key, long v) { return Key(key).Value(v); }
        public JsonWriter Prop(string key, bool v) { return Key(key).Value(v); }
        public JsonWriter Prop(string key, float v, int digits) { return Key(key).Value(v, digits); }

        public override string ToString() { return sb.ToString(); }

        private JsonWriter Open(char c, char end)
        {
            Sep(); sb.Append(c); first.Push(true); close.Push(end); return this;
        }

        private void Sep()
        {
            // A value after a Key takes no comma and leaves the first flag alone, since the Key's
            // own Sep already used it.
            if (afterKey) { afterKey = false; return; }
            // A top-level value has no container and so no comma.
            if (first.Count == 0) return;
            if (first.Peek()) { first.Pop(); first.Push(false); }
            else sb.Append(',');
        }

        private void Str(string s)
        {
            sb.Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
