/*
 * Script-side property writes on Roblox-style objects are applied to their Godot nodes: health,
 * velocity, CFrame, size, collision, transparency and color, with positions, velocities and sizes
 * in studs multiplied by StudScale. A velocity on a node that is neither a rigid nor a character
 * body makes it a conveyor: UpdateConveyorSurface switches an Area3D child on or off, and
 * ApplyConveyors pushes the bodies overlapping each area using the object's stored Velocity.
 * SetPartSize records the stud size as "olympic_size" meta, which TouchAreaSize and EstimatedMass
 * read back later. The remaining helpers convert Lua values to engine types: tagged tables for
 * vectors, UDim2 and colors, CFrames looked up by id in _cframes, objects by id in _objectsById,
 * and JSON text to and from tables.
 */
using Godot;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

public partial class ZoetropeLuaVM : Node
{
	/// <summary>
	/// The node's "health" property is written only when a node exists, but Values always gets the
	/// number, and it is stored before FireChanged so Changed handlers read the new Health.
	/// </summary>
	private void SetHealth(RbxObject obj, double value)
	{
		if (obj.Node != null)
			obj.Node.Set("health", value);
		obj.Values["Health"] = DynValue.NewNumber(value);
		FireChanged(obj, "Health");
	}

	/// <summary>
	/// A missing node, or a property that is neither Float nor Int, yields fallback. An Int
	/// property of 5 returns 5.0.
	/// </summary>
	private static double GetControllerNumber(RbxObject obj, string property, double fallback)
	{
		if (obj.Node == null)
			return fallback;
		var variant = obj.Node.Get(property);
		return variant.VariantType == Variant.Type.Float || variant.VariantType == Variant.Type.Int
			? variant.AsDouble()
			: fallback;
	}

	private static void SetControllerProperty(RbxObject obj, string property, double value)
	{
		obj.Node?.Set(property, value);
	}

	/// <summary>
	/// Rigid and character bodies get the scaled velocity directly. Any other node goes to
	/// UpdateConveyorSurface with the unscaled value, which only tests its length, because
	/// ApplyConveyors rereads the stored Velocity itself.
	/// </summary>
	private void SetVelocity(RbxObject obj, Vector3 velocity)
	{
		var scaledVelocity = velocity * StudScale;
		if (obj.Node is RigidBody3D body)
			body.LinearVelocity = scaledVelocity;
		else if (obj.Node is CharacterBody3D character)
			character.Velocity = scaledVelocity;
		else
			UpdateConveyorSurface(obj, velocity);
	}

	private void UpdateConveyorSurface(RbxObject obj, Vector3 velocity)
	{
		// A squared length under 0.0001 (speed below 0.01 studs) counts as stopped. An existing
		// area is only switched off, not removed, so a later nonzero velocity reuses it.
		if (obj.Node is not Node3D || velocity.LengthSquared() < 0.0001f)
		{
			if (_conveyorAreas.TryGetValue(obj.Id, out var existingArea) &&
				GodotObject.IsInstanceValid(existingArea))
				existingArea.Monitoring = false;
			return;
		}

		var area = EnsureConveyorArea(obj);
		if (area != null)
			area.Monitoring = true;
	}

	private void ApplyConveyors()
	{
		// ToArray takes a snapshot, because entries are removed from _conveyorAreas inside the
		// loop.
		foreach (var pair in _conveyorAreas.ToArray())
		{
			// Entries are dropped when their object is unknown or destroyed, or when the area node
			// was freed.
			if (!_objectsById.TryGetValue(pair.Key, out var obj) ||
				obj.Destroyed ||
				!GodotObject.IsInstanceValid(pair.Value))
			{
				_conveyorAreas.Remove(pair.Key);
				continue;
			}

			if (!TryStoredValue(obj, "Velocity", out var velocityValue) ||
				!IsVector(velocityValue))
				continue;

			var velocity = VectorFromDyn(velocityValue) * StudScale;
			if (velocity.LengthSquared() < 0.0001f)
				continue;

			foreach (var body in pair.Value.GetOverlappingBodies())
			{
				// Only X and Z are replaced; each body keeps its own Y velocity. With a conveyor
				// velocity of (0,0,10) studs, a falling body keeps its fall speed while being
				// pushed along Z.
				if (body is RigidBody3D rigidBody)
					rigidBody.LinearVelocity = new Vector3(velocity.X, rigidBody.LinearVelocity.Y, velocity.Z);
				else if (body is CharacterBody3D characterBody)
					characterBody.Velocity = new Vector3(velocity.X, characterBody.Velocity.Y, velocity.Z);
			}
		}
	}

	/// <summary>
	/// An area is created at most once per object id while it stays valid. Nodes that are not 3D
	/// get null.
	/// </summary>
	private Area3D EnsureConveyorArea(RbxObject obj)
	{
		if (_conveyorAreas.TryGetValue(obj.Id, out var existing) && GodotObject.IsInstanceValid(existing))
			return existing;

		if (obj.Node is not Node3D node)
			return null;

		// Layer 0 keeps the area off every collision layer. Mask 1 detects bodies on layer 1,
		// which is the layer SetCanCollide gives collidable parts. With Monitorable false, other
		// areas do not detect it.
		var area = new Area3D
		{
			Name = obj.Name + "_ZoetropeConveyor",
			CollisionLayer = 0,
			CollisionMask = 1,
			Monitoring = true,
			Monitorable = false
		};
		// This meta makes ResizeCollision pad the area's shape when the part is resized later.
		area.SetMeta("zoetrope_conveyor_path", obj.Path);
		var collision = new CollisionShape3D { Shape = new BoxShape3D { Size = TouchAreaSize(node) } };
		area.AddChild(collision);
		node.AddChild(area);
		_conveyorAreas[obj.Id] = area;
		return area;
	}

	/// <summary>
	/// Only the origin is scaled, by ScaleTransform. An object without a 3D node, such as a model,
	/// moves one part: HumanoidRootPart, else Torso, else its first child with a 3D node. The other
	/// children are not moved here.
	/// </summary>
	private static void SetCFrame(RbxObject obj, Transform3D transform)
	{
		if (obj.Node is Node3D node)
		{
			node.GlobalTransform = ScaleTransform(transform, StudScale);
			return;
		}

		var rootPart = FindChild(obj, "HumanoidRootPart") ?? FindChild(obj, "Torso") ??
			obj.Children.FirstOrDefault(child => child.Node is Node3D);
		if (rootPart?.Node is Node3D targetPart)
			targetPart.GlobalTransform = ScaleTransform(transform, StudScale);
	}

	private static void SetPartSize(RbxObject obj, Vector3 size)
	{
		if (obj.Node is not Node3D node)
			return;
		// Each axis is clamped to at least 0.01 studs, so (4,0,2) becomes (4,0.01,2). The clamped
		// stud size is stored in meta before scaling.
		var safeSize = new Vector3(
			Mathf.Max(0.01f, size.X),
			Mathf.Max(0.01f, size.Y),
			Mathf.Max(0.01f, size.Z));
		node.SetMeta("olympic_size", safeSize);
		var worldSize = safeSize * StudScale;
		foreach (var mesh in FindMeshes(node))
			ResizeMesh(mesh, worldSize);
		// DescendantNodes also reaches the shapes of touch and conveyor areas under the node, so
		// those areas follow the new size.
		foreach (var collision in DescendantNodes(node).OfType<CollisionShape3D>())
			ResizeCollision(collision, worldSize);
	}

	/// <summary>
	/// Meshes other than these four types are left unchanged.
	/// </summary>
	private static void ResizeMesh(MeshInstance3D mesh, Vector3 worldSize)
	{
		switch (mesh.Mesh)
		{
			case BoxMesh box:
				box.Size = worldSize;
				break;
			case CylinderMesh cylinder:
				// A cylinder's radius comes from the larger of X and Z. For a world size of
				// (2,1,4), the radius is 2 and the height is 1.
				cylinder.TopRadius = Mathf.Max(worldSize.X, worldSize.Z) * 0.5f;
				cylinder.BottomRadius = cylinder.TopRadius;
				cylinder.Height = worldSize.Y;
				break;
			case SphereMesh sphere:
				// A sphere uses the largest axis, so the mesh may be larger than the box on the
				// other two axes.
				sphere.Radius = Mathf.Max(worldSize.X, Mathf.Max(worldSize.Y, worldSize.Z)) * 0.5f;
				sphere.Height = sphere.Radius * 2f;
				break;
			case CapsuleMesh capsule:
				capsule.Radius = Mathf.Max(worldSize.X, worldSize.Z) * 0.5f;
				// The capsule height is at least its diameter. For (2,1,4), the radius is 2 and
				// the height is max(1,4) = 4.
				capsule.Height = Mathf.Max(worldSize.Y, capsule.Radius * 2f);
				break;
		}
	}

	private static void ResizeCollision(CollisionShape3D collision, Vector3 worldSize)
	{
		// Detector areas get the same padding as TouchAreaSize (+0.05 per axis, at least 0.1), so
		// they stay slightly larger than the part they belong to.
		if (collision.GetParent() is Area3D parentArea &&
			(parentArea.HasMeta("zoetrope_touch_path") || parentArea.HasMeta("zoetrope_conveyor_path")))
			worldSize = new Vector3(
				Mathf.Max(0.1f, worldSize.X + 0.05f),
				Mathf.Max(0.1f, worldSize.Y + 0.05f),
				Mathf.Max(0.1f, worldSize.Z + 0.05f));
		switch (collision.Shape)
		{
			case BoxShape3D box:
				box.Size = worldSize;
				break;
			case CylinderShape3D cylinder:
				cylinder.Radius = Mathf.Max(worldSize.X, worldSize.Z) * 0.5f;
				cylinder.Height = worldSize.Y;
				break;
			case SphereShape3D sphere:
				sphere.Radius = Mathf.Max(worldSize.X, Mathf.Max(worldSize.Y, worldSize.Z)) * 0.5f;
				break;
			case CapsuleShape3D capsule:
				capsule.Radius = Mathf.Max(worldSize.X, worldSize.Z) * 0.5f;
				capsule.Height = Mathf.Max(worldSize.Y, capsule.Radius * 2f);
				break;
		}
	}

	/// <summary>
	/// The basis is left unchanged, so rotation carries over while the position is converted from
	/// studs.
	/// </summary>
	private static Transform3D ScaleTransform(Transform3D transform, float scale)
	{
		transform.Origin *= scale;
		return transform;
	}

	/// <summary>
	/// Disabling sets both layer and mask to 0. The body then neither collides nor is seen by areas
	/// whose mask is 1, such as touch and conveyor areas. The meta is recorded even for nodes that
	/// are not collision objects.
	/// </summary>
	private static void SetCanCollide(Node node, bool enabled)
	{
		if (node is CollisionObject3D collision)
		{
			collision.CollisionLayer = enabled ? 1u : 0u;
			collision.CollisionMask = enabled ? 1u : 0u;
		}
		if (node != null)
			node.SetMeta("roblox_can_collide", enabled);
	}

	private static void SetTransparency(Node node, float transparency)
	{
		if (node == null)
			return;
		foreach (var mesh in FindMeshes(node))
		{
			// Each mesh gets a duplicate, so a material shared with other meshes is not changed. A
			// mesh without a StandardMaterial3D override starts from a new default material.
			var material = mesh.MaterialOverride as StandardMaterial3D ?? new StandardMaterial3D();
			material = material.Duplicate(false) as StandardMaterial3D ?? new StandardMaterial3D();
			var color = material.AlbedoColor;
			// Transparency is clamped to 0..1 and inverted: 0.3 gives alpha 0.7 and Alpha
			// blending, while 0 gives alpha 1 and blending disabled. The meta keeps the unclamped
			// input.
			color.A = 1f - Mathf.Clamp(transparency, 0f, 1f);
			material.AlbedoColor = color;
			material.Transparency = color.A < 0.999f
				? BaseMaterial3D.TransparencyEnum.Alpha
				: BaseMaterial3D.TransparencyEnum.Disabled;
			mesh.MaterialOverride = material;
		}
		node.SetMeta("roblox_transparency", transparency);
	}

	private static void SetColor(Node node, Color color)
	{
		if (node == null)
			return;
		foreach (var mesh in FindMeshes(node))
		{
			var material = mesh.MaterialOverride as StandardMaterial3D ?? new StandardMaterial3D();
			material = material.Duplicate(false) as StandardMaterial3D ?? new StandardMaterial3D();
			// The material's current alpha is kept, so a color change does not undo an earlier
			// SetTransparency.
			color.A = material.AlbedoColor.A;
			material.AlbedoColor = color;
			mesh.MaterialOverride = material;
		}
	}

	/// <summary>
	/// Depth-first traversal that includes the node itself, unlike DescendantNodes.
	/// </summary>
	private static IEnumerable<MeshInstance3D> FindMeshes(Node node)
	{
		if (node is MeshInstance3D mesh)
			yield return mesh;
		foreach (Node child in node.GetChildren())
			foreach (var found in FindMeshes(child))
				yield return found;
	}

	/// <summary>
	/// The whole scene tree is searched for areas whose "source_part" meta equals this node's name,
	/// so parts that share a name share matches.
	/// </summary>
	private static IEnumerable<Area3D> FindTouchAreas(Node node)
	{
		var root = node.GetTree().Root;
		var sourceName = node.Name.ToString();
		return DescendantNodes(root).OfType<Area3D>()
			.Where(area => area.HasMeta("source_part") && area.GetMeta("source_part").AsString() == sourceName);
	}

	/// <summary>
	/// An existing touch area is found by scanning the node's direct children for a matching path
	/// meta, because these areas are not kept in a dictionary. An empty path yields null.
	/// </summary>
	private Area3D EnsureTouchArea(RbxObject obj)
	{
		if (obj.Node is not Node3D node || obj.Path == "")
			return null;
		foreach (var child in node.GetChildren().OfType<Area3D>())
			if (child.HasMeta("zoetrope_touch_path") &&
				child.GetMeta("zoetrope_touch_path").AsString().Equals(obj.Path, StringComparison.Ordinal))
				return child;
		var area = new Area3D
		{
			Name = obj.Name + "_ZoetropeTouch",
			CollisionLayer = 0,
			CollisionMask = 1,
			Monitoring = true,
			Monitorable = true
		};
		area.SetMeta("zoetrope_touch_path", obj.Path);
		area.SetMeta("roblox_path", obj.Path);
		area.SetMeta("roblox_class", obj.ClassName);
		var collision = new CollisionShape3D { Shape = new BoxShape3D { Size = TouchAreaSize(node) } };
		area.AddChild(collision);
		node.AddChild(area);
		return area;
	}

	/// <summary>
	/// Without a stored size, or with a near-zero one, the detector is a one-stud cube. With a size
	/// of (4,1,2) studs, each axis becomes size × StudScale + 0.05, and no axis is below 0.1.
	/// </summary>
	private static Vector3 TouchAreaSize(Node3D node)
	{
		if (node.HasMeta("olympic_size"))
		{
			var size = VariantToVector(node.GetMeta("olympic_size"));
			if (size.LengthSquared() > 0.0001f)
			{
				// Keep the detector slightly larger than the part.
				var detectorSize = size * StudScale;
				return new Vector3(
					Mathf.Max(0.1f, detectorSize.X + 0.05f),
					Mathf.Max(0.1f, detectorSize.Y + 0.05f),
					Mathf.Max(0.1f, detectorSize.Z + 0.05f));
			}
		}
		return Vector3.One * StudScale;
	}

	/// <summary>
	/// Pre-order traversal that excludes the starting node.
	/// </summary>
	private static IEnumerable<Node> DescendantNodes(Node node)
	{
		foreach (Node child in node.GetChildren())
		{
			yield return child;
			foreach (Node descendant in DescendantNodes(child))
				yield return descendant;
		}
	}

	private static RbxObject FindChild(RbxObject obj, string name)
	{
		// An exact-case name match wins, and a case-insensitive match is used only if none exists.
		return obj.Children.FirstOrDefault(child => child.Name.Equals(name, StringComparison.Ordinal)) ??
			obj.Children.FirstOrDefault(child => child.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
	}

	private static IEnumerable<RbxObject> Descendants(RbxObject obj)
	{
		foreach (var child in obj.Children)
		{
			yield return child;
			foreach (var descendant in Descendants(child))
				yield return descendant;
		}
	}

	/// <summary>
	/// Class names are compared without regard to case. "BasePart" matches any object with a 3D
	/// node or one of the listed part classes, "Instance" matches everything, and any other base
	/// class matches only its exact name.
	/// </summary>
	private static bool IsA(RbxObject obj, string className)
	{
		if (obj.ClassName.Equals(className, StringComparison.OrdinalIgnoreCase))
			return true;
		if (className.Equals("BasePart", StringComparison.OrdinalIgnoreCase))
		{
			var lower = obj.ClassName.ToLowerInvariant();
			return obj.Node is Node3D ||
				lower is "part" or "wedgepart" or "cornerwedgepart" or "trusspart" or
					"seat" or "vehicleseat" or "meshpart" or "unionoperation";
		}
		if (className.Equals("Instance", StringComparison.OrdinalIgnoreCase))
			return true;
		return false;
	}

	/// <summary>
	/// Only the parent chain is walked, so an object is not its own descendant, and null input
	/// gives false.
	/// </summary>
	private static bool IsDescendantOf(RbxObject child, RbxObject ancestor)
	{
		if (child == null || ancestor == null)
			return false;
		for (var current = child.Parent; current != null; current = current.Parent)
			if (ReferenceEquals(current, ancestor))
				return true;
		return false;
	}

	/// <summary>
	/// Mass is the stud volume of a part, at least 0.1, with no density. A 4×1×2 part gives 8, and
	/// a part without size meta counts as 1×1×1. Any other object sums its children recursively, so
	/// a model with no parts gives 0.
	/// </summary>
	private static double EstimatedMass(RbxObject obj)
	{
		if (IsPhysicalPartClass(obj.ClassName))
		{
			var size = Vector3.One;
			if (obj.Node != null && obj.Node.HasMeta("olympic_size"))
				size = VariantToVector(obj.Node.GetMeta("olympic_size"));
			return Math.Max(0.1, size.X * size.Y * size.Z);
		}
		return obj.Children.Sum(EstimatedMass);
	}

	private DynValue JsonDecodeDyn(ScriptContext context, string json)
	{
		// Text that is not JSON ends the calling script with an error.
		try
		{
			// The document is disposed on return, after DynFromJson has copied every value into
			// Lua tables.
			using var document = JsonDocument.Parse(json);
			return DynFromJson(context, document.RootElement);
		}
		catch (JsonException exception)
		{
			throw new ScriptRuntimeException("JSON decode failed: " + exception.Message);
		}
	}

	private static DynValue DynFromJson(ScriptContext context, JsonElement element)
	{
		// Objects become tables with string keys, arrays tables from index 1, and JSON null nil.
		var table = new Table(context.Engine);
		switch (element.ValueKind)
		{
			case JsonValueKind.Object:
				foreach (var property in element.EnumerateObject())
					table.Set(property.Name, DynFromJson(context, property.Value));
				return DynValue.NewTable(table);
			case JsonValueKind.Array:
				// Pre-increment makes the first element index 1, as Lua sequences expect. Every
				// JSON number becomes a double.
				var index = 0;
				foreach (var item in element.EnumerateArray())
					table.Set(++index, DynFromJson(context, item));
				return DynValue.NewTable(table);
			case JsonValueKind.String: return DynValue.NewString(element.GetString());
			case JsonValueKind.Number: return DynValue.NewNumber(element.GetDouble());
			case JsonValueKind.True: return DynValue.True;
			case JsonValueKind.False: return DynValue.False;
			default: return DynValue.Nil;
		}
	}

	private static string JsonEncodeDyn(DynValue value, int depth = 0)
	{
		// Nesting deeper than 8 levels is written as null, which also ends recursion through
		// tables that contain themselves.
		if (value == null || value.IsNil() || depth > 8)
			return "null";
		return value.Type switch
		{
			DataType.Boolean => value.Boolean ? "true" : "false",
			DataType.Number => value.Number.ToString(CultureInfo.InvariantCulture),
			DataType.String => JsonQuote(value.String),
			DataType.Table => JsonEncodeTable(value.Table, depth),
			_ => JsonQuote(value.CastToString())
		};
	}

	// Backslashes and quotes are escaped, and control characters such as a newline are written as
	// \u escapes, which JSON requires.
	private static string JsonQuote(string text) => '"' + System.Text.RegularExpressions.Regex.Replace(text.Replace("\\", "\\\\").Replace("\"", "\\\""), @"[\x00-\x1f]", match => "\\u" + ((int)match.Value[0]).ToString("x4", CultureInfo.InvariantCulture)) + '"';

	private static string JsonEncodeTable(Table table, int depth)
	{
		// A table whose keys are 1..n is an array; any other is an object with its keys as strings.
		var pairs = table.Pairs.ToArray();
		// A table counts as an array only if indices 1 through its pair count are all present.
		// {10,20,x=1} has three pairs but no index 3, so it becomes an object. An empty table
		// passes and becomes "[]".
		if (Enumerable.Range(1, pairs.Length).All(index => table.RawGet(index) != null))
			return "[" + string.Join(",", Enumerable.Range(1, pairs.Length).Select(index => JsonEncodeDyn(table.RawGet(index), depth + 1))) + "]";
		// Keys are converted to strings and quoted, so numeric keys in an object become string
		// keys.
		return "{" + string.Join(",", pairs.Select(pair => JsonEncodeDyn(DynValue.NewString(pair.Key.CastToString())) + ":" + JsonEncodeDyn(pair.Value, depth + 1))) + "}";
	}

	/// <summary>
	/// Append numbers the wrapped objects from 1 in enumeration order.
	/// </summary>
	private DynValue MakeObjectArray(ScriptContext context, IEnumerable<RbxObject> objects)
	{
		var table = new Table(context.Engine);
		foreach (var obj in objects)
			table.Append(WrapObject(context, obj));
		return DynValue.NewTable(table);
	}

	private RbxObject ObjectArg(CallbackArguments args, int index)
	{
		return ObjectFromDyn(Arg(args, index));
	}

	/// <summary>
	/// An object reference comes in two forms: a negative number holding the negated id (-42 means
	/// id 42), or a table carrying __zoetrope_object_id. An unknown id, or any other value, gives
	/// null.
	/// </summary>
	private RbxObject ObjectFromDyn(DynValue value)
	{
		if (value == null)
			return null;
		if (value.Type == DataType.Number && value.Number < 0)
			return _objectsById.TryGetValue((long)(-value.Number), out var objectById) ? objectById : null;
		if (value.Type != DataType.Table || value.Table == null)
			return null;
		var id = SafeRawGet(value.Table, "__zoetrope_object_id");
		return id.Type == DataType.Number && _objectsById.TryGetValue((long)id.Number, out var obj) ? obj : null;
	}

	/// <summary>
	/// The marker fields are read raw. Any truthy tag counts for vectors and UDim2, but a CFrame
	/// needs a numeric __cframe, because that value is its key into _cframes.
	/// </summary>
	private static bool IsVector(DynValue value)
	{
		return value != null && value.Type == DataType.Table && value.Table != null &&
			SafeRawGet(value.Table, "__vector3").CastToBool();
	}

	private static bool IsVector2(DynValue value)
	{
		return value != null && value.Type == DataType.Table && value.Table != null &&
			SafeRawGet(value.Table, "__vector2").CastToBool();
	}

	private static bool IsUDim2(DynValue value)
	{
		return value != null && value.Type == DataType.Table && value.Table != null &&
			SafeRawGet(value.Table, "__udim2").CastToBool();
	}

	private static bool IsCFrame(DynValue value)
	{
		return value != null && value.Type == DataType.Table && value.Table != null &&
			SafeRawGet(value.Table, "__cframe").Type == DataType.Number;
	}

	private static Vector3 VectorFromDyn(DynValue value)
	{
		return value != null && value.Type == DataType.Table && value.Table != null
			? VectorFromTable(value.Table) : Vector3.Zero;
	}

	private static Vector3 VectorFromTable(Table table)
	{
		return new Vector3(TableNumber(table, "x"), TableNumber(table, "y"), TableNumber(table, "z"));
	}

	private static Vector2 Vector2FromDyn(DynValue value)
	{
		return value != null && value.Type == DataType.Table && value.Table != null
			? Vector2FromTable(value.Table) : Vector2.Zero;
	}

	private static Vector2 Vector2FromTable(Table table)
	{
		return new Vector2(TableNumber(table, "x"), TableNumber(table, "y"));
	}

	private static UDim2Value UDim2FromDyn(DynValue value)
	{
		if (value == null || value.Type != DataType.Table || value.Table == null)
			return new UDim2Value(0, 0, 0, 0);
		var table = value.Table;
		return new UDim2Value(
			TableNumber(table, "xScale"), TableNumber(table, "xOffset"),
			TableNumber(table, "yScale"), TableNumber(table, "yOffset"));
	}

	/// <summary>
	/// A CFrame table holds only an id, and the transform itself lives in _cframes. A missing or
	/// unknown id gives the identity transform.
	/// </summary>
	private Transform3D CFrameFromDyn(DynValue value)
	{
		if (value == null || value.Type != DataType.Table || value.Table == null)
			return Transform3D.Identity;
		var id = SafeRawGet(value.Table, "__cframe");
		return id.Type == DataType.Number && _cframes.TryGetValue((long)id.Number, out var transform)
			? transform : Transform3D.Identity;
	}

	/// <summary>
	/// Missing channels read as 0, and alpha is always 1. A value that is not a table gives white.
	/// </summary>
	private static Color ColorFromDyn(DynValue value)
	{
		if (value == null || value.Type != DataType.Table || value.Table == null)
			return Colors.White;
		return new Color(
			TableNumber(value.Table, "r"),
			TableNumber(value.Table, "g"),
			TableNumber(value.Table, "b"));
	}

	/// <summary>
	/// Fields that are absent or not numbers read as 0, so {x=1} converts to (1,0,0).
	/// </summary>
	private static float TableNumber(Table table, string key)
	{
		if (table == null)
			return 0;
		var value = SafeRawGet(table, key);
		return value.Type == DataType.Number ? (float)value.Number : 0;
	}

	/// <summary>
	/// Raw access skips metatables. A null result becomes Nil so callers can test Type without a
	/// null check.
	/// </summary>
	private static DynValue SafeRawGet(Table table, string key)
	{
		if (table == null)
			return DynValue.Nil;
		return table.RawGet(key) ?? DynValue.Nil;
	}

	private static DynValue SafeRawGet(Table table, DynValue key)
	{
		if (table == null || key == null)
			return DynValue.Nil;
		return table.RawGet(key) ?? DynValue.Nil;
	}

	/// <summary>
	/// Identical points give an unrotated transform at origin. A direction straight up or down
	/// would make Basis.LookingAt fail with Up as the up vector.
	/// </summary>
	private static Transform3D LookAtTransform(Vector3 origin, Vector3 target)
	{
		if (origin.IsEqualApprox(target))
			return new Transform3D(Basis.Identity, origin);
		// A direction straight up or down is parallel to Up, so +Z serves as the up vector there.
		var direction = target - origin;
		return new Transform3D(Basis.LookingAt(direction, direction.Normalized().Cross(Vector3.Up).LengthSquared() < 0.000001f ? new Vector3(0, 0, 1) : Vector3.Up), origin);
	}

	/// <summary>
	/// Accepts a Vector3, an array of at least three numbers, or a dictionary whose lowercase keys
	/// are read first with the uppercase key's value as fallback. Anything else gives zero.
	/// </summary>
	private static Vector3 VariantToVector(Variant value)
	{
		if (value.VariantType == Variant.Type.Vector3)
			return value.AsVector3();
		if (value.VariantType == Variant.Type.Array)
		{
			var array = value.AsGodotArray();
			if (array.Count >= 3)
				return new Vector3((float)array[0].AsDouble(), (float)array[1].AsDouble(), (float)array[2].AsDouble());
		}
		if (value.VariantType == Variant.Type.Dictionary)
		{
			var dictionary = value.AsGodotDictionary();
			return new Vector3(
				(float)GetDouble(dictionary, "x", GetDouble(dictionary, "X", 0)),
				(float)GetDouble(dictionary, "y", GetDouble(dictionary, "Y", 0)),
				(float)GetDouble(dictionary, "z", GetDouble(dictionary, "Z", 0)));
		}
		return Vector3.Zero;
	}

	/// <summary>
	/// Numbers not in the table get a hue of number × 0.117 wrapped into 0..1, with saturation 0.65
	/// and value 0.9. For example, 5 gives hue 0.585, and PosMod keeps negative numbers in range.
	/// </summary>
	private static Color BrickColorFromNumber(int number)
	{
		return number switch
		{
			1 => new Color("f2f3f3"), 2 => new Color("a3a2a5"), 21 => new Color("c4281c"),
			23 => new Color("0d69ac"), 24 => new Color("f5cd30"), 26 => new Color("111111"),
			28 => new Color("287f47"), 37 => new Color("4b974b"), 38 => new Color("a05f35"),
			105 => new Color("e29b40"), 106 => new Color("da8541"), 194 => new Color("a3a2a5"),
			208 => new Color("e5e4df"), 217 => new Color("7f4700"), 1003 => new Color("d7c59a"),
			1025 => new Color("ffc9c9"), _ => Color.FromHsv(Mathf.PosMod(number * 0.117f, 1f), 0.65f, 0.9f)
		};
	}
}
