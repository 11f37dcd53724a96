// Engine stand-in (not Unity): JSON over the serializer's fields (public or [SerializeField], not static, not
// readonly, not [NonSerialized]) of [Serializable] classes and structs, lists and arrays of them; enums as
// numbers; properties are not written; unknown keys are ignored and missing keys keep the field's value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsAbstract || typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return Overwrite(json, Create(type));
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            Overwrite(json, objectToOverwrite);
        }

        static object Overwrite(string json, object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return ReadObject(doc.RootElement, target);
            }
        }

        static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // ---- which fields and types the serializer takes ----
        static FieldInfo[] Fields(Type type)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && !(t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(t)); t = t.BaseType)
                    chain.Insert(0, t);
                var l = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType, true))
                            l.Add(f);
                return s_fields[type] = l.ToArray();
            }
        }

        static Type ElementOf(Type t) =>
            t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Serializable(Type t, bool collectionAllowed)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            var elem = ElementOf(t);
            if (elem != null) return collectionAllowed && Serializable(elem, false);
            // This stub leaves out fields that hold engine objects, while Unity's JsonUtility
            // writes them as instance IDs.
            if (t.IsArray || t.IsAbstract || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        // ---- reading ----
        static object ReadObject(JsonElement e, object target)
        {
            foreach (var f in Fields(target.GetType()))
                if (e.TryGetProperty(f.Name, out var v) && Read(v, f.FieldType, f.GetValue(target), out var value))
                    f.SetValue(target, value);
            return target;
        }

        static bool Read(JsonElement v, Type t, object current, out object value)
        {
            value = null;
            if (v.ValueKind == JsonValueKind.Null || v.ValueKind == JsonValueKind.Undefined) return false;
            if (t == typeof(string))
            {
                value = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
                return true;
            }
            if (t == typeof(bool))
            {
                if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) value = v.GetBoolean();
                else if (v.ValueKind == JsonValueKind.Number) value = v.GetDouble() != 0;
                else if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) value = b;
                return value != null;
            }
            if (t.IsEnum)
            {
                if (v.ValueKind == JsonValueKind.String && Enum.TryParse(t, v.GetString(), true, out var named)) { value = named; return true; }
                if (!Number(v, out var n)) return false;
                value = Enum.ToObject(t, (long)n);
                return true;
            }
            if (t.IsPrimitive)
            {
                if (!Number(v, out var n)) return false;
                value = t == typeof(float) ? (float)n : t == typeof(double) ? n : t == typeof(ulong) ? unchecked((ulong)n) : Cast(unchecked((long)n), t);
                return true;
            }
            var elem = ElementOf(t);
            if (elem != null)
            {
                if (v.ValueKind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (var item in v.EnumerateArray())
                    items.Add(Read(item, elem, null, out var x) ? x : elem.IsValueType ? Activator.CreateInstance(elem) : elem == typeof(string) ? "" : null);
                IList list = t.IsArray ? Array.CreateInstance(elem, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                    if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                value = list;
                return true;
            }
            if (v.ValueKind != JsonValueKind.Object) return false;
            value = ReadObject(v, current ?? Create(t));
            return true;
        }

        static bool Number(JsonElement v, out double n)
        {
            if (v.ValueKind == JsonValueKind.Number) { n = v.TryGetInt64(out var l) ? l : v.GetDouble(); return true; }
            if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { n = v.GetBoolean() ? 1 : 0; return true; }
            return double.TryParse(v.ValueKind == JsonValueKind.String ? v.GetString() : "", NumberStyles.Float, CultureInfo.InvariantCulture, out n);
        }

        static object Cast(long l, Type t) => unchecked(
            t == typeof(int) ? (int)l : t == typeof(uint) ? (uint)l : t == typeof(short) ? (short)l : t == typeof(ushort) ? (ushort)l
            : t == typeof(byte) ? (byte)l : t == typeof(sbyte) ? (sbyte)l : t == typeof(char) ? (char)l : (object)l);

        // ---- writing ----
        static void WriteObject(Utf8JsonWriter w, object obj, Type t, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (var f in Fields(t))
                {
                    w.WritePropertyName(f.Name);
                    Write(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            w.WriteEndObject();
        }

        static void Write(Utf8JsonWriter w, object value, Type t, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)value ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)value);
            else if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsFinite(d)) { if (t == typeof(float)) w.WriteNumberValue((float)value); else w.WriteNumberValue(d); }
                else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
            }
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)value);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(t == typeof(char) ? (char)value : Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (ElementOf(t) is Type elem)
            {
                w.WriteStartArray();
                if (value is IList list) foreach (var item in list) Write(w, item, elem, depth);
                w.WriteEndArray();
            }
            else WriteObject(w, value ?? Create(t), t, depth);
        }
    }
}
