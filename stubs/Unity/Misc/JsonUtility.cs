// Stand-in for the Unity engine API, written for this project (not Unity's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// JSON with Unity's serialization rules, carried out by Newtonsoft.Json: public instance
    /// fields and [SerializeField] non-public ones (inherited ones included), never properties;
    /// primitives, strings, enums as numbers, [Serializable] classes and structs, Unity's value
    /// structs, and List&lt;T&gt; / T[] of those. Engine object references and dictionaries are
    /// skipped. Missing keys leave fields as they are, unknown keys are ignored.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            DateParseHandling = DateParseHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
                return string.Empty;

            StringWriter text = new StringWriter();
            using (JsonTextWriter writer = new JsonTextWriter(text))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                JsonSerializer.Create(Settings).Serialize(writer, obj);
            }

            return text.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
                return default;

            try
            {
                // Any T is handed to Newtonsoft, so a top-level JSON array or primitive is read
                // here, while Unity's FromJson throws ArgumentException because the JSON must
                // represent an object type.
                return JsonConvert.DeserializeObject<T>(json, Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json))
                return;

            if (objectToOverwrite == null)
                throw new ArgumentNullException(nameof(objectToOverwrite));

            try
            {
                JsonConvert.PopulateObject(json, objectToOverwrite, Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        /// <summary>
        /// True for the types Unity would write for a field.
        /// </summary>
        internal static bool IsSerializableType(Type type)
        {
            if (type.IsArray)
                return type.GetArrayRank() == 1 && IsSerializableElement(type.GetElementType());

            if (IsList(type))
                return IsSerializableElement(type.GetGenericArguments()[0]);

            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
                return true;

            // Engine types other than the five structs listed below give false here, so fields
            // holding other engine value structs (Bounds, say) or engine object references are
            // skipped, unlike Unity, which writes such structs and writes an object reference as
            // its instance ID.
            if (type.Assembly == typeof(Object).Assembly)
                return IsEngineValueStruct(type);

            // Framework types (dictionaries, nullables, dates ...) are not Unity-serializable.
            if (type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal))
                return false;

            if (type.IsAbstract || type.IsInterface || typeof(Delegate).IsAssignableFrom(type))
                return false;

            // [Serializable] is kept as a type flag, not as a readable attribute.
#pragma warning disable SYSLIB0050
            return (type.Attributes & TypeAttributes.Serializable) != 0;
#pragma warning restore SYSLIB0050
        }

        private static bool IsSerializableElement(Type type)
        {
            return !type.IsArray && !IsList(type) && IsSerializableType(type);
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static bool IsEngineValueStruct(Type type)
        {
            return type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Color)
                || type == typeof(Rect) || type == typeof(Quaternion);
        }

        /// <summary>
        /// The fields Unity serializes for a type, base class fields first.
        /// </summary>
        internal static List<FieldInfo> GetSerializedFields(Type type)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                // The engine's own object classes hold no user data.
                if (typeof(Object).IsAssignableFrom(t) && t.Assembly == typeof(Object).Assembly)
                    break;

                chain.Insert(0, t);
            }

            List<FieldInfo> fields = new List<FieldInfo>();
            HashSet<string> names = new HashSet<string>();
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            foreach (Type t in chain)
            {
                foreach (FieldInfo field in t.GetFields(Flags))
                {
#pragma warning disable SYSLIB0050
                    if (field.IsInitOnly || field.IsLiteral || (field.Attributes & FieldAttributes.NotSerialized) != 0)
                        continue;
#pragma warning restore SYSLIB0050

                    // Unity's value structs (Rect among them) write all their fields.
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false) && !IsEngineValueStruct(t))
                        continue;

                    if (IsSerializableType(field.FieldType) && names.Add(field.Name))
                        fields.Add(field);
                }
            }

            return fields;
        }

        private sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);

                if (!objectType.IsAbstract && !objectType.IsInterface)
                {
                    ConstructorInfo constructor = objectType.GetConstructor(
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

                    if (constructor != null)
                        contract.DefaultCreator = () => constructor.Invoke(null);
                    else if (objectType.IsValueType)
                        contract.DefaultCreator = () => Activator.CreateInstance(objectType);
                    else
                        contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);

                    contract.DefaultCreatorNonPublic = false;
                }

                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                List<JsonProperty> properties = new List<JsonProperty>();

                foreach (FieldInfo field in GetSerializedFields(type))
                {
                    properties.Add(MakeProperty(field, field.Name, true));

                    foreach (FormerlySerializedAsAttribute former in field.GetCustomAttributes<FormerlySerializedAsAttribute>(false))
                    {
                        if (former.oldName != field.Name)
                            properties.Add(MakeProperty(field, former.oldName, false));
                    }
                }

                return properties;
            }

            private JsonProperty MakeProperty(FieldInfo field, string name, bool readable)
            {
                JsonProperty property = base.CreateProperty(field, MemberSerialization.Fields);
                property.PropertyName = name;
                property.Readable = readable;
                property.Writable = true;
                property.Ignored = false;
                property.ShouldSerialize = null;
                property.ValueProvider = new NullAsEmptyProvider(property.ValueProvider, field.FieldType);

                // Lists and arrays are replaced as a whole; nested objects are filled in place.
                bool isCollection = field.FieldType.IsArray || IsList(field.FieldType);
                property.ObjectCreationHandling = isCollection ? ObjectCreationHandling.Replace : ObjectCreationHandling.Reuse;
                return property;
            }
        }

        /// <summary>
        /// Unity writes a null string as "" and a null list or array as [].
        /// </summary>
        private sealed class NullAsEmptyProvider : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            public NullAsEmptyProvider(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public void SetValue(object target, object value)
            {
                inner.SetValue(target, value);
            }

            public object GetValue(object target)
            {
                object value = inner.GetValue(target);
                if (value != null)
                    return value;

                if (type == typeof(string))
                    return string.Empty;

                if (type.IsArray)
                    return Array.CreateInstance(type.GetElementType(), 0);

                if (IsList(type))
                    return Activator.CreateInstance(type);

                // A null field of a nested [Serializable] class is written as JSON null here,
                // unlike Unity, which writes an object holding that class's default field values.
                return null;
            }
        }
    }
}
