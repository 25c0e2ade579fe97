// Stand-in for the Godot 4 engine's C# API: GodotObject, StringName and the ScriptPath attribute.
// Metas, named properties, calls by method name and instance validity, done with plain reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot
{
    public sealed class StringName
    {
        private readonly string _value;

        private StringName(string value)
        {
            _value = value ?? "";
        }

        public static implicit operator StringName(string value) => new(value);
        public static implicit operator string(StringName name) => name?._value;
        public override string ToString() => _value;
        public override bool Equals(object other) => other is StringName name && name._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ScriptPathAttribute : Attribute
    {
        public ScriptPathAttribute(string path)
        {
        }
    }

    public class GodotObject : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private Dictionary<string, Variant> _metas = new();
        private Dictionary<string, Variant> _properties = new();
        internal bool Freed;

        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

        public void SetMeta(StringName name, Variant value) => _metas[name] = value;
        public Variant GetMeta(StringName name, Variant @default = default) => _metas.TryGetValue(name, out var value) ? value : @default;
        public bool HasMeta(StringName name) => _metas.ContainsKey(name);

        /// <summary>The nearest engine class this object is, such as "RigidBody3D" for a script class deriving from it.</summary>
        public string GetClass()
        {
            var type = GetType();
            while (type.Namespace != "Godot") type = type.BaseType;
            return type == typeof(GodotObject) ? "Object" : type.Name;
        }

        /// <summary>A C# property or field of that name on the object's class, else a value set earlier, else Nil.</summary>
        public Variant Get(StringName property)
        {
            var member = FindDataMember(property);
            if (member is PropertyInfo info) return Variant.FromObject(info.GetValue(this));
            if (member is FieldInfo field) return Variant.FromObject(field.GetValue(this));
            return _properties.TryGetValue(property, out var value) ? value : default;
        }

        public void Set(StringName property, Variant value)
        {
            var member = FindDataMember(property);
            if (member is PropertyInfo info) info.SetValue(this, value.ToObject(info.PropertyType));
            else if (member is FieldInfo field) field.SetValue(this, value.ToObject(field.FieldType));
            else _properties[property] = value;
        }

        public bool HasMethod(StringName method) => GetType().GetMethods(Members).Any(item => item.Name == method);

        public Variant Call(StringName method, params Variant[] args)
        {
            var target = GetType().GetMethods(Members).FirstOrDefault(item => item.Name == method && item.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(GetClass(), method);
            var parameters = target.GetParameters();
            var values = args.Select((arg, index) => arg.ToObject(parameters[index].ParameterType)).ToArray();
            return Variant.FromObject(target.Invoke(this, values));
        }

        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            SceneTree.Deferred.Enqueue(() => { if (IsInstanceValid(this)) Call(method, args); });
            return default;
        }

        /// <summary>A shallow copy with its own metas and properties, for Duplicate.</summary>
        internal GodotObject CopyObject()
        {
            var copy = (GodotObject)MemberwiseClone();
            copy._metas = new Dictionary<string, Variant>(_metas);
            copy._properties = new Dictionary<string, Variant>(_properties);
            return copy;
        }

        internal void CopyMetasTo(GodotObject other)
        {
            foreach (var pair in _metas) other._metas[pair.Key] = pair.Value;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        private MemberInfo FindDataMember(string name)
        {
            // The search stops at the first class in the Godot namespace, so engine properties
            // such as Position are never found. Get returns Nil for them unless Set stored a value
            // under that name. In Godot, Get and Set reach the engine's own properties.
            for (var type = GetType(); type != null && type.Namespace != "Godot"; type = type.BaseType)
            {
                var member = (MemberInfo)type.GetProperty(name, Members | BindingFlags.DeclaredOnly) ?? type.GetField(name, Members | BindingFlags.DeclaredOnly);
                if (member != null) return member;
            }
            return null;
        }
    }

    public class Resource : GodotObject
    {
        public Resource Duplicate(bool subresources = false) => (Resource)CopyObject();
    }
}
