/*
 * Maps script property writes and reads on wrapped objects onto Godot nodes and stored values, and
 * builds the Lua tables that scripts see as library globals. SetMember dispatches on the
 * lowercased key: many cases store the value, then push it into the node, GUI, humanoid, actuator
 * or vehicle state. GetNodeProperty reads back, preferring live node state and falling back to
 * stored values with defaults. RbxUtility.Create chains a class-name call into a property-table
 * call that reuses SetMember. _G shares one _globals dictionary across script engines, and vectors
 * are plain tables sharing one lazily built metatable per context.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// Matching ignores case, so "CFrame" and "cframe" reach the same branch; unlisted keys fall to
    /// default and are only stored. Several branches store under RobloxPropertyName(key) instead of
    /// the key as given.
    /// </summary>
    private void SetMember(ScriptContext context, RbxObject obj, string key, DynValue value)
    {
        switch (key.ToLowerInvariant())
        {
            case "name":
                // Renaming also renames the Godot node, then fires the Changed event for "Name"
                // and refreshes the teams board.
                obj.Name = value.CastToString();
                if (obj.Node is not null) obj.Node.Name = obj.Name;
                FireChanged(obj, "Name");
                RefreshTeamsBoard();
                break;
            case "parent":
                // Parent is never put in Values; the hierarchy changes only through SetParent,
                // with the same flag that Instance.new and the Create helpers pass.
                SetParent(obj, ObjectFromDyn(value), true);
                break;
            case "velocity":
                // The vector is parsed before storing, so the node gets the same value that was
                // stored, and the actuator is updated last.
                var velocity = VectorFromDyn(value);
                StoreValue(obj, key, value);
                SetVelocity(obj, velocity);
                UpdateActuatorValue(obj, key, value);
                break;
            case "rotvelocity":
            case "rotationalvelocity":
            case "angularvelocity":
            // These keys are only stored and forwarded to UpdateActuatorValue; nothing here moves
            // the node directly.
            case "p":
            case "d":
                StoreValue(obj, key, value);
                UpdateActuatorValue(obj, key, value);
                break;
            case "force":
            case "maxforce":
            case "maxtorque":
                StoreValue(obj, RobloxPropertyName(key), value);
                UpdateActuatorValue(obj, key, value);
                break;
            case "cframe":
            case "coordinateframe":
                StoreValue(obj, key, value);
                // A Camera's CFrame goes through ApplyCameraProperty, so it keeps facing a stored Focus.
                if (obj.ClassName.Equals("Camera", StringComparison.OrdinalIgnoreCase)) ApplyCameraProperty(obj, key, value); else SetCFrame(obj, CFrameFromDyn(value));
                // UpdateActuatorValue runs for cameras and parts alike.
                UpdateActuatorValue(obj, key, value);
                break;
            case "focus":
            case "cameratype":
                StoreValue(obj, key, value);
                // Focus and CameraType are stored on any class but only take effect on a Camera.
                if (obj.ClassName.Equals("Camera", StringComparison.OrdinalIgnoreCase)) ApplyCameraProperty(obj, key, value);
                break;
            case "rotation":
                // Only stored; GetNodeProperty reads it back under "Rotation" with a default of 0.
                StoreValue(obj, key, value);
                break;
            case "position":
                StoreValue(obj, key, value);
                // GUI objects re-apply all their GUI properties from the stored values instead of
                // moving a 3D node.
                if (IsGuiClass(obj.ClassName))
                {
                    ApplyGuiProperties(obj);
                    break;
                }
                // Stud values are multiplied by StudScale into Godot units, and GetNodeProperty
                // divides by it on read, so (10,0,0) comes back as (10,0,0). Objects without a
                // Node3D keep only the stored value.
                if (obj.Node is Node3D node) node.GlobalPosition = VectorFromDyn(value) * StudScale;
                break;
            case "size":
                StoreValue(obj, key, value);
                if (IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj); else SetPartSize(obj, VectorFromDyn(value));
                break;
            case "health":
                // A non-numeric health is treated as 0.
                SetHealth(obj, value.Type == DataType.Number ? value.Number : 0);
                break;
            case "maxhealth":
            case "walkspeed":
            case "jumppower":
            case "jumpheight":
            case "sit":
            case "jump":
            case "platformstand":
            case "walktopoint":
            case "walktopart":
                SetHumanoidMember(obj, key, value);
                break;
            case "throttle":
            case "steer":
            case "maxspeed":
            case "torque":
            case "turnspeed":
                StoreValue(obj, RobloxPropertyName(key), value);
                RefreshVehicleState(obj);
                break;
            case "part0":
            case "part1":
                StoreValue(obj, RobloxPropertyName(key), NormalizeObjectValueAssignment(context, obj, value));
                break;
            case "targetfilter":
                StoreValue(obj, RobloxPropertyName(key), NormalizeObjectValueAssignment(context, obj, value));
                break;
            case "c0":
            case "c1":
                StoreValue(obj, RobloxPropertyName(key), value);
                break;
            case "transparency":
                StoreValue(obj, key, value);
                // A non-numeric transparency becomes 0. Reads of Transparency come from the node's
                // "roblox_transparency" metadata, not from Values.
                SetTransparency(obj.Node, value.Type == DataType.Number ? (float)value.Number : 0f);
                break;
            case "cancollide":
                StoreValue(obj, key, value);
                // CastToBool follows Lua truthiness: nil and false give false, any other value
                // gives true.
                SetCanCollide(obj.Node, value.CastToBool());
                break;
            case "anchored":
            case "disabled":
            case "enabled":
            case "visible":
                // Anchored, Disabled, Enabled and Visible are stored; only GUI classes get an
                // immediate refresh here.
                StoreValue(obj, key, value);
                if (IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj);
                break;
            case "brickcolor":
            case "color":
                StoreValue(obj, key, value);
                if (IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj); else SetColor(obj.Node, ColorFromDyn(value));
                break;
            case "teamcolor":
            case "team":
            case "neutral":
                StoreValue(obj, RobloxPropertyName(key), value);
                RefreshTeamsBoard();
                break;
            case "text":
                // Text is stored as a string, so assigning the number 5 stores "5".
                StoreValue(obj, key, DynValue.NewString(value.CastToString()));
                SetTextOnGodotLabels(obj, value.CastToString());
                if (IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj);
                break;
            case "image":
            case "backgroundcolor3":
            case "bordercolor3":
            case "textcolor3":
            case "imagecolor3":
            case "backgroundtransparency":
            case "texttransparency":
            case "imagetransparency":
            case "textscaled":
            case "zindex":
            case "font":
            case "active":
                StoreValue(obj, key, value);
                if (IsGuiClass(obj.ClassName)) ApplyGuiProperties(obj);
                break;
            case "value":
                // Value goes through the same normalization as Part0, Part1 and TargetFilter
                // before storing, and the teams board is refreshed afterwards.
                StoreValue(obj, key, NormalizeObjectValueAssignment(context, obj, value));
                RefreshTeamsBoard();
                break;
            case "onserverinvoke":
            case "onclientinvoke":
            case "oninvoke":
                StoreCallback(context, obj, RobloxPropertyName(key), value);
                break;
            default:
                StoreValue(obj, key, value);
                break;
        }
    }

    /// <summary>
    /// Keys with no match, and mouse-only keys asked of a non-mouse object, reach the final return
    /// and read as nil.
    /// </summary>
    private DynValue GetNodeProperty(ScriptContext context, RbxObject obj, string key)
    {
        switch (key.ToLowerInvariant())
        {
            case "distributedgametime": return DynValue.NewNumber(_clock);
            case "position":
                // Live node position is divided by StudScale back into studs; without a Node3D the
                // stored value or a zero vector is returned.
                if (obj.Node is Node3D posNode) return MakeVector(context, posNode.GlobalPosition / StudScale);
                return StoredValueForContext(context, obj, key, MakeVector(context, Vector3.Zero));
            case "velocity":
                // Velocity is read live from rigid or character bodies; any other object gives its
                // stored value or nil.
                if (obj.Node is RigidBody3D body) return MakeVector(context, body.LinearVelocity / StudScale);
                if (obj.Node is CharacterBody3D character) return MakeVector(context, character.Velocity / StudScale);
                return StoredValueForContext(context, obj, key, DynValue.Nil);
            case "rotvelocity":
            case "rotationalvelocity":
            case "angularvelocity":
            case "force":
            case "maxforce":
            case "maxtorque":
                return StoredValueForContext(context, obj, key, MakeVector(context, Vector3.Zero));
            case "cframe":
                // Only "cframe" falls back to a stored value; "coordinateframe" below returns
                // identity when there is no Node3D.
                if (obj.Node is Node3D cframeNode) return MakeCFrame(context, ScaleTransform(cframeNode.GlobalTransform, 2f));
                return StoredValueForContext(context, obj, key, MakeCFrame(context, Transform3D.Identity));
            case "coordinateframe":
                return obj.Node is Node3D coordinateNode ? MakeCFrame(context, ScaleTransform(coordinateNode.GlobalTransform, 2f)) : MakeCFrame(context, Transform3D.Identity);
            case "focus": return StoredValueForContext(context, obj, "Focus", MakeCFrame(context, Transform3D.Identity));
            case "cameratype": return StoredValueForContext(context, obj, "CameraType", DynValue.NewString("Custom"));
            case "rotation": return StoredValueForContext(context, obj, "Rotation", DynValue.NewNumber(0));
            case "absolutesize": return MakeVector2(context, AbsoluteSizeFor(obj));
            case "absoluteposition": return MakeVector2(context, AbsolutePositionFor(obj));
            case "size":
                // The "olympic_size" node metadata wins over the stored Size, and the default is
                // (1,1,1).
                if (obj.Node is not null && obj.Node.HasMeta("olympic_size")) return MakeVector(context, VariantToVector(obj.Node.GetMeta("olympic_size")));
                return StoredValueForContext(context, obj, key, MakeVector(context, Vector3.One));
            case "anchored":
                // A stored Anchored wins; otherwise it is true only when the node carries
                // "roblox_anchored" set true.
                return StoredValueForContext(context, obj, key, DynValue.NewBoolean(obj.Node?.HasMeta("roblox_anchored") == true && obj.Node.GetMeta("roblox_anchored").AsBool()));
            case "cancollide":
                // Missing metadata reads as true: with no node or no "roblox_can_collide", HasMeta
                // is not true, so the left side of the OR is true.
                return DynValue.NewBoolean(obj.Node?.HasMeta("roblox_can_collide") != true || obj.Node.GetMeta("roblox_can_collide").AsBool());
            case "transparency":
                return DynValue.NewNumber(obj.Node?.HasMeta("roblox_transparency") == true ? obj.Node.GetMeta("roblox_transparency").AsDouble() : 0d);
            case "health": return DynValue.NewNumber(GetHealth(obj));
            case "maxhealth":
                // With a node, humanoid numbers come from the controller; without one the stored
                // values default to 100, 16 and 50.
                return obj.Node is not null ? DynValue.NewNumber(GetControllerNumber(obj, "max_health", 100.0)) : StoredValueForContext(context, obj, "MaxHealth", DynValue.NewNumber(100));
            case "walkspeed":
                return obj.Node is not null ? DynValue.NewNumber(GetControllerNumber(obj, "speed", 8.0) / StudScale) : StoredValueForContext(context, obj, "WalkSpeed", DynValue.NewNumber(16));
            case "jumppower":
                // Jump velocity is divided by 0.21, so the controller default 10.5 reads as 10.5 /
                // 0.21 = 50, the same as the node-less default.
                return obj.Node is not null ? DynValue.NewNumber(GetControllerNumber(obj, "jump_velocity", 10.5) / 0.21) : StoredValueForContext(context, obj, "JumpPower", DynValue.NewNumber(50));
            case "sit":
            case "platformstand":
            case "disabled":
            case "enabled":
            case "visible":
            case "text":
            case "part0":
            case "part1":
            case "targetfilter":
            case "occupant":
            case "team":
                // These keys go through ReferenceValueForContext with DefaultPropertyValue
                // supplied as the fallback.
                return ReferenceValueForContext(context, obj, key, DefaultPropertyValue(context, obj, key));
            // C0, C1, the vehicle keys and the walk-to keys are returned through
            // StoredValueForContext with DefaultPropertyValue as the fallback.
            case "c0":
            case "c1":
            // Numbers such as a reversing Throttle of -1 are read as stored, not as object references.
            case "throttle":
            case "steer":
            case "maxspeed":
            case "torque":
            case "turnspeed":
            case "walktopoint":
            case "walktopart":
                return StoredValueForContext(context, obj, key, DefaultPropertyValue(context, obj, key));
            case "value": return ObjectValueForContext(context, obj, key, DefaultPropertyValue(context, obj, key));
            // TargetPoint is answered for any object from the mouse's Hit "p" field, or a zero
            // vector when there is no mouse.
            case "targetpoint": return _mouse != null ? GetMember(context, _mouse, "Hit").Table.Get("p") : MakeVector(context, Vector3.Zero);
            case "unitray":
                if (obj == _mouse) return MakeMouseRay(context);
                break;
            case "viewsizey": return DynValue.NewNumber(GetViewport().GetVisibleRect().Size.Y);
            // Both keys return the visible viewport width.
            case "viewizex": case "viewsizex": return DynValue.NewNumber(GetViewport().GetVisibleRect().Size.X);
            // X and Y give the viewport mouse position only when asked of the mouse object;
            // elsewhere they fall through to nil.
            case "x": if (obj == _mouse) return DynValue.NewNumber(GetViewport().GetMousePosition().X); break;
            case "y": if (obj == _mouse) return DynValue.NewNumber(GetViewport().GetMousePosition().Y); break;
            // A child named Torso is tried first, then HumanoidRootPart, then the first child with
            // a 3D node; with none, WrapObject gets null.
            case "primarypart": return WrapObject(context, FindChild(obj, "Torso") ?? FindChild(obj, "HumanoidRootPart") ?? obj.Children.FirstOrDefault(child => child.Node is Node3D));
            case "hit": if (obj == _mouse) return MakeCFrame(context, MouseHitTransform()); break;
            case "target": if (obj == _mouse) return WrapObject(context, MouseTarget()); break;
        }
        return DynValue.Nil;
    }

    /// <summary>
    /// The name is trimmed and lowercased, so " RbxGui " matches; an unknown name gives an empty
    /// table, never nil.
    /// </summary>
    private DynValue LoadLegacyLibrary(ScriptContext context, string name)
    {
        return name.Trim().ToLowerInvariant() switch
        {
            "rbxutility" => DynValue.NewTable(MakeRbxUtilityLibrary(context)),
            "rbxgui" => DynValue.NewTable(MakeRbxGuiLibrary(context)),
            _ => DynValue.NewTable(new Table(context.Engine))
        };
    }

    /// <summary>
    /// Create and create share one function value.
    /// </summary>
    private Table MakeRbxUtilityLibrary(ScriptContext context)
    {
        Table table = new(context.Engine);
        DynValue create = MakeLegacyCreateFunction(context);
        table.Set("Create", create);
        table.Set("create", create);
        table.Set("DecodeJSON", Callback((_, args) => JsonDecodeDyn(context, StringArg(args, 0)), "RbxUtility.DecodeJSON"));
        table.Set("EncodeJSON", Callback((_, args) => DynValue.NewString(JsonEncodeDyn(Arg(args, 0), 0)), "RbxUtility.EncodeJSON"));
        return table;
    }

    /// <summary>
    /// Create is curried: Create("Frame") captures the class name and returns a function, and each
    /// call of that function builds a new object named after the class. Create("Frame"){Name = "A",
    /// child} makes a Frame named "A" and parents child to it.
    /// </summary>
    private DynValue MakeLegacyCreateFunction(ScriptContext context)
    {
        return Callback((_, args) =>
        {
            string className = StringArg(args, 0, "Instance");
            return Callback((_, propertyArgs) =>
            {
                RbxObject obj = NewObject(className, className);
                DynValue properties = Arg(propertyArgs, 0);
                // A missing or non-table argument still returns a bare object.
                if (properties.Type == DataType.Table && properties.Table is not null) ApplyLegacyCreateProperties(context, obj, properties.Table);
                return WrapObject(context, obj);
            }, "RbxUtility.Create." + className);
        }, "RbxUtility.Create");
    }

    private void ApplyLegacyCreateProperties(ScriptContext context, RbxObject obj, Table properties)
    {
        foreach (TablePair pair in properties.Pairs)
        {
            // Array entries are treated as children; entries that are not objects are skipped.
            if (pair.Key.Type == DataType.Number)
            {
                RbxObject? child = ObjectFromDyn(pair.Value);
                if (child is not null) SetParent(child, obj, true);
                continue;
            }
            string key = pair.Key.CastToString();
            // Keys that cast to an empty string are skipped; every other key is assigned through
            // SetMember, so Create triggers the same side effects as a script assignment.
            if (key == "") continue;
            SetMember(context, obj, key, pair.Value);
        }
    }

    private Table MakeRbxGuiLibrary(ScriptContext context)
    {
        Table table = new(context.Engine);
        table.Set("CreateScrollingFrame", Callback((_, _) =>
        {
            RbxObject scrollFrame = NewObject("ScrollFrame", "Frame");
            RbxObject up = NewObject("ScrollUp", "TextButton");
            RbxObject down = NewObject("ScrollDown", "TextButton");
            // Text is written straight into Values, so no GUI apply or Changed event runs for
            // these buttons.
            up.Values["Text"] = DynValue.NewString("^");
            down.Values["Text"] = DynValue.NewString("v");
            DynValue recalculate = Callback((_, _) => DynValue.Nil, "RbxGui.RecalculateScroll");
            // Four values are returned: the frame, the up button, the down button and a
            // recalculate function that returns nil.
            return DynValue.NewTuple(WrapObject(context, scrollFrame), WrapObject(context, up), WrapObject(context, down), recalculate);
        }, "RbxGui.CreateScrollingFrame"));
        table.Set("CreateStyledMessageDialog", Callback((_, args) =>
        {
            RbxObject dialog = NewObject("MessageDialog", "Frame");
            // The dialog starts hidden, with the title and message labels parented under it.
            dialog.Values["Visible"] = DynValue.False;
            RbxObject title = NewObject("Title", "TextLabel");
            title.Values["Text"] = DynValue.NewString(StringArg(args, 0));
            SetParent(title, dialog, true);
            RbxObject message = NewObject("Message", "TextLabel");
            message.Values["Text"] = DynValue.NewString(StringArg(args, 1));
            SetParent(message, dialog, true);
            return WrapObject(context, dialog);
        }, "RbxGui.CreateStyledMessageDialog"));
        return table;
    }

    private Table MakeInstanceLibrary(ScriptContext context)
    {
        Table table = new(context.Engine);
        table.Set("new", Callback((_, args) =>
        {
            string className = StringArg(args, 0, "Instance");
            RbxObject obj = NewObject(className, className);
            // GetEvent is called for each default event so they exist on the object before it is
            // returned; its results are discarded.
            foreach (string evt in DefaultEventsFor(className)) GetEvent(obj, evt);
            RbxObject? parent = ObjectArg(args, 1);
            // The parent is set only when the second argument is an object, and only after the
            // default events exist.
            if (parent is not null) SetParent(obj, parent, true);
            return WrapObject(context, obj);
        }, "Instance.new"));
        return table;
    }

    /// <summary>
    /// The returned table never holds raw fields, so every read hits __index and every write hits
    /// __newindex, and all of them go to the shared _globals dictionary.
    /// </summary>
    private Table MakeGlobalTable(ScriptContext context)
    {
        Table table = new(context.Engine);
        Table mt = new(context.Engine);
        mt.Set("__index", Callback((_, args) =>
        {
            string key = GlobalKey(Arg(args, 1));
            return _globals.TryGetValue(key, out DynValue value) ? GlobalValueForContext(context, key, value) : DynValue.Nil;
        }, "_G.__index"));
        mt.Set("__newindex", Callback((_, args) =>
        {
            string key = GlobalKey(Arg(args, 1));
            DynValue value = Arg(args, 2);
            // Assigning nil removes both the value and its owner record.
            if (value.IsNil())
            {
                _globals.Remove(key);
                _globalOwners.Remove(key);
            }
            else if (value.Type == DataType.Table && value.Table is not null)
            {
                // Tables are kept by reference together with the engine that stored them; other
                // values are cloned for storage and have no owner.
                _globals[key] = value;
                _globalOwners[key] = context.Engine;
            }
            else
            {
                _globals[key] = CloneDynValueForStorage(value, 0);
                _globalOwners.Remove(key);
            }
            // The teams board is refreshed after every write to _G.
            RefreshTeamsBoard();
            return DynValue.Nil;
        }, "_G.__newindex"));
        table.MetaTable = mt;
        return table;
    }

    private DynValue GlobalValueForContext(ScriptContext context, string key, DynValue value)
    {
        // Only the engine that stored a table gets that same table back; other engines, and all
        // non-table values, receive CloneDynValueForContext's result.
        if (value.Type == DataType.Table && value.Table is not null && _globalOwners.TryGetValue(key, out MoonSharp.Interpreter.Script? owner) && owner == context.Engine)
            return value;
        return CloneDynValueForContext(context, value);
    }

    private static string GlobalKey(DynValue value)
    {
        if (value.Type == DataType.String) return value.String;
        // Numbers are formatted with the invariant culture, so _G[1] and _G["1"] both map to the
        // key "1" and share one slot.
        if (value.Type == DataType.Number) return value.Number.ToString(CultureInfo.InvariantCulture);
        return value.CastToString();
    }

    private Table MakeVector3Library(ScriptContext context)
    {
        Table table = new(context.Engine);
        // Each component is cast from double to float before building the vector.
        table.Set("new", Callback((_, args) => MakeVector(context, new Vector3((float)NumberArg(args, 0), (float)NumberArg(args, 1), (float)NumberArg(args, 2))), "Vector3.new"));
        return table;
    }

    private DynValue MakeVector(ScriptContext context, Vector3 value)
    {
        // The metatable is built on the first vector made in a context and then shared by every
        // later vector of that context.
        context.VectorMetatable ??= BuildVectorMetatable(context);
        Table table = new(context.Engine);
        // Both lowercase and uppercase components are raw fields, so v.x and v.X never reach
        // __index; the "__vector3" field marks the table as a vector.
        table.Set("__vector3", DynValue.True);
        table.Set("x", DynValue.NewNumber(value.X));
        table.Set("y", DynValue.NewNumber(value.Y));
        table.Set("z", DynValue.NewNumber(value.Z));
        table.Set("X", DynValue.NewNumber(value.X));
        table.Set("Y", DynValue.NewNumber(value.Y));
        table.Set("Z", DynValue.NewNumber(value.Z));
        table.MetaTable = context.VectorMetatable;
        return DynValue.NewTable(table);
    }

    private Table BuildVectorMetatable(ScriptContext context)
    {
        Table mt = new(context.Engine);
        mt.Set("__index", Callback((_, args) =>
        {
            Table t = Arg(args, 0).Table;
            // __index runs only for keys the raw table lacks, and the key is lowercased, so
            // Magnitude and magnitude both work.
            string key = Arg(args, 1).CastToString().ToLowerInvariant();
            Vector3 v = VectorFromTable(t);
            return key switch
            {
                "magnitude" => DynValue.NewNumber(v.Length()),
                "unit" => MakeVector(context, v.LengthSquared() > 0.0000001f ? v.Normalized() : Vector3.Zero),
                "dot" => Method((_, methodArgs) => DynValue.NewNumber(v.Dot(VectorFromDyn(Arg(methodArgs, 0)))), "Vector3.Dot"),
                "cross" => Method((_, methodArgs) => MakeVector(context, v.Cross(VectorFromDyn(Arg(methodArgs, 0)))), "Vector3.Cross"),
                _ => SafeRawGet(t, key)
            };
        }, "Vector3.__index"));
        mt.Set("__add", Callback((_, args) => MakeVector(context, VectorFromDyn(Arg(args, 0)) + VectorFromDyn(Arg(args, 1))), "Vector3.__add"));
        mt.Set("__sub", Callback((_, args) => MakeVector(context, VectorFromDyn(Arg(args, 0)) - VectorFromDyn(Arg(args, 1))), "Vector3.__sub"));
        mt.Set("__unm", Callback((_, args) => MakeVector(context, -VectorFromDyn(Arg(args, 0))), "Vector3.__unm"));
        mt.Set("__mul", Callback((_, args) =>
        {
            DynValue left = Arg(args, 0);
            DynValue right = Arg(args, 1);
            // A number on either side scales the vector, so 2 * (1,2,3) gives (2,4,6); two vectors
            // multiply component by component.
            if (left.Type == DataType.Number) return MakeVector(context, VectorFromDyn(right) * (float)left.Number);
            if (right.Type == DataType.Number) return MakeVector(context, VectorFromDyn(left) * (float)right.Number);
            return MakeVector(context, VectorFromDyn(left) * VectorFromDyn(right));
        }, "Vector3.__mul"));
        mt.Set("__div", Callback((_, args) =>
        {
            // The right operand is turned into a divisor by VectorDivisor before the
            // component-wise division.
            return MakeVector(context, VectorFromDyn(Arg(args, 0)) / VectorDivisor(Arg(args, 1)));
        }, "Vector3.__div"));
        mt.Set("__tostring", Callback((_, args) =>
        {
            Vector3 v = VectorFromDyn(Arg(args, 0));
            // The invariant culture keeps "." as the decimal point whatever the locale, so (1.5,
            // 0, 2) prints as "1.5, 0, 2".
            return DynValue.NewString(string.Create(CultureInfo.InvariantCulture, $"{v.X}, {v.Y}, {v.Z}"));
        }, "Vector3.__tostring"));
        return mt;
    }
}
