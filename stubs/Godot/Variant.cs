// Stand-in for the Godot 4 engine's C# API: Variant, with the types, conversions and As* methods the
// VM uses. Integers stay Int and fractional numbers Float, as in the engine.
using System;
using System.Globalization;

namespace Godot
{
    public readonly struct Variant : IEquatable<Variant>
    {
        public enum Type
        {
            Nil = 0,
            Bool = 1,
            Int = 2,
            Float = 3,
            String = 4,
            Vector2 = 5,
            Vector3 = 9,
            Color = 20,
            Rid = 23,
            Object = 24,
            Dictionary = 27,
            Array = 28
        }

        private readonly object _value;

        private Variant(Type type, object value)
        {
            VariantType = type;
            _value = value;
        }

        public Type VariantType { get; }

        public static implicit operator Variant(bool value) => new(Type.Bool, value);
        public static implicit operator Variant(int value) => new(Type.Int, (long)value);
        public static implicit operator Variant(long value) => new(Type.Int, value);
        public static implicit operator Variant(double value) => new(Type.Float, value);
        public static implicit operator Variant(string value) => value == null ? default : new(Type.String, value);
        public static implicit operator Variant(Vector2 value) => new(Type.Vector2, value);
        public static implicit operator Variant(Vector3 value) => new(Type.Vector3, value);
        public static implicit operator Variant(Color value) => new(Type.Color, value);
        public static implicit operator Variant(Rid value) => new(Type.Rid, value);
        public static implicit operator Variant(GodotObject value) => value == null ? default : new(Type.Object, value);
        public static implicit operator Variant(Collections.Dictionary value) => value == null ? default : new(Type.Dictionary, value);
        public static implicit operator Variant(Collections.Array value) => value == null ? default : new(Type.Array, value);

        public bool AsBool() => VariantType switch
        {
            Type.Bool => (bool)_value,
            Type.Int => (long)_value != 0,
            Type.Float => (double)_value != 0,
            Type.String => ((string)_value).Length > 0,
            Type.Nil => false,
            _ => true
        };

        public double AsDouble() => VariantType switch
        {
            Type.Bool => (bool)_value ? 1 : 0,
            Type.Int => (long)_value,
            Type.Float => (double)_value,
            Type.String => double.TryParse((string)_value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0,
            _ => 0
        };

        public long AsInt64() => VariantType == Type.Int ? (long)_value : (long)AsDouble();
        public int AsInt32() => (int)AsInt64();
        public Vector3 AsVector3() => VariantType == Type.Vector3 ? (Vector3)_value : Vector3.Zero;
        public GodotObject AsGodotObject() => _value as GodotObject;
        public Collections.Dictionary AsGodotDictionary() => _value as Collections.Dictionary ?? new Collections.Dictionary();
        public Collections.Array AsGodotArray() => _value as Collections.Array ?? new Collections.Array();

        public string AsString() => VariantType switch
        {
            Type.Nil => "<null>",
            Type.Bool => (bool)_value ? "true" : "false",
            Type.Int => ((long)_value).ToString(CultureInfo.InvariantCulture),
            Type.Float => FormatFloat((double)_value),
            Type.Dictionary or Type.Array => Json.Stringify(this),
            _ => _value.ToString()
        };

        public override string ToString() => AsString();

        internal static string FormatFloat(double value)
        {
            var text = value.ToString("R", CultureInfo.InvariantCulture);
            return double.IsFinite(value) && Math.Floor(value) == value && !text.Contains('E') ? text + ".0" : text;
        }

        /// <summary>Wraps a CLR value returned by a method or property, for Call and Get.</summary>
        internal static Variant FromObject(object value) => value switch
        {
            null => default,
            Variant variant => variant,
            bool flag => flag,
            int number => number,
            long number => number,
            float number => number,
            double number => number,
            string text => text,
            StringName name => name.ToString(),
            Vector2 vector => vector,
            Vector3 vector => vector,
            Color color => color,
            Rid rid => rid,
            GodotObject obj => obj,
            Collections.Dictionary dictionary => dictionary,
            Collections.Array array => array,
            _ => value.ToString()
        };

        /// <summary>Converts to a CLR parameter or property type, for Call and Set.</summary>
        internal object ToObject(System.Type type)
        {
            if (type == typeof(Variant)) return this;
            if (type == typeof(bool)) return AsBool();
            if (type == typeof(int)) return AsInt32();
            if (type == typeof(long)) return AsInt64();
            if (type == typeof(float)) return (float)AsDouble();
            if (type == typeof(double)) return AsDouble();
            if (type == typeof(string)) return AsString();
            if (type == typeof(StringName)) return (StringName)AsString();
            if (type == typeof(Collections.Dictionary)) return AsGodotDictionary();
            if (type == typeof(Collections.Array)) return AsGodotArray();
            // Any other target type is matched only against the stored object's own type, so an
            // Int passed for an enum parameter gives null rather than being converted. Godot
            // converts an Int to the enum.
            return _value != null && type.IsInstanceOfType(_value) ? _value : null;
        }

        public bool Equals(Variant other) => VariantType == other.VariantType && Equals(_value, other._value);
        public override bool Equals(object obj) => obj is Variant other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(VariantType, _value);
    }
}
