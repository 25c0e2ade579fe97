/*
 * Gives scene objects their starting property values, converts manifest properties from Godot
 * Variants into MoonSharp values, and exposes objects to Lua scripts. Manifest data flows from
 * HydrateManifestProperties through DynValueFromVariant and DynValueFromDictionary into the
 * MakeStored helpers. Those helpers build tagged tables on StoredValueScript that carry a marker
 * key plus lower- and upper-case component keys. PlayerGui is seeded from StarterGui. Startup
 * player events fire at most once, and three timed passes clone server-side GUI templates into
 * PlayerGui. WrapObject hands each script context one cached proxy table per object, and that
 * table forwards reads and writes to GetMember and SetMember.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// The two if-chains are independent, so a class can get both a Value or Text default and the
    /// GUI block. Every assignment overwrites whatever the object already held under that key.
    /// </summary>
    private void ApplyClassDefaults(RbxObject obj)
    {
        // The class name is lowercased once here, so the pattern checks below ignore case.
        string className = obj.ClassName.ToLowerInvariant();
        if (className is "intvalue" or "numbervalue") obj.Values["Value"] = DynValue.NewNumber(0);
        else if (className == "boolvalue") obj.Values["Value"] = DynValue.False;
        else if (className == "stringvalue") obj.Values["Value"] = DynValue.NewString("");
        else if (className is "textlabel" or "textbutton" or "textbox") obj.Values["Text"] = DynValue.NewString("");
        if (IsGuiClass(obj.ClassName))
        {
            obj.Values["Visible"] = DynValue.True;
            obj.Values["Enabled"] = DynValue.True;
            obj.Values["Position"] = MakeStoredUDim2(new UDim2Value(0f, 0f, 0f, 0f));
            // ScreenGui and PlayerGui fill their parent with scale 1 on both axes. Every other GUI
            // class starts at a fixed 100 by 100 offset.
            obj.Values["Size"] = obj.ClassName.Equals("ScreenGui", StringComparison.OrdinalIgnoreCase) || obj.ClassName.Equals("PlayerGui", StringComparison.OrdinalIgnoreCase)
                ? MakeStoredUDim2(new UDim2Value(1f, 0f, 1f, 0f))
                : MakeStoredUDim2(new UDim2Value(0f, 100f, 0f, 100f));
            obj.Values["BackgroundColor3"] = MakeStoredColor(new Color(0.64f, 0.64f, 0.64f, 1f));
            obj.Values["BorderColor3"] = MakeStoredColor(Colors.Black);
            obj.Values["TextColor3"] = MakeStoredColor(Colors.Black);
            obj.Values["ImageColor3"] = MakeStoredColor(Colors.White);
            // Only ScreenGui starts fully transparent (1). All other GUI classes start opaque (0).
            obj.Values["BackgroundTransparency"] = DynValue.NewNumber(obj.ClassName.Equals("ScreenGui", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            obj.Values["TextTransparency"] = DynValue.NewNumber(0);
            obj.Values["ImageTransparency"] = DynValue.NewNumber(0);
            obj.Values["ZIndex"] = DynValue.NewNumber(1);
            obj.Values["TextScaled"] = DynValue.False;
        }
        else if (className is "seat" or "vehicleseat")
        {
            obj.Values["Disabled"] = DynValue.False;
            obj.Values["Throttle"] = DynValue.NewNumber(0);
            obj.Values["Steer"] = DynValue.NewNumber(0);
        }
        else if (className == "humanoid")
        {
            obj.Values["Health"] = DynValue.NewNumber(100);
            obj.Values["MaxHealth"] = DynValue.NewNumber(100);
            obj.Values["WalkSpeed"] = DynValue.NewNumber(16);
            obj.Values["JumpPower"] = DynValue.NewNumber(50);
            obj.Values["Sit"] = DynValue.False;
        }
    }

    /// <summary>
    /// Each manifest entry is converted with its class and property name as context. Nil results
    /// are skipped, so a default set earlier by ApplyClassDefaults survives an unreadable manifest
    /// value.
    /// </summary>
    private void HydrateManifestProperties(RbxObject obj, Godot.Collections.Dictionary properties)
    {
        foreach (var item in properties)
        {
            string key = item.Key.AsString();
            DynValue value = DynValueFromVariant(item.Value, obj.ClassName, key);
            if (!value.IsNil()) obj.Values[key] = value;
        }
    }

    /// <summary>
    /// The special cases are tested before the plain type mapping, and the order matters because
    /// both can match integers.
    /// </summary>
    private static DynValue DynValueFromVariant(Variant value, string className, string propertyName)
    {
        // A negative integer for an ObjectValue's Value yields nil, so hydration leaves that
        // property unset.
        if (className.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase) &&
            propertyName.Equals("Value", StringComparison.OrdinalIgnoreCase) &&
            value.VariantType == Variant.Type.Int && value.AsInt64() < 0)
        {
            return DynValue.Nil;
        }

        // This branch covers BrickColorValue.Value and any property named BrickColor or TeamColor,
        // on any class. Numbers are treated as brick color numbers, and strings are looked up by
        // name.
        if (((className.Equals("BrickColorValue", StringComparison.OrdinalIgnoreCase) &&
            propertyName.Equals("Value", StringComparison.OrdinalIgnoreCase)) ||
            propertyName.Equals("BrickColor", StringComparison.OrdinalIgnoreCase) ||
            propertyName.Equals("TeamColor", StringComparison.OrdinalIgnoreCase)) &&
            value.VariantType is Variant.Type.Int or Variant.Type.Float or Variant.Type.String)
        {
            if (value.VariantType == Variant.Type.Int) return MakeStoredBrickColor(value.AsInt32());
            // The cast truncates toward zero, so 21.9 becomes brick color number 21.
            if (value.VariantType == Variant.Type.Float) return MakeStoredBrickColor((int)value.AsDouble());
            return MakeStoredBrickColor(BrickColorNumberFromName(value.AsString()));
        }

        // Integers become Lua doubles, so int64 values beyond 2^53 lose precision. Types not
        // listed here, such as arrays, give nil.
        return value.VariantType switch
        {
            Variant.Type.Bool => DynValue.NewBoolean(value.AsBool()),
            Variant.Type.Int => DynValue.NewNumber(value.AsInt64()),
            Variant.Type.Float => DynValue.NewNumber(value.AsDouble()),
            Variant.Type.String => DynValue.NewString(value.AsString()),
            Variant.Type.Dictionary => DynValueFromDictionary(value.AsGodotDictionary(), propertyName),
            _ => DynValue.Nil
        };
    }

    private static DynValue DynValueFromDictionary(Godot.Collections.Dictionary dictionary, string propertyName)
    {
        string lowerName = propertyName.ToLowerInvariant();
        // This check runs before the x/y checks below. A UDim2 dictionary also has x and y keys
        // and would otherwise become a Vector2. Position and Size are read as UDim2 unless they
        // have x, y and z keys, which make a part's Vector3.
        if (IsUDim2Dictionary(dictionary) || (lowerName is "position" or "size" && !HasKeys(dictionary, "x", "y", "z")))
            return MakeStoredUDim2(UDim2FromDictionary(dictionary));
        // For each component, the lowercase key is tried first, then the uppercase key, then a
        // default of 1. HasKeys checks lowercase names only, so an uppercase-only dictionary is
        // read as a color only when the property name ends in color3.
        if (HasKeys(dictionary, "r", "g", "b") || lowerName.EndsWith("color3", StringComparison.OrdinalIgnoreCase))
            return MakeStoredColor(new Color(
                (float)GetDouble(dictionary, "r", GetDouble(dictionary, "R", 1)),
                (float)GetDouble(dictionary, "g", GetDouble(dictionary, "G", 1)),
                (float)GetDouble(dictionary, "b", GetDouble(dictionary, "B", 1)),
                1f));
        // The three-axis test must come before the two-axis test, because any dictionary with x, y
        // and z also has x and y. A dictionary with only uppercase X/Y/Z keys matches neither test
        // and returns nil.
        if (HasKeys(dictionary, "x", "y", "z"))
            return MakeStoredVector3(new Vector3(
                (float)GetDouble(dictionary, "x", GetDouble(dictionary, "X", 0)),
                (float)GetDouble(dictionary, "y", GetDouble(dictionary, "Y", 0)),
                (float)GetDouble(dictionary, "z", GetDouble(dictionary, "Z", 0))));
        if (HasKeys(dictionary, "x", "y"))
            return MakeStoredVector2(new Vector2(
                (float)GetDouble(dictionary, "x", GetDouble(dictionary, "X", 0)),
                (float)GetDouble(dictionary, "y", GetDouble(dictionary, "Y", 0))));
        return DynValue.Nil;
    }

    /// <summary>
    /// A dictionary counts as UDim2 only when both x and y hold nested dictionaries. Plain numeric
    /// x/y fail this check.
    /// </summary>
    private static bool IsUDim2Dictionary(Godot.Collections.Dictionary dictionary)
    {
        return dictionary.TryGetValue("x", out Variant x) &&
            dictionary.TryGetValue("y", out Variant y) &&
            x.VariantType == Variant.Type.Dictionary &&
            y.VariantType == Variant.Type.Dictionary;
    }

    /// <summary>
    /// Each axis reads scale and offset from its nested dictionary. Lowercase keys are tried before
    /// capitalized ones, and 0 is the final fallback.
    /// </summary>
    private static UDim2Value UDim2FromDictionary(Godot.Collections.Dictionary dictionary)
    {
        var x = GetDictionary(dictionary, "x");
        var y = GetDictionary(dictionary, "y");
        return new UDim2Value(
            (float)GetDouble(x, "scale", GetDouble(x, "Scale", 0)),
            (float)GetDouble(x, "offset", GetDouble(x, "Offset", 0)),
            (float)GetDouble(y, "scale", GetDouble(y, "Scale", 0)),
            (float)GetDouble(y, "offset", GetDouble(y, "Offset", 0)));
    }

    /// <summary>
    /// The key match is case-sensitive, and every key must be present. An empty key list returns
    /// true.
    /// </summary>
    private static bool HasKeys(Godot.Collections.Dictionary dictionary, params string[] keys)
    {
        return keys.All(key => dictionary.ContainsKey(key));
    }

    /// <summary>
    /// Both spellings of each component are stored, so scripts can read v.x or v.X. The __vector3
    /// marker identifies the table's kind.
    /// </summary>
    private static DynValue MakeStoredVector3(Vector3 value)
    {
        var table = NewStoredTable();
        table.Set("__vector3", DynValue.True);
        table.Set("x", DynValue.NewNumber(value.X));
        table.Set("y", DynValue.NewNumber(value.Y));
        table.Set("z", DynValue.NewNumber(value.Z));
        table.Set("X", DynValue.NewNumber(value.X));
        table.Set("Y", DynValue.NewNumber(value.Y));
        table.Set("Z", DynValue.NewNumber(value.Z));
        return DynValue.NewTable(table);
    }

    private static DynValue MakeStoredVector2(Vector2 value)
    {
        var table = NewStoredTable();
        table.Set("__vector2", DynValue.True);
        table.Set("x", DynValue.NewNumber(value.X));
        table.Set("y", DynValue.NewNumber(value.Y));
        table.Set("X", DynValue.NewNumber(value.X));
        table.Set("Y", DynValue.NewNumber(value.Y));
        return DynValue.NewTable(table);
    }

    private static DynValue MakeStoredColor(Color value)
    {
        var table = NewStoredTable();
        table.Set("__color3", DynValue.True);
        table.Set("r", DynValue.NewNumber(value.R));
        table.Set("g", DynValue.NewNumber(value.G));
        table.Set("b", DynValue.NewNumber(value.B));
        table.Set("R", DynValue.NewNumber(value.R));
        table.Set("G", DynValue.NewNumber(value.G));
        table.Set("B", DynValue.NewNumber(value.B));
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// The table is tagged __color3 as well as __brickcolor, so code that accepts colors also
    /// accepts it. Number and name are stored in both capitalizations.
    /// </summary>
    private static DynValue MakeStoredBrickColor(int number)
    {
        Color color = BrickColorFromNumber(number);
        var table = NewStoredTable();
        table.Set("__color3", DynValue.True);
        table.Set("__brickcolor", DynValue.True);
        table.Set("r", DynValue.NewNumber(color.R));
        table.Set("g", DynValue.NewNumber(color.G));
        table.Set("b", DynValue.NewNumber(color.B));
        table.Set("R", DynValue.NewNumber(color.R));
        table.Set("G", DynValue.NewNumber(color.G));
        table.Set("B", DynValue.NewNumber(color.B));
        table.Set("Number", DynValue.NewNumber(number));
        table.Set("number", DynValue.NewNumber(number));
        table.Set("Name", DynValue.NewString(BrickColorNameFromNumber(number)));
        table.Set("name", DynValue.NewString(BrickColorNameFromNumber(number)));
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// The UDim2 is stored as four flat fields, not as nested x and y tables like the manifest
    /// form.
    /// </summary>
    private static DynValue MakeStoredUDim2(UDim2Value value)
    {
        var table = NewStoredTable();
        table.Set("__udim2", DynValue.True);
        table.Set("xScale", DynValue.NewNumber(value.XScale));
        table.Set("xOffset", DynValue.NewNumber(value.XOffset));
        table.Set("yScale", DynValue.NewNumber(value.YScale));
        table.Set("yOffset", DynValue.NewNumber(value.YOffset));
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// Stored value tables belong to StoredValueScript, not to a per-context engine like the
    /// proxies built in WrapObject.
    /// </summary>
    private static Table NewStoredTable()
    {
        return new Table(StoredValueScript);
    }

    /// <summary>
    /// This runs only while PlayerGui has no children, which keeps a second call from cloning
    /// StarterGui again. It iterates a snapshot of StarterGui's children.
    /// </summary>
    private void HydratePlayerGuiFromStarterGui()
    {
        if (_starterGui == null || _playerGui == null || _playerGui.Children.Count > 0) return;
        foreach (RbxObject child in _starterGui.Children.ToArray())
        {
            var clone = CloneObject(child);
            SetParent(clone, _playerGui, true);
        }
    }

    /// <summary>
    /// Both flags are updated before any event fires, so a handler that calls back in returns
    /// early. Objects are passed to handlers as their negated Id.
    /// </summary>
    private void FireBootstrapEventsIfNeeded()
    {
        if (_bootstrapEventsPending == false || _bootstrapEventsFired || _localPlayer == null) return;
        _bootstrapEventsPending = false;
        _bootstrapEventsFired = true;

        DynValue playerId = DynValue.NewNumber(-_localPlayer.Id);
        FireEvent(GetEvent(_players, "PlayerAdded"), playerId);
        FireEvent(GetEvent(_players, "ChildAdded"), playerId);
        // The character is resolved by path with class Model before CharacterAdded fires. A
        // Changed notification for Character follows.
        var character = ResolvePath("game.Players.LocalPlayer.Character", "Model");
        FireEvent(GetEvent(_localPlayer, "CharacterAdded"), DynValue.NewNumber(-character.Id));
        FireChanged(_localPlayer, "Character");
    }

    private void ScheduleLegacyGuiTemplateRescue()
    {
        // This queues three passes relative to the current clock. At clock 10, they wake at 12, 16
        // and 24.
        foreach (double delay in new[] { 2.0, 6.0, 14.0 })
        {
            _timedActions.Add(new TimedAction
            {
                WakeAt = _clock + delay,
                Action = RescueLegacyGuiTemplates
            });
        }
    }

    private void RescueLegacyGuiTemplates()
    {
        if (_playerGui == null) return;
        // The pass iterates a snapshot of all objects, because cloning can add entries to
        // _objectsById. A template is skipped when PlayerGui already has a child with the same
        // name, ignoring case, so later passes do not duplicate earlier clones. Each clone is
        // counted, recorded and followed by a report-write request.
        foreach (var template in _objectsById.Values.ToArray())
        {
            if (IsLegacyGuiTemplateRoot(template) == false) continue;
            if (_playerGui.Children.Any(child => child.Name.Equals(template.Name, StringComparison.OrdinalIgnoreCase))) continue;

            var clone = CloneObject(template);
            SetParent(clone, _playerGui, true);
            _legacyGuiTemplateClones++;
            RecordResult(CurrentObjectPath(template), "", "cloned-gui-template", "Server-side GUI template cloned into PlayerGui because no live client copy existed.");
            RequestReportWrite();
        }
    }

    /// <summary>
    /// A template root must be a GUI class holding a runnable local script. It must not sit under
    /// PlayerGui or StarterGui, and it must sit under ServerScriptService, ServerStorage or
    /// ReplicatedStorage.
    /// </summary>
    private bool IsLegacyGuiTemplateRoot(RbxObject obj)
    {
        if (IsGuiClass(obj.ClassName) == false) return false;
        if (ContainsRunnableLocalScript(obj) == false) return false;
        if (IsDescendantOf(obj, _playerGui) || IsDescendantOf(obj, _starterGui)) return false;
        if (IsInServerTemplateContainer(obj) == false) return false;
        // If any ancestor also qualifies, only that outer ancestor counts as the root, so nested
        // GUI pieces are not cloned separately.
        for (RbxObject parent = obj.Parent; parent != null; parent = parent.Parent)
        {
            if (IsGuiClass(parent.ClassName) && ContainsRunnableLocalScript(parent) && IsInServerTemplateContainer(parent)) return false;
        }
        return true;
    }

    private static bool ContainsRunnableLocalScript(RbxObject obj)
    {
        // A local script counts here only when its source path is non-empty.
        return SelfAndDescendants(obj).Any(child => IsLocalScriptObject(child) && child.ScriptSourcePath != "");
    }

    private bool IsInServerTemplateContainer(RbxObject obj)
    {
        return IsDescendantOf(obj, ExistingObjectByPath("game.ServerScriptService")) ||
            IsDescendantOf(obj, ExistingObjectByPath("game.ServerStorage")) ||
            IsDescendantOf(obj, ExistingObjectByPath("game.ReplicatedStorage"));
    }

    /// <summary>
    /// Null or destroyed objects give nil. Otherwise the proxy is cached per context by object Id,
    /// so repeated wraps return the same table. The table stores only the Id, and member reads and
    /// writes go through its metatable.
    /// </summary>
    private DynValue WrapObject(ScriptContext context, RbxObject obj)
    {
        if (obj == null || obj.Destroyed) return DynValue.Nil;
        if (context.ObjectTables.TryGetValue(obj.Id, out var cached)) return DynValue.NewTable(cached);

        var table = new Table(context.Engine);
        // The proxy is cached before its metatable is built.
        context.ObjectTables[obj.Id] = table;
        table.Set("__zoetrope_object_id", DynValue.NewNumber(obj.Id));

        var meta = new Table(context.Engine);
        meta.Set("__index", Callback((_, args) =>
        {
            string memberName = Arg(args, 1).CastToString();
            return GetMember(context, obj, memberName);
        }, "Zoetrope.__index"));
        meta.Set("__newindex", Callback((_, args) =>
        {
            string memberName = Arg(args, 1).CastToString();
            SetMember(context, obj, memberName, Arg(args, 2));
            return DynValue.Nil;
        }, "Zoetrope.__newindex"));
        // When the path is empty, tostring falls back to the object's name.
        meta.Set("__tostring", Callback((_, _) => DynValue.NewString(obj.Path == "" ? obj.Name : obj.Path), "Zoetrope.__tostring"));
        table.MetaTable = meta;
        return DynValue.NewTable(table);
    }
}
