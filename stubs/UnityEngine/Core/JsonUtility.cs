// Stand-in for Unity's runtime (headless): JsonUtility with Unity's serializer rules (public and
// [SerializeField] fields of [Serializable] types, arrays and List<T>, enums as numbers, no
// properties, no dictionaries), built on System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Unity's JsonUtility also has FromJsonOverwrite, which fills an existing object; this stub
    /// has only ToJson and FromJson.
    /// </summary>
    public static class JsonUtility
    {
        // Unity stops nesting serializable classes at this depth.
        const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            if (obj is Object && !(obj is MonoBehaviour) && !(obj is ScriptableObject))
                throw new ArgumentException("JsonUtility.ToJson does not support engine types.");
            Type type = obj.GetType();
            using (var stream = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
                {
                    Indented = prettyPrint,
                    IndentSize = 4,
                    SkipValidation = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }))
                {
                    if (IsRootObject(type)) WriteObject(w, obj, type, 0);
                    else
                    {
                        w.WriteStartObject();
                        w.WriteEndObject();
                    }
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException("type");
            if (type.IsAbstract || type.IsSubclassOf(typeof(Object)))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = CreateInstance(type);
            Read(json, obj, type);
            return obj;
        }

        static void Read(string json, object obj, Type type)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadObject(doc.RootElement, obj, type, 0);
            }
        }

        // ---- Which fields ---------------------------------------------------------------

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        static bool IsRootObject(Type type)
        {
            return !type.IsPrimitive && !type.IsEnum && !type.IsArray && type != typeof(string) && !IsList(type);
        }

        static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        // Unity's own structs (Vector3, Color, Quaternion...) serialize their fields.
        static bool IsEngineStruct(Type type)
        {
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.Assembly == typeof(Object).Assembly;
        }

        static bool IsSerializableObject(Type type)
        {
            if (IsEngineStruct(type)) return true;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsArray || type.IsAbstract || type.IsInterface) return false;
            if (typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type)) return false;
            // The framework's own types (object, Dictionary, DateTime...) are not serialized.
            if (type == typeof(object) || type.Assembly == typeof(object).Assembly
                || (type.Namespace != null && (type.Namespace == "System" || type.Namespace.StartsWith("System.")))) return false;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string);
        }

        // A type a field or element can have.
        static bool IsSerializableValue(Type type)
        {
            if (type == typeof(IntPtr) || type == typeof(UIntPtr)) return false;
            return IsSimple(type) || typeof(Object).IsAssignableFrom(type) || IsSerializableObject(type);
        }

        static bool IsSerializableField(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic && !HasSerializeField(f)) return false;
            Type t = f.FieldType;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableValue(t.GetElementType()) && !t.GetElementType().IsArray;
            if (IsList(t))
            {
                Type e = t.GetGenericArguments()[0];
                return IsSerializableValue(e) && !e.IsArray && !IsList(e);
            }
            return IsSerializableValue(t);
        }

        static bool HasSerializeField(FieldInfo f)
        {
            foreach (CustomAttributeData a in f.CustomAttributes)
            {
                if (a.AttributeType.FullName == "UnityEngine.SerializeField") return true;
            }
            return false;
        }

        // Base class fields first, each class in declaration order.
        static FieldInfo[] Fields(Type type)
        {
            FieldInfo[] fields;
            if (s_Fields.TryGetValue(type, out fields)) return fields;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType)
                && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                chain.Add(t);
            }
            chain.Reverse();
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (IsEngineStruct(type) ? !f.IsInitOnly && !f.IsLiteral : IsSerializableField(f)) list.Add(f);
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        static object CreateInstance(Type type)
        {
            return Activator.CreateInstance(type, true);
        }

        // ---- Writing --------------------------------------------------------------------

        static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
            {
                foreach (FieldInfo f in Fields(type))
                {
                    Type ft = f.FieldType;
                    if (depth == MaxDepth && IsSerializableObject(ft)) continue;
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), ft, depth);
                }
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type.IsArray || IsList(type))
            {
                Type e = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                var items = value as IList;
                if (items != null)
                {
                    foreach (object item in items) WriteValue(w, item, e, depth);
                }
                w.WriteEndArray();
                return;
            }
            if (type == typeof(string))
            {
                w.WriteStringValue((string)value ?? "");
                return;
            }
            if (type == typeof(bool))
            {
                w.WriteBooleanValue((bool)value);
                return;
            }
            if (type == typeof(float))
            {
                w.WriteRawValue(FormatFloat((float)value), true);
                return;
            }
            if (type == typeof(double))
            {
                w.WriteRawValue(FormatDouble((double)value), true);
                return;
            }
            if (type.IsEnum)
            {
                w.WriteRawValue(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), true);
                return;
            }
            if (type == typeof(char))
            {
                w.WriteNumberValue((int)(char)value);
                return;
            }
            if (type.IsPrimitive)
            {
                w.WriteRawValue(Convert.ToString(value, CultureInfo.InvariantCulture), true);
                return;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                w.WriteStartObject();
                w.WriteNumber("instanceID", (object)o != null && !o.Internal_Destroyed ? o.m_Id : 0);
                w.WriteEndObject();
                return;
            }
            // A nested serializable object; a null one is written with its default values.
            if (value == null) value = CreateInstance(type);
            WriteObject(w, value, type, depth + 1);
        }

        // Round-trip formatting; whole numbers get ".0".
        static string FormatFloat(float f)
        {
            if (float.IsNaN(f)) return "NaN";
            if (float.IsPositiveInfinity(f)) return "Infinity";
            if (float.IsNegativeInfinity(f)) return "-Infinity";
            return Tidy(f.ToString("R", CultureInfo.InvariantCulture));
        }

        static string FormatDouble(double d)
        {
            if (double.IsNaN(d)) return "NaN";
            if (double.IsPositiveInfinity(d)) return "Infinity";
            if (double.IsNegativeInfinity(d)) return "-Infinity";
            return Tidy(d.ToString("R", CultureInfo.InvariantCulture));
        }

        static string Tidy(string s)
        {
            int e = s.IndexOf('E');
            if (e < 0) return s.IndexOf('.') < 0 ? s + ".0" : s;
            // 1E-05 -> 1e-5, 1E+20 -> 1e20
            string mantissa = s.Substring(0, e);
            string exponent = s.Substring(e + 1);
            bool negative = exponent.StartsWith("-");
            exponent = exponent.TrimStart('+', '-').TrimStart('0');
            if (exponent.Length == 0) exponent = "0";
            return mantissa + "e" + (negative ? "-" : "") + exponent;
        }

        // ---- Reading --------------------------------------------------------------------

        static void ReadObject(JsonElement json, object obj, Type type, int depth)
        {
            FieldInfo[] fields = Fields(type);
            foreach (JsonProperty p in json.EnumerateObject())
            {
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo f = fields[i];
                    if (f.Name != p.Name) continue;
                    if (depth == MaxDepth && IsSerializableObject(f.FieldType)) break;
                    object value;
                    if (TryRead(p.Value, f.FieldType, f.GetValue(obj), depth, out value)) f.SetValue(obj, value);
                    break;
                }
            }
            // Nested serializable objects are never null after reading, as in Unity.
            if (depth < MaxDepth)
            {
                foreach (FieldInfo f in fields)
                {
                    Type ft = f.FieldType;
                    if (!ft.IsValueType && IsSerializableObject(ft) && f.GetValue(obj) == null) f.SetValue(obj, NewFilled(ft, depth + 1));
                }
            }
        }

        // A fresh instance whose nested serializable objects are created too.
        static object NewFilled(Type type, int depth)
        {
            object obj = CreateInstance(type);
            if (depth < MaxDepth)
            {
                foreach (FieldInfo f in Fields(type))
                {
                    Type ft = f.FieldType;
                    if (!ft.IsValueType && IsSerializableObject(ft) && f.GetValue(obj) == null) f.SetValue(obj, NewFilled(ft, depth + 1));
                }
            }
            return obj;
        }

        // Reads a JSON value as type; false leaves the target as it was (a value of the wrong kind).
        static bool TryRead(JsonElement json, Type type, object current, int depth, out object value)
        {
            value = null;
            if (type.IsArray || IsList(type))
            {
                if (json.ValueKind != JsonValueKind.Array) return false;
                Type e = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (JsonElement item in json.EnumerateArray())
                {
                    object v;
                    if (!TryRead(item, e, null, depth, out v)) v = DefaultElement(e, depth);
                    items.Add(v);
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    value = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object v in items) list.Add(v);
                    value = list;
                }
                return true;
            }
            if (type == typeof(string))
            {
                if (json.ValueKind != JsonValueKind.String) return false;
                value = json.GetString();
                return true;
            }
            if (type == typeof(bool))
            {
                if (json.ValueKind == JsonValueKind.True) { value = true; return true; }
                if (json.ValueKind == JsonValueKind.False) { value = false; return true; }
                return false;
            }
            if (type == typeof(float))
            {
                float f;
                if (json.ValueKind == JsonValueKind.Number && json.TryGetSingle(out f)) { value = f; return true; }
                if (json.ValueKind == JsonValueKind.String && float.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { value = f; return true; }
                return false;
            }
            if (type == typeof(double))
            {
                double d;
                if (json.ValueKind == JsonValueKind.Number && json.TryGetDouble(out d)) { value = d; return true; }
                if (json.ValueKind == JsonValueKind.String && double.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { value = d; return true; }
                return false;
            }
            if (type.IsPrimitive || type.IsEnum)
            {
                if (json.ValueKind != JsonValueKind.Number) return false;
                Type target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                object number;
                long l;
                ulong ul;
                double d;
                if (json.TryGetInt64(out l)) number = l;
                else if (json.TryGetUInt64(out ul)) number = ul;
                else if (json.TryGetDouble(out d) && d >= long.MinValue && d <= long.MaxValue) number = (long)d;
                else return false;
                object converted;
                try
                {
                    converted = target == typeof(char)
                        ? (object)(char)Convert.ToUInt16(number, CultureInfo.InvariantCulture)
                        : Convert.ChangeType(number, target, CultureInfo.InvariantCulture);
                }
                catch (OverflowException) { return false; }
                value = type.IsEnum ? Enum.ToObject(type, converted) : converted;
                return true;
            }
            if (typeof(Object).IsAssignableFrom(type)) return false;
            if (json.ValueKind != JsonValueKind.Object) return false;
            // Read into the existing object, or a new one.
            object target2 = current ?? CreateInstance(type);
            ReadObject(json, target2, type, depth + 1);
            value = target2;
            return true;
        }

        static object DefaultElement(Type type, int depth)
        {
            if (type == typeof(string)) return "";
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (IsSerializableObject(type) && depth < MaxDepth) return NewFilled(type, depth + 1);
            return null;
        }
    }
}
