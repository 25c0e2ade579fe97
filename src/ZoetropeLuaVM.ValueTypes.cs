/*
 * Builds the Lua-side value types for one MoonSharp script context: constructor tables for
 * Vector2, CFrame, Color3, BrickColor, UDim2 and Enum, plus the metatables that give these values
 * their operators and property lookups. Each Make* value function first builds its metatable
 * lazily and caches it on the context, then wraps the value in a fresh table that uses that
 * metatable. Vector2, Color3 and UDim2 values carry their numbers as plain table fields next to a
 * marker key. A CFrame table holds only a numeric id into the shared _cframes dictionary, so its
 * transform stays on the C# side. Metamethods read their operands back through helpers such as
 * Vector2FromDyn and CFrameFromDyn and build new result tables, while Enum entries are created on
 * first lookup and stored for later reads.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Linq;

public partial class ZoetropeLuaVM : Node
{
    private Table MakeVector2Library(ScriptContext context)
    {
        var table = new Table(context.Engine);
        // Vector2.new reads its two components with NumberArg and converts them from Lua's double
        // to float.
        table.Set("new", Callback((_, args) => MakeVector2(context, new Vector2((float)NumberArg(args, 0), (float)NumberArg(args, 1))), "Vector2.new"));
        return table;
    }

    private DynValue MakeVector2(ScriptContext context, Vector2 value)
    {
        // The metatable is built once per context and shared by every Vector2 that context
        // creates.
        context.Vector2Metatable ??= BuildVector2Metatable(context);
        var table = new Table(context.Engine);
        // Marker key that tags the table as a Vector2 value.
        table.Set("__vector2", DynValue.True);
        // Lower- and upper-case fields are written with the same numbers so scripts can read
        // either spelling; they are separate snapshots, so assigning x later leaves X unchanged.
        table.Set("x", DynValue.NewNumber(value.X));
        table.Set("y", DynValue.NewNumber(value.Y));
        table.Set("X", DynValue.NewNumber(value.X));
        table.Set("Y", DynValue.NewNumber(value.Y));
        table.MetaTable = context.Vector2Metatable;
        return DynValue.NewTable(table);
    }

    private Table BuildVector2Metatable(ScriptContext context)
    {
        var metatable = new Table(context.Engine);
        // Lua calls __index only for keys missing from the raw table, so x, y, X and Y never reach
        // it. The key is lower-cased, so "Magnitude" and "magnitude" both match.
        metatable.Set("__index", Callback((_, args) =>
        {
            var table = Arg(args, 0).Table;
            var key = Arg(args, 1).CastToString().ToLowerInvariant();
            // The receiver is rebuilt as a C# Vector2 on every lookup, which means derived
            // properties follow its current raw fields.
            var value = Vector2FromTable(table);
            // For (3, 4), magnitude gives 5 and unit gives (0.6, 0.8). Vectors whose squared
            // length is at or below 1e-7 return the zero vector rather than being normalized. Dot
            // returns a method that captures the receiver, and any other key falls back to a raw
            // read using the lower-cased key.
            return key switch
            {
                "magnitude" => DynValue.NewNumber(value.Length()),
                "unit" => MakeVector2(context, value.LengthSquared() > 0.0000001f ? value.Normalized() : Vector2.Zero),
                "dot" => Method(
                    (_, methodArgs) => DynValue.NewNumber(value.Dot(Vector2FromDyn(Arg(methodArgs, 0)))),
                    "Vector2.Dot"),
                _ => SafeRawGet(table, key),
            };
        }, "Vector2.__index"));
        // Addition and subtraction convert both operands with Vector2FromDyn and return a new
        // Vector2.
        metatable.Set("__add", Callback((_, args) => MakeVector2(context, Vector2FromDyn(Arg(args, 0)) + Vector2FromDyn(Arg(args, 1))), "Vector2.__add"));
        metatable.Set("__sub", Callback((_, args) => MakeVector2(context, Vector2FromDyn(Arg(args, 0)) - Vector2FromDyn(Arg(args, 1))), "Vector2.__sub"));
        metatable.Set("__unm", Callback((_, args) => MakeVector2(context, -Vector2FromDyn(Arg(args, 0))), "Vector2.__unm"));
        // A number on either side scales the vector, so 2 * (1, 2) and (1, 2) * 2 both give (2,
        // 4). Two vectors multiply component-wise: (2, 3) * (4, 5) gives (8, 15).
        metatable.Set("__mul", Callback((_, args) =>
        {
            var left = Arg(args, 0);
            var right = Arg(args, 1);
            if (left.Type == DataType.Number) return MakeVector2(context, Vector2FromDyn(right) * (float)left.Number);
            if (right.Type == DataType.Number) return MakeVector2(context, Vector2FromDyn(left) * (float)right.Number);
            return MakeVector2(context, Vector2FromDyn(left) * Vector2FromDyn(right));
        }, "Vector2.__mul"));
        metatable.Set("__div", Callback((_, args) =>
        {
            // The right operand goes through VectorDivisor before the division.
            return MakeVector2(context, Vector2FromDyn(Arg(args, 0)) / VectorDivisor(Arg(args, 1)));
        }, "Vector2.__div"));
        metatable.Set("__tostring", Callback((_, args) =>
        {
            var value = Vector2FromDyn(Arg(args, 0));
            // InvariantCulture keeps '.' as the decimal separator whatever the host locale, giving
            // text such as "1.5, 2".
            return DynValue.NewString(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{value.X}, {value.Y}"));
        }, "Vector2.__tostring"));
        return metatable;
    }

    private Table MakeCFrameLibrary(ScriptContext context)
    {
        var table = new Table(context.Engine);
        table.Set("new", Callback((_, args) =>
        {
            // With no arguments, CFrame.new returns the identity transform at the origin.
            if (args.Count == 0) return MakeCFrame(context, Transform3D.Identity);
            // The twelve-number form is x, y, z followed by a 3x3 matrix in row order. Each
            // Vector3 below gathers one column (R00, R10, R20 and so on) because Godot's Basis is
            // built from columns. The diagonal entries use 1 as their NumberArg fallback.
            if (args.Count >= 12)
            {
                var basis = new Basis(
                    new Vector3((float)NumberArg(args, 3, 1), (float)NumberArg(args, 6), (float)NumberArg(args, 9)),
                    new Vector3((float)NumberArg(args, 4), (float)NumberArg(args, 7, 1), (float)NumberArg(args, 10)),
                    new Vector3((float)NumberArg(args, 5), (float)NumberArg(args, 8), (float)NumberArg(args, 11, 1)));
                return MakeCFrame(context, new Transform3D(basis, new Vector3((float)NumberArg(args, 0), (float)NumberArg(args, 1), (float)NumberArg(args, 2))));
            }
            // A vector first argument sets the position. If a second vector is also given,
            // LookAtTransform builds the frame from the two points.
            if (Arg(args, 0).Type == DataType.Table && IsVector(Arg(args, 0)))
            {
                var from = VectorFromDyn(Arg(args, 0));
                if (args.Count > 1 && Arg(args, 1).Type == DataType.Table && IsVector(Arg(args, 1)))
                    return MakeCFrame(context, LookAtTransform(from, VectorFromDyn(Arg(args, 1))));
                return MakeCFrame(context, new Transform3D(Basis.Identity, from));
            }
            // Any other call is read as three position numbers with no rotation.
            var position = new Vector3((float)NumberArg(args, 0), (float)NumberArg(args, 1), (float)NumberArg(args, 2));
            return MakeCFrame(context, new Transform3D(Basis.Identity, position));
        }, "CFrame.new"));
        // CFrame.Angles converts three angles into a basis with Godot's Basis.FromEuler and keeps
        // the origin at zero.
        table.Set("Angles", Callback((_, args) => MakeCFrame(context, new Transform3D(
            Basis.FromEuler(new Vector3((float)NumberArg(args, 0), (float)NumberArg(args, 1), (float)NumberArg(args, 2)), EulerOrder.Xyz),
            Vector3.Zero)), "CFrame.Angles"));
        // Angles and fromEulerAnglesXYZ compose Rx * Ry * Rz; fromEulerAnglesYXZ composes Ry * Rx * Rz.
        table.Set("fromEulerAnglesXYZ", table.Get("Angles"));
        table.Set("fromEulerAnglesYXZ", Callback((_, args) => MakeCFrame(context, new Transform3D(
            Basis.FromEuler(new Vector3((float)NumberArg(args, 0), (float)NumberArg(args, 1), (float)NumberArg(args, 2)), EulerOrder.Yxz),
            Vector3.Zero)), "CFrame.fromEulerAnglesYXZ"));
        return table;
    }

    private DynValue MakeCFrame(ScriptContext context, Transform3D transform)
    {
        context.CFrameMetatable ??= BuildCFrameMetatable(context);
        // Each call takes a new id from the counter, even when the transform is the same as an
        // existing one.
        var id = _nextCFrameId++;
        _cframes[id] = transform;
        var table = new Table(context.Engine);
        // Only the id is visible to Lua; CFrameFromDyn uses it to fetch the transform from
        // _cframes.
        table.Set("__cframe", DynValue.NewNumber(id));
        table.MetaTable = context.CFrameMetatable;
        return DynValue.NewTable(table);
    }

    private Table BuildCFrameMetatable(ScriptContext context)
    {
        var metatable = new Table(context.Engine);
        // A CFrame table's only raw field is __cframe, so every named property goes through this
        // handler. Keys are lower-cased, and unknown keys return nil.
        metatable.Set("__index", Callback((_, args) =>
        {
            var frame = CFrameFromDyn(Arg(args, 0));
            var key = Arg(args, 1).CastToString().ToLowerInvariant();
            // LookVector is the negated basis Z axis. Vector* methods apply only the basis and
            // ignore translation, while point* methods apply the full transform. For a frame at
            // (0, 0, 5) with no rotation, pointToObjectSpace((0, 0, 5)) gives (0, 0, 0), but
            // vectorToObjectSpace gives back (0, 0, 5).
            return key switch
            {
                "p" or "position" => MakeVector(context, frame.Origin),
                "lookvector" => MakeVector(context, -frame.Basis.Z),
                "rightvector" => MakeVector(context, frame.Basis.X),
                "upvector" => MakeVector(context, frame.Basis.Y),
                "inverse" => Method((_, _) => MakeCFrame(context, frame.AffineInverse()), "CFrame.inverse"),
                "toobjectspace" => Method((_, methodArgs) => MakeCFrame(context, frame.AffineInverse() * CFrameFromDyn(Arg(methodArgs, 0))), "CFrame.toObjectSpace"),
                "toworldspace" => Method((_, methodArgs) => MakeCFrame(context, frame * CFrameFromDyn(Arg(methodArgs, 0))), "CFrame.toWorldSpace"),
                "vectortoobjectspace" => Method((_, methodArgs) => MakeVector(context, frame.Basis.Inverse() * VectorFromDyn(Arg(methodArgs, 0))), "CFrame.vectorToObjectSpace"),
                "vectortoworldspace" => Method((_, methodArgs) => MakeVector(context, frame.Basis * VectorFromDyn(Arg(methodArgs, 0))), "CFrame.vectorToWorldSpace"),
                "pointtoobjectspace" => Method((_, methodArgs) => MakeVector(context, frame.AffineInverse() * VectorFromDyn(Arg(methodArgs, 0))), "CFrame.pointToObjectSpace"),
                "pointtoworldspace" => Method((_, methodArgs) => MakeVector(context, frame * VectorFromDyn(Arg(methodArgs, 0))), "CFrame.pointToWorldSpace"),
                _ => DynValue.Nil,
            };
        }, "CFrame.__index"));
        metatable.Set("__mul", Callback((_, args) =>
        {
            var left = CFrameFromDyn(Arg(args, 0));
            var right = Arg(args, 1);
            // A vector on the right is transformed as a point and a vector is returned. Anything
            // else is treated as a CFrame, and the two frames are composed.
            return IsVector(right) ? MakeVector(context, left * VectorFromDyn(right)) : MakeCFrame(context, left * CFrameFromDyn(right));
        }, "CFrame.__mul"));
        metatable.Set("__add", Callback((_, args) =>
        {
            var left = CFrameFromDyn(Arg(args, 0));
            // Adding a vector moves only the origin and leaves rotation unchanged: a frame at (0,
            // 0, 0) plus (1, 2, 3) ends up at (1, 2, 3).
            left.Origin += VectorFromDyn(Arg(args, 1));
            return MakeCFrame(context, left);
        }, "CFrame.__add"));
        metatable.Set("__sub", Callback((_, args) =>
        {
            var left = CFrameFromDyn(Arg(args, 0));
            left.Origin -= VectorFromDyn(Arg(args, 1));
            return MakeCFrame(context, left);
        }, "CFrame.__sub"));
        return metatable;
    }

    private Table MakeColor3Library(ScriptContext context)
    {
        var table = new Table(context.Engine);
        // Color3.new takes components that are already on the 0 to 1 scale.
        table.Set("new", Callback((_, args) => MakeColor(context, new Color((float)NumberArg(args, 0), (float)NumberArg(args, 1), (float)NumberArg(args, 2))), "Color3.new"));
        // fromRGB divides each byte value by 255, so (255, 128, 0) becomes about (1, 0.502, 0).
        table.Set("fromRGB", Callback((_, args) => MakeColor(context, new Color((float)(NumberArg(args, 0) / 255.0), (float)(NumberArg(args, 1) / 255.0), (float)(NumberArg(args, 2) / 255.0))), "Color3.fromRGB"));
        return table;
    }

    private Table MakeBrickColorLibrary(ScriptContext context)
    {
        Table table = new(context.Engine);
        table.Set("new", Callback((_, args) =>
        {
            // A number argument is looked up to find its name. Any other argument is turned into a
            // string and looked up to find its number, and the name is kept exactly as the script
            // passed it.
            var value = Arg(args, 0);
            if (value.Type == DataType.Number) return MakeBrickColor(context, (int)value.Number, BrickColorNameFromNumber((int)value.Number));
            var name = value.CastToString();
            return MakeBrickColor(context, BrickColorNumberFromName(name), name);
        }, "BrickColor.new"));
        table.Set("Random", Callback((_, _) =>
        {
            // GD.Randi() modulo 1000 yields a number from 0 to 999.
            var number = (int)(GD.Randi() % 1000);
            return MakeBrickColor(context, number, BrickColorNameFromNumber(number));
        }, "BrickColor.Random"));
        // These register zero-argument shortcuts such as BrickColor.Red(), each bound to a fixed
        // number.
        AddBrickColorConstructor(table, context, "Red", 21);
        AddBrickColorConstructor(table, context, "Green", 28);
        AddBrickColorConstructor(table, context, "Blue", 23);
        AddBrickColorConstructor(table, context, "Black", 26);
        AddBrickColorConstructor(table, context, "White", 1);
        AddBrickColorConstructor(table, context, "Yellow", 24);
        return table;
    }

    private static void AddBrickColorConstructor(Table table, ScriptContext context, string name, int number)
    {
        // The lambda captures number, so each shortcut always returns the same colour.
        table.Set(name, Callback((_, _) => MakeBrickColor(context, number, BrickColorNameFromNumber(number)), "BrickColor." + name));
    }

    private Table MakeUDim2Library(ScriptContext context)
    {
        var table = new Table(context.Engine);
        // Arguments are read in the order xScale, xOffset, yScale, yOffset.
        table.Set("new", Callback((_, args) => MakeUDim2(context, new UDim2Value(
            (float)NumberArg(args, 0), (float)NumberArg(args, 1), (float)NumberArg(args, 2), (float)NumberArg(args, 3))), "UDim2.new"));
        return table;
    }

    private DynValue MakeUDim2(ScriptContext context, UDim2Value value)
    {
        context.UDim2Metatable ??= BuildUDim2Metatable(context);
        Table table = new(context.Engine);
        table.Set("__udim2", DynValue.True);
        table.Set("xScale", DynValue.NewNumber(value.XScale));
        table.Set("xOffset", DynValue.NewNumber(value.XOffset));
        table.Set("yScale", DynValue.NewNumber(value.YScale));
        table.Set("yOffset", DynValue.NewNumber(value.YOffset));
        // X and Y are plain sub-tables with no metatable, copied from the same four numbers as the
        // flat fields.
        table.Set("X", DynValue.NewTable(MakeUDimAxis(context, value.XScale, value.XOffset)));
        table.Set("Y", DynValue.NewTable(MakeUDimAxis(context, value.YScale, value.YOffset)));
        table.MetaTable = context.UDim2Metatable;
        return DynValue.NewTable(table);
    }

    private static Table MakeUDimAxis(ScriptContext context, float scale, float offset)
    {
        Table table = new(context.Engine);
        table.Set("Scale", DynValue.NewNumber(scale));
        table.Set("Offset", DynValue.NewNumber(offset));
        return table;
    }

    private Table BuildUDim2Metatable(ScriptContext context)
    {
        Table metatable = new(context.Engine);
        metatable.Set("__index", Callback((_, args) =>
        {
            Table table = Arg(args, 0).Table;
            // Unlike Vector2, the key is passed through unchanged, so UDim2 field names are
            // case-sensitive.
            return SafeRawGet(table, Arg(args, 1));
        }, "UDim2.__index"));
        metatable.Set("__add", Callback((_, args) =>
        {
            UDim2Value left = UDim2FromDyn(Arg(args, 0));
            UDim2Value right = UDim2FromDyn(Arg(args, 1));
            // Addition and subtraction work on each of the four components on its own.
            return MakeUDim2(context, new UDim2Value(left.XScale + right.XScale, left.XOffset + right.XOffset, left.YScale + right.YScale, left.YOffset + right.YOffset));
        }, "UDim2.__add"));
        metatable.Set("__sub", Callback((_, args) =>
        {
            UDim2Value left = UDim2FromDyn(Arg(args, 0));
            UDim2Value right = UDim2FromDyn(Arg(args, 1));
            return MakeUDim2(context, new UDim2Value(left.XScale - right.XScale, left.XOffset - right.XOffset, left.YScale - right.YScale, left.YOffset - right.YOffset));
        }, "UDim2.__sub"));
        metatable.Set("__tostring", Callback((_, args) =>
        {
            UDim2Value value = UDim2FromDyn(Arg(args, 0));
            // Output looks like "{0.5, 10}, {0, 20}": scale then offset for each axis.
            return DynValue.NewString("{" + value.XScale.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                value.XOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}, {" +
                value.YScale.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                value.YOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
        }, "UDim2.__tostring"));
        return metatable;
    }

    private Table MakeEnumLibrary(ScriptContext context)
    {
        Table table = new Table(context.Engine);
        // Root metatable whose __index creates any category the first time it is read.
        table.MetaTable = new Table(context.Engine);
        table.MetaTable.Set("__index", Callback((_, args) =>
        {
            Table enums = Arg(args, 0).Table;
            var category = Arg(args, 1).CastToString();
            Table categoryTable = MakeEnumCategory(context, category);
            DynValue value = DynValue.NewTable(categoryTable);
            // Storing the category in the Enum table means later lookups find the raw field and
            // skip __index.
            enums.Set(category, value);
            return value;
        }, "Enum.__index"));
        // These eight categories are created up front; any other name is still built on demand by
        // __index.
        foreach (var category in new[] { "EasingDirection", "EasingStyle", "Font", "FontSize", "Material", "PartType", "TextXAlignment", "TextYAlignment" })
            table.Set(category, DynValue.NewTable(MakeEnumCategory(context, category)));
        return table;
    }

    private static Table MakeEnumCategory(ScriptContext context, string category)
    {
        Table table = new Table(context.Engine);
        table.MetaTable = new Table(context.Engine);
        // Members are plain strings, so Enum.Font.Arial evaluates to "Enum.Font.Arial". Each one
        // is stored on first access, so later reads return the cached string.
        table.MetaTable.Set("__index", Callback((_, args) =>
        {
            Table categoryTable = Arg(args, 0).Table;
            var value = Arg(args, 1).CastToString();
            DynValue result = DynValue.NewString("Enum." + category + "." + value);
            categoryTable.Set(value, result);
            return result;
        }, "Enum." + category + ".__index"));
        return table;
    }

    private static DynValue MakeColor(ScriptContext context, Color color)
    {
        context.ColorMetatable ??= BuildColorMetatable(context);
        var table = new Table(context.Engine);
        table.Set("__color3", DynValue.True);
        table.Set("r", DynValue.NewNumber(color.R));
        table.Set("g", DynValue.NewNumber(color.G));
        table.Set("b", DynValue.NewNumber(color.B));
        table.Set("R", DynValue.NewNumber(color.R));
        table.Set("G", DynValue.NewNumber(color.G));
        table.Set("B", DynValue.NewNumber(color.B));
        // Color refers back to the same table, so both c.R and c.Color.R work.
        table.Set("Color", DynValue.NewTable(table));
        table.MetaTable = context.ColorMetatable;
        return DynValue.NewTable(table);
    }
}
