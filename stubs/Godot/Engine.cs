// Stand-in for the Godot 4 engine's C# API: GD, OS, Json, FileAccess, ProjectSettings, ResourceLoader,
// Texture2D and the input events. res:// and user:// map to folders the host sets.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Godot
{
    public static class GD
    {
        public static void Print(string what) => Console.WriteLine(what);
        public static void PushWarning(string message) => Console.Error.WriteLine(message);
        public static uint Randi() => (uint)Random.Shared.NextInt64(uint.MaxValue + 1L);
    }

    public enum Key : long
    {
        Space = 32,
        A = 65,
        D = 68,
        S = 83,
        W = 87
    }

    public enum MouseButton : long
    {
        Left = 1
    }

    public static class OS
    {
        /// <summary>Godot's key names: the letter for a letter key, else the key's name, such as "Space".</summary>
        public static string GetKeycodeString(Key code) => code is >= Key.A and <= (Key)90 ? ((char)code).ToString() : Enum.IsDefined(code) ? code.ToString() : "";
    }

    public class InputEvent : Resource
    {
    }

    public class InputEventKey : InputEvent
    {
        public Key Keycode { get; set; }
        public bool Pressed { get; set; }
        public bool Echo { get; set; }
    }

    public class InputEventMouseButton : InputEvent
    {
        public MouseButton ButtonIndex { get; set; }
        public bool Pressed { get; set; }
    }

    public class InputEventMouseMotion : InputEvent
    {
    }

    public static class ProjectSettings
    {
        /// <summary>Host side: the folders that res:// and user:// stand for.</summary>
        public static string ResourcePath { get; set; } = ".";
        public static string UserDataPath { get; set; } = ".";

        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("res://", StringComparison.Ordinal)) return Path.Combine(Path.GetFullPath(ResourcePath), path[6..]);
            if (path.StartsWith("user://", StringComparison.Ordinal)) return Path.Combine(Path.GetFullPath(UserDataPath), path[7..]);
            return path;
        }
    }

    public class FileAccess : GodotObject
    {
        public enum ModeFlags
        {
            Read = 1,
            Write = 2
        }

        private string _path;
        private StreamWriter _writer;

        public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

        /// <summary>Opens for Read, or creates and truncates for Write; null when that fails.</summary>
        public static FileAccess Open(string path, ModeFlags flags)
        {
            var fullPath = ProjectSettings.GlobalizePath(path);
            try
            {
                if (flags == ModeFlags.Read) return File.Exists(fullPath) ? new FileAccess { _path = fullPath } : null;
                return new FileAccess { _path = fullPath, _writer = new StreamWriter(fullPath, false, new UTF8Encoding(false)) };
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// skipCr is ignored here and carriage returns stay in the text. In Godot, skipCr true
        /// drops them.
        /// </summary>
        public string GetAsText(bool skipCr = false) => File.ReadAllText(_path);

        public bool StoreString(string @string)
        {
            _writer.Write(@string);
            return true;
        }

        protected override void Dispose(bool disposing) => _writer?.Dispose();
    }

    public class Texture2D : Resource
    {
        internal int Width;
        internal int Height;

        public int GetWidth() => Width;
        public int GetHeight() => Height;
    }

    public static class ResourceLoader
    {
        public enum CacheMode
        {
            Reuse = 1
        }

        public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

        /// <summary>An image file as a Texture2D; a PNG's width and height come from its header.</summary>
        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            var fullPath = ProjectSettings.GlobalizePath(path);
            // Only Texture2D loads here and any other T gives null, whereas Godot loads every
            // resource type. cacheMode is ignored too, so each call builds a new Texture2D, where
            // Godot's Reuse would hand back the cached instance.
            if (typeof(T) != typeof(Texture2D) || !File.Exists(fullPath)) return null;
            var header = new byte[24];
            using (var stream = File.OpenRead(fullPath)) stream.ReadExactly(header, 0, Math.Min(24, (int)stream.Length));
            var isPng = header.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            int BigEndian(int offset) => header[offset] << 24 | header[offset + 1] << 16 | header[offset + 2] << 8 | header[offset + 3];
            // A file that is not a PNG, a JPEG for example, gets width and height 0 here, where
            // Godot would decode the image's real size.
            return new Texture2D { Width = isPng ? BigEndian(16) : 0, Height = isPng ? BigEndian(20) : 0 } as T;
        }
    }

    public class Json : Resource
    {
        /// <summary>Objects become Dictionary, arrays Array, every number Float; invalid text gives Nil.</summary>
        public static Variant ParseString(string jsonString)
        {
            try
            {
                using var document = JsonDocument.Parse(jsonString);
                return FromElement(document.RootElement);
            }
            catch (JsonException)
            {
                return default;
            }
        }

        public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
        {
            // fullPrecision is ignored here, so floats are written however Variant.AsString
            // formats them. In Godot, fullPrecision true writes them with extra digits.
            var builder = new StringBuilder();
            Write(builder, data, indent, sortKeys, "");
            return builder.ToString();
        }

        private static Variant FromElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dictionary = new Collections.Dictionary();
                    foreach (var property in element.EnumerateObject()) dictionary[property.Name] = FromElement(property.Value);
                    return dictionary;
                case JsonValueKind.Array:
                    return new Collections.Array(element.EnumerateArray().Select(FromElement));
                case JsonValueKind.String: return element.GetString();
                case JsonValueKind.Number: return element.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return default;
            }
        }

        private static void Write(StringBuilder builder, Variant value, string indent, bool sortKeys, string current)
        {
            var inner = current + indent;
            var newline = indent == "" ? "" : "\n";
            switch (value.VariantType)
            {
                case Variant.Type.Nil:
                    builder.Append("null");
                    break;
                case Variant.Type.Bool:
                case Variant.Type.Int:
                case Variant.Type.Float:
                    builder.Append(value.AsString());
                    break;
                case Variant.Type.Dictionary:
                    var pairs = value.AsGodotDictionary().ToList();
                    if (sortKeys) pairs = pairs.OrderBy(pair => pair.Key.AsString(), StringComparer.Ordinal).ToList();
                    builder.Append('{');
                    for (var index = 0; index < pairs.Count; index++)
                    {
                        builder.Append(index == 0 ? "" : ",").Append(newline).Append(inner).Append(JsonSerializer.Serialize(pairs[index].Key.AsString())).Append(indent == "" ? ":" : ": ");
                        Write(builder, pairs[index].Value, indent, sortKeys, inner);
                    }
                    builder.Append(pairs.Count > 0 ? newline + current : "").Append('}');
                    break;
                case Variant.Type.Array:
                    var items = value.AsGodotArray().ToList();
                    builder.Append('[');
                    for (var index = 0; index < items.Count; index++)
                    {
                        builder.Append(index == 0 ? "" : ",").Append(newline).Append(inner);
                        Write(builder, items[index], indent, sortKeys, inner);
                    }
                    builder.Append(items.Count > 0 ? newline + current : "").Append(']');
                    break;
                default:
                    builder.Append(JsonSerializer.Serialize(value.AsString()));
                    break;
            }
        }
    }
}
