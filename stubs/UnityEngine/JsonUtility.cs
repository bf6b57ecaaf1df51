// Stand-in for Unity's JsonUtility (UnityEngine.JSONSerializeModule): public and [SerializeField] fields, lists, arrays and nested serializable types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        /// <summary>
        /// prettyPrint is ignored in this stub, so the output is always compact; Unity indents the
        /// output when it is true.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            Write(sb, obj);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null!;
            var target = Activator.CreateInstance(type, true)!;
            Fill(target, (Dictionary<string, object?>)new Reader(json).Value()!);
            return target;
        }

        /// <summary>
        /// A nested custom type need not be marked Serializable for its fields to be written or
        /// read here. Unity skips fields of unmarked custom classes. Type.GetFields also leaves out
        /// private fields declared in base classes, so a base class's private [SerializeField]
        /// fields are not written or read here, while Unity includes them.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
             .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly);

        static void Write(StringBuilder sb, object? v)
        {
            switch (v)
            {
                // A null string or object field is written as null in this stub. Unity's
                // serializer has no null for strings or serializable classes and writes an empty
                // value for them instead.
                case null: sb.Append("null"); break;
                case string s:
                    sb.Append('"');
                    foreach (var c in s)
                        sb.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c < ' ' ? $"\\u{(int)c:x4}" : c.ToString() });
                    sb.Append('"');
                    break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case Enum e: sb.Append(System.Convert.ToInt64(e, CultureInfo.InvariantCulture)); break;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); break;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case IConvertible n when v.GetType().IsPrimitive: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case IList list:
                    sb.Append('[');
                    for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); Write(sb, list[i]); }
                    sb.Append(']');
                    break;
                default:
                    sb.Append('{');
                    bool first = true;
                    foreach (var f in Fields(v.GetType()))
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Write(sb, f.Name);
                        sb.Append(':');
                        Write(sb, f.GetValue(v));
                    }
                    sb.Append('}');
                    break;
            }
        }

        static void Fill(object target, Dictionary<string, object?> values)
        {
            foreach (var f in Fields(target.GetType()))
                if (values.TryGetValue(f.Name, out var v)) f.SetValue(target, Convert(v, f.FieldType));
        }

        static object? Convert(object? v, Type type)
        {
            if (v == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return v as string ?? v.ToString();
            if (type == typeof(bool)) return v is bool b && b;
            if (type.IsEnum) return Enum.ToObject(type, long.Parse((string)v, CultureInfo.InvariantCulture));
            if (type == typeof(float) || type == typeof(double)) return System.Convert.ChangeType(double.Parse((string)v, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            if (type.IsPrimitive) return System.Convert.ChangeType(decimal.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
            if (v is List<object?> items)
            {
                var elem = type.IsArray ? type.GetElementType()! : type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem))!;
                foreach (var item in items) list.Add(Convert(item, elem));
                if (!type.IsArray) return list;
                var array = Array.CreateInstance(elem, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            var obj = Activator.CreateInstance(type, true)!;
            Fill(obj, (Dictionary<string, object?>)v);
            return obj;
        }

        // Numbers stay as their text until the field type is known.
        sealed class Reader
        {
            readonly string s;
            int i;
            public Reader(string s) { this.s = s; }

            void Skip() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

            /// <summary>
            /// The reader does not check syntax. Bad or truncated JSON ends in an
            /// IndexOutOfRangeException, an InvalidCastException or a parse error from the number
            /// conversion, or it is read leniently, because separators are skipped without being
            /// checked. Unity throws an ArgumentException for invalid JSON.
            /// </summary>
            public object? Value()
            {
                Skip();
                char c = s[i];
                if (c == '{')
                {
                    var d = new Dictionary<string, object?>();
                    i++;
                    Skip();
                    if (s[i] == '}') { i++; return d; }
                    while (true)
                    {
                        Skip();
                        var key = (string)Value()!;
                        Skip();
                        i++; // ':'
                        d[key] = Value();
                        Skip();
                        if (s[i++] == '}') return d;
                    }
                }
                if (c == '[')
                {
                    var list = new List<object?>();
                    i++;
                    Skip();
                    if (s[i] == ']') { i++; return list; }
                    while (true)
                    {
                        list.Add(Value());
                        Skip();
                        if (s[i++] == ']') return list;
                    }
                }
                if (c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (s[i] != '"')
                    {
                        if (s[i] == '\\')
                        {
                            i++;
                            char e = s[i];
                            if (e == 'u') { sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; }
                            else sb.Append(e switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => e });
                        }
                        else sb.Append(s[i]);
                        i++;
                    }
                    i++;
                    return sb.ToString();
                }
                if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
                if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
                if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                return s.Substring(start, i - start);
            }
        }
    }
}
