// Stand-in for the Unity engine's JsonUtility: JSON over the fields Unity serializes (public or
// [SerializeField], not [NonSerialized], of serializable types), done with System.Text.Json.
// References to UnityEngine.Object are written as {"instanceID":N}, as Unity writes them, and read
// back to the object when it was written by this process. Not the real engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        private static readonly Dictionary<int, WeakReference<Object>> _written = new Dictionary<int, WeakReference<Object>>();
        private static readonly JsonSerializerOptions _options = CreateOptions(false), _pretty = CreateOptions(true);

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
            {
                w.WriteStartObject();
                foreach (var f in SerializedFields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    JsonSerializer.Serialize(w, f.GetValue(obj), f.FieldType, prettyPrint ? _pretty : _options);
                }
                w.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return JsonSerializer.Deserialize(json, type, _options);
        }


        private static JsonSerializerOptions CreateOptions(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(ti =>
            {
                if (ti.Kind != JsonTypeInfoKind.Object) return;
                var type = ti.Type;
                if (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) == null)
                    ti.CreateObject = type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                        ? () => Activator.CreateInstance(type, true) : () => System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                ti.Properties.Clear();
                foreach (var f in SerializedFields(type))
                {
                    var p = ti.CreateJsonPropertyInfo(f.FieldType, f.Name);
                    p.Get = o => f.GetValue(o);
                    p.Set = (o, v) => f.SetValue(o, v);
                    ti.Properties.Add(p);
                }
            });
            // IgnoreCycles writes a reference that repeats within the current path as null, while
            // Unity's serializer instead stops at a nesting depth of 10.
            var options = new JsonSerializerOptions { TypeInfoResolver = resolver, WriteIndented = indented, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, ReferenceHandler = ReferenceHandler.IgnoreCycles };
            options.Converters.Add(new ObjectReferenceConverter());
            return options;
        }

        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && Serializable(f.FieldType))
                        yield return f;
        }

        /// <summary>
        /// Lists and arrays nest here (a List of arrays passes this check), while Unity's
        /// serializer skips directly nested collections.
        /// </summary>
        private static bool Serializable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray && t.GetArrayRank() == 1 && Serializable(t.GetElementType()))
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]))
            || (t.IsValueType && !t.IsGenericType) || (StandInEngine.IsSerializedByValue(t) && !t.IsAbstract);

        private sealed class ObjectReferenceConverter : JsonConverterFactory
        {
            public override bool CanConvert(Type t) => typeof(Object).IsAssignableFrom(t);
            public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) => (JsonConverter)Activator.CreateInstance(typeof(Reference<>).MakeGenericType(t));
        }

        private sealed class Reference<T> : JsonConverter<T> where T : Object
        {
            public override bool HandleNull => true;
            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                using var doc = JsonDocument.ParseValue(ref reader);
                return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("instanceID", out var id)
                    && _written.TryGetValue(id.GetInt32(), out var weak) && weak.TryGetTarget(out var o) ? o as T : null;
            }
            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                int id = value ? value.GetInstanceID() : 0;
                if (id != 0) _written[id] = new WeakReference<Object>(value);
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", id);
                writer.WriteEndObject();
            }
        }
    }
}
