/*
 * Connects script-side objects to Godot scene nodes: it builds nodes for parts and containers,
 * pushes stored property values onto them, and moves their parents every frame through a shared
 * list of mover entries. Mouse rays cast through the active camera return hit points and hit
 * objects; the collision bodies of a filter object are left out of the ray. Service lookup,
 * in-memory data stores, point balances, remote events and functions, and camera interpolation all
 * work on shared fields and the _clock value. A mover must be registered by RefreshActuator before
 * UpdateActuatorValue can change it, and ApplyActuators and UpdateCameraTween advance state each
 * frame.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

public partial class ZoetropeLuaVM : Node {
	/// <summary>
	/// Every side gets a border width of 1 only when the raw alpha is positive, so a fully
	/// transparent box draws no border. The background alpha is clamped separately, so an alpha of
	/// 1.5 gives an opaque background with borders.
	/// </summary>
	static StyleBoxFlat MakeStyleBox(Color background, Color border, float alpha) {
	return new StyleBoxFlat {
	BgColor = WithAlpha(background, alpha),
	BorderColor = border,
	BorderWidthLeft = alpha > 0 ? 1 : 0,
	BorderWidthTop = alpha > 0 ? 1 : 0,
	BorderWidthRight = alpha > 0 ? 1 : 0,
	BorderWidthBottom = alpha > 0 ? 1 : 0,
	CornerRadiusTopLeft = 2,
	CornerRadiusTopRight = 2,
	CornerRadiusBottomRight = 2,
	CornerRadiusBottomLeft = 2
	};
	}

	/// <summary>
	/// Keeps RGB and clamps alpha into 0..1, so -0.2 becomes 0 and 1.3 becomes 1.
	/// </summary>
	static Color WithAlpha(Color color, float alpha) { return new Color(color.R, color.G, color.B, Mathf.Clamp(alpha, 0f, 1f)); }

	Texture2D LoadGuiTexture(string contentId) {
	if (contentId.StartsWith("res://", StringComparison.OrdinalIgnoreCase) && ResourceLoader.Exists(contentId)) return ResourceLoader.Load<Texture2D>(contentId, null, ResourceLoader.CacheMode.Reuse);
	var id = ExtractAssetId(contentId);
	if (id == "") return null;
	// Candidates are checked in this order and the first that exists wins, so with both 42.png and
	// 42.svg under assets/textures, the png is returned.
	string[] candidates = {
	"res://assets/textures/" + id + ".png",
	"res://assets/textures/" + id + ".jpg",
	"res://assets/textures/" + id + ".svg",
	"res://assets/ui/" + id + ".png",
	"res://assets/ui/" + id + ".svg",
	"res://textures/" + id + ".png",
	"res://textures/" + id + ".svg"
	};
	foreach (var candidate in candidates) {
	if (ResourceLoader.Exists(candidate)) return ResourceLoader.Load<Texture2D>(candidate, null, ResourceLoader.CacheMode.Reuse);
	}
	return null;
	}

	/// <summary>
	/// Takes the first run of digits only, so "id=123abc456" yields "123". Input without digits
	/// yields an empty string.
	/// </summary>
	static string ExtractAssetId(string contentId) {
	if (contentId == "") return "";
	var match = Regex.Match(contentId, @"\d+");
	return match.Success ? match.Value : "";
	}

	/// <summary>
	/// Uses "asset:" plus the id from the stored Image value, or falls back to the object's name
	/// when that value has no digits.
	/// </summary>
	static string ImageFallbackText(RbxObject obj) {
	var contentId = GetStoredString(obj, "Image", "");
	var id = ExtractAssetId(contentId);
	return id == "" ? obj.Name : "asset:" + id;
	}

	/// <summary>
	/// Checks direct children only, not deeper descendants, and compares names ignoring case.
	/// </summary>
	static T? FindChildOfType<T>(Node node, string childName) where T : Node {
	foreach (var child in node.GetChildren()) {
	if (child is T typed && child.Name.ToString().Equals(childName, StringComparison.OrdinalIgnoreCase)) return typed;
	}
	return null;
	}

	/// <summary>
	/// Detaches the node from any current parent before adding it, since Godot's AddChild fails on
	/// a node that still has a parent.
	/// </summary>
	static void ReparentNode(Node child, Node parent) {
		if (child.GetParent() == parent) return;
		if (child.GetParent() is Node oldParent) oldParent.RemoveChild(child);
		parent.AddChild(child);
	}

	/// <summary>
	/// Each part is a rigid body with continuous collision detection and mass 1, holding a box mesh
	/// and a box collider of side StudScale. The roblox_path and roblox_class metadata are what
	/// mouse picking and NodeAdded indexing read to map nodes back to objects.
	/// </summary>
	Node CreatePart(RbxObject obj) {
	var part = new RigidBody3D { Name = obj.Name, ContinuousCd = true, Mass = 1f };
	var mesh = new MeshInstance3D { Mesh = new BoxMesh { Size = Vector3.One * StudScale } };
	part.AddChild(mesh);
	var shape = new CollisionShape3D { Shape = new BoxShape3D { Size = Vector3.One * StudScale } };
	part.AddChild(shape);
	part.SetMeta("roblox_path", obj.Path);
	part.SetMeta("roblox_class", obj.ClassName);
	return part;
	}

	static Node CreateContainerNode(RbxObject obj) {
	var node = new Node3D { Name = obj.Name };
	node.SetMeta("roblox_path", obj.Path);
	node.SetMeta("roblox_class", obj.ClassName);
	return node;
	}

	/// <summary>
	/// A stored CFrame takes precedence over Position, and BrickColor over Color. Position is
	/// multiplied by StudScale to convert script units to world units. Transparency and CanCollide
	/// are applied only when the stored value has the expected Lua type.
	/// </summary>
	void ApplyStoredPartState(RbxObject obj) {
	if (obj.Node == null) return;
	if (TryStoredValue(obj, "Size", out var size) && IsVector(size)) SetPartSize(obj, VectorFromDyn(size));
	if (TryStoredValue(obj, "CFrame", out var cf) && IsCFrame(cf)) SetCFrame(obj, CFrameFromDyn(cf));
	else if (TryStoredValue(obj, "Position", out var position) && IsVector(position) && obj.Node is Node3D node3D) node3D.GlobalPosition = VectorFromDyn(position) * StudScale;
	if (TryStoredValue(obj, "BrickColor", out var brickColor) && obj.Node != null) SetColor(obj.Node, ColorFromDyn(brickColor));
	else if (TryStoredValue(obj, "Color", out var colorValue) && obj.Node != null) SetColor(obj.Node, ColorFromDyn(colorValue));
	if (TryStoredValue(obj, "Transparency", out var transparency) && transparency.Type == DataType.Number) SetTransparency(obj.Node, (float)transparency.Number);
	if (TryStoredValue(obj, "CanCollide", out var canCollide) && canCollide.Type == DataType.Boolean) SetCanCollide(obj.Node, canCollide.Boolean);
	}

	/// <summary>
	/// Tries an exact-case key first, then scans all entries ignoring case, where the first match
	/// in enumeration order wins. A stored null counts as found and yields Nil.
	/// </summary>
	static bool TryStoredValue(RbxObject obj, string key, out DynValue value) {
	if (obj.Values.TryGetValue(key, out var exact)) { value = exact ?? DynValue.Nil; return true; }
	foreach (var item in obj.Values) {
	if (item.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) { value = item.Value ?? DynValue.Nil; return true; }
	}
	value = DynValue.Nil;
	return false;
	}

	/// <summary>
	/// Any existing entry for obj is removed first, so each object has at most one mover. A new
	/// entry is added only when the parent has a Node3D and the class is one of the four mover
	/// classes. Rest captures the parent's transform at this moment and becomes the goal when no
	/// cframe is stored. Keys are read here with their exact lowercase spelling.
	/// </summary>
	void RefreshActuator(RbxObject obj) {
	_actuators.RemoveAll(item => item.Object == obj);
	if (!(obj.Parent?.Node is Node3D)) return;
	if (!obj.ClassName.Equals("BodyVelocity", StringComparison.OrdinalIgnoreCase) && !obj.ClassName.Equals("BodyGyro", StringComparison.OrdinalIgnoreCase) && !obj.ClassName.Equals("BodyAngularVelocity", StringComparison.OrdinalIgnoreCase) && !obj.ClassName.Equals("BodyForce", StringComparison.OrdinalIgnoreCase)) return;
	var actuator = new Actuator { Object = obj, Target = obj.Parent, Kind = obj.ClassName, Rest = ((Node3D)obj.Parent.Node!).GlobalTransform };
	if (obj.Values.TryGetValue("velocity", out var velocity)) actuator.Velocity = VectorFromDyn(velocity);
	if (obj.Values.TryGetValue("force", out var force)) actuator.Force = VectorFromDyn(force);
	if (obj.Values.TryGetValue("angularvelocity", out var angular)) actuator.AngularVelocity = VectorFromDyn(angular);
	if (obj.Values.TryGetValue("p", out var power)) actuator.Power = (float)power.Number;
	if (obj.Values.TryGetValue("d", out var damping)) actuator.Damping = (float)damping.Number;
	if (obj.Values.TryGetValue("cframe", out var goal)) actuator.Goal = CFrameFromDyn(goal);
	else actuator.Goal = actuator.Rest;
	_actuators.Add(actuator);
	}

	/// <summary>
	/// Updates a registered mover in place with keys compared ignoring case. Unknown keys and
	/// unregistered objects are ignored.
	/// </summary>
	void UpdateActuatorValue(RbxObject obj, string key, DynValue value) {
	var actuator = _actuators.FirstOrDefault(item => item.Object == obj);
	if (actuator == null) return;
	if (key.Equals("velocity", StringComparison.OrdinalIgnoreCase)) actuator.Velocity = VectorFromDyn(value);
	else if (key.Equals("force", StringComparison.OrdinalIgnoreCase)) actuator.Force = VectorFromDyn(value);
	else if (key.Equals("angularvelocity", StringComparison.OrdinalIgnoreCase)) actuator.AngularVelocity = VectorFromDyn(value);
	else if (key.Equals("cframe", StringComparison.OrdinalIgnoreCase)) actuator.Goal = CFrameFromDyn(value);
	else if (key.Equals("p", StringComparison.OrdinalIgnoreCase)) actuator.Power = (float)value.Number;
	else if (key.Equals("d", StringComparison.OrdinalIgnoreCase)) actuator.Damping = (float)value.Number;
	}

	/// <summary>
	/// Loops over a copy of the list so entries whose target node has been freed can be removed
	/// during the loop.
	/// </summary>
	void ApplyActuators(float delta) {
	foreach (var actuator in _actuators.ToArray()) {
	if (actuator.Target.Node == null || !GodotObject.IsInstanceValid(actuator.Target.Node)) { _actuators.Remove(actuator); continue; }
	if (actuator.Kind.Equals("BodyVelocity", StringComparison.OrdinalIgnoreCase)) {
	// Velocity is given in script units. Rigid and character bodies get it directly, while plain
	// nodes are moved by velocity times delta. For example, a velocity of 10 with delta 0.5 moves
	// a node 5 * StudScale.
	var world = actuator.Velocity * StudScale;
	if (actuator.Target.Node is RigidBody3D rigid) rigid.LinearVelocity = world;
	else if (actuator.Target.Node is CharacterBody3D body) body.Velocity = world;
	else if (actuator.Target.Node is Node3D node) node.GlobalPosition += world * delta;
	}
	else if (actuator.Kind.Equals("BodyAngularVelocity", StringComparison.OrdinalIgnoreCase)) {
	// Rigid bodies take the angular velocity unscaled. Other nodes rotate about the normalized
	// axis by length times delta radians, so (0,2,0) with delta 0.25 turns 0.5 radians about local
	// Y.
	if (actuator.Target.Node is RigidBody3D rigid) rigid.AngularVelocity = actuator.AngularVelocity;
	else if (actuator.Target.Node is Node3D node) node.RotateObjectLocal(actuator.AngularVelocity.Normalized(), actuator.AngularVelocity.Length() * delta);
	}
	else if (actuator.Kind.Equals("BodyForce", StringComparison.OrdinalIgnoreCase)) {
	// Rigid bodies get the full scaled force from the physics engine. Character bodies and plain
	// nodes use accel, which is that force divided by 2000, applied as a velocity change or a
	// displacement per delta.
	var accel = actuator.Force * StudScale * (1f / 2000f);
	if (actuator.Target.Node is RigidBody3D rigid) rigid.ApplyCentralForce(actuator.Force * StudScale);
	else if (actuator.Target.Node is CharacterBody3D body) body.Velocity += accel * delta;
	else if (actuator.Target.Node is Node3D node) node.GlobalPosition += accel * delta;
	}
	else if (actuator.Target.Node is Node3D node3D) {
	var goal = ScaleTransform(actuator.Goal, StudScale);
	// The blend factor is delta times max(1, P / max(1, D)), clamped to 0..1. For example, P 3000,
	// D 500 and delta 0.016 give 6 * 0.016 = 0.096 of the remaining rotation this frame, and P at
	// or below D still moves by delta.
	var factor = Mathf.Clamp(delta * Math.Max(1f, actuator.Power / Math.Max(1f, actuator.Damping)), 0f, 1f);
	var current = node3D.GlobalBasis.GetRotationQuaternion();
	var next = current.Slerp(goal.Basis.GetRotationQuaternion(), factor);
	node3D.GlobalBasis = new Basis(next);
	// Zeroing the spin stops physics from rotating the body away from the orientation set by the
	// slerp.
	if (actuator.Target.Node is RigidBody3D rigidBody) rigidBody.AngularVelocity = Vector3.Zero;
	}
	}
	}

	/// <summary>
	/// Every node entering the tree later with roblox_path metadata gets indexed, including those
	/// from CreatePart and CreateContainerNode, which set that metadata before they are added.
	/// </summary>
	void ConnectRuntimeSignals() { GetTree().NodeAdded += node => { if (node.HasMeta("roblox_path")) IndexNode(node); }; }

	/// <summary>
	/// Only resets the stored Hit to nil; no other mouse value changes here.
	/// </summary>
	void UpdateMouse() {
	if (_mouse == null) return;
	_mouse.Values["Hit"] = DynValue.Nil;
	}

	/// <summary>
	/// Space maps to a single space character. Other keys use Godot's keycode name in lowercase, so
	/// "A" becomes "a", or the numeric keycode as invariant text when no name exists.
	/// </summary>
	static string MouseKeyName(InputEventKey keyEvent) {
	if (keyEvent.Keycode == Key.Space) return " ";
	var keyName = OS.GetKeycodeString(keyEvent.Keycode);
	return string.IsNullOrWhiteSpace(keyName) ? ((long)keyEvent.Keycode).ToString(CultureInfo.InvariantCulture) : keyName.ToLowerInvariant();
	}

	/// <summary>
	/// Casts a ray 5000 world units long from the camera through the mouse, honouring the target
	/// filter. The hit point, or the far end of the ray when nothing is hit, is divided by
	/// StudScale back into script units and paired with the camera's rotation. Without a camera it
	/// returns the identity transform.
	/// </summary>
	Transform3D MouseHitTransform() {
	var camera = GetViewport().GetCamera3D();
	if (camera == null) return Transform3D.Identity;
	var mouse = GetViewport().GetMousePosition();
	var from = camera.ProjectRayOrigin(mouse);
	var to = from + camera.ProjectRayNormal(mouse) * 5000f;
	var query = PhysicsRayQueryParameters3D.Create(from, to, uint.MaxValue);
	ApplyMouseTargetFilter(query);
	var result = camera.GetWorld3D().DirectSpaceState.IntersectRay(query);
	if (result.Count == 0) return new Transform3D(camera.GlobalBasis, to / StudScale);
	var position = result["position"].AsVector3() / StudScale;
	return new Transform3D(camera.GlobalBasis, position);
	}

	/// <summary>
	/// Casts the same ray as MouseHitTransform. It first resolves the exact shape that was hit,
	/// then walks up from the collider to the first ancestor with roblox_path. That fallback passes
	/// Godot's class name rather than the roblox_class metadata.
	/// </summary>
	RbxObject? MouseTarget() {
	var camera = GetViewport().GetCamera3D();
	if (camera == null) return null;
	var mouse = GetViewport().GetMousePosition();
	var from = camera.ProjectRayOrigin(mouse);
	var to = from + camera.ProjectRayNormal(mouse) * 5000f;
	var query = PhysicsRayQueryParameters3D.Create(from, to, uint.MaxValue);
	ApplyMouseTargetFilter(query);
	var result = camera.GetWorld3D().DirectSpaceState.IntersectRay(query);
	if (result.Count == 0) return null;
	var shapeTarget = ObjectFromRayShape(result);
	if (shapeTarget != null) return shapeTarget;
	var node = result["collider"].AsGodotObject() as Node;
	while (node != null) {
	if (node.HasMeta("roblox_path")) return ResolvePath(node.GetMeta("roblox_path").AsString(), node.GetClass());
	node = node.GetParent();
	}
	return null;
	}

	/// <summary>
	/// Goes from the shape index to the shape owner id to the owner node, such as the
	/// CollisionShape3D that CreatePart adds, then climbs the tree. The class defaults to "Part"
	/// when no roblox_class metadata is present.
	/// </summary>
	RbxObject? ObjectFromRayShape(Godot.Collections.Dictionary hit) {
	if (!hit.TryGetValue("collider", out var colliderValue)) return null;
	if (colliderValue.AsGodotObject() is not CollisionObject3D collider) return null;
	if (!hit.TryGetValue("shape", out var shapeValue)) return null;
	var shape = shapeValue.AsInt32();
	var owner = collider.ShapeFindOwner(shape);
	var node = collider.ShapeOwnerGetOwner(owner) as Node;
	while (node != null) {
	if (node.HasMeta("roblox_path")) {
	var path = node.GetMeta("roblox_path").AsString();
	var className = node.HasMeta("roblox_class") ? node.GetMeta("roblox_class").AsString() : "Part";
	return ResolvePath(path, className);
	}
	node = node.GetParent();
	}
	return null;
	}

	/// <summary>
	/// Reads the filter under the key TargetFilter or targetfilter. The collision bodies of the
	/// filter's node and of every descendant's node are excluded. Exclude is set only when at least
	/// one RID was found.
	/// </summary>
	void ApplyMouseTargetFilter(PhysicsRayQueryParameters3D query) {
	if (_mouse == null) return;
	if (!_mouse.Values.TryGetValue("TargetFilter", out var filterValue) && !_mouse.Values.TryGetValue("targetfilter", out filterValue)) return;
	var filter = ObjectFromDyn(filterValue);
	if (filter == null || filter.Destroyed) return;
	var exclude = new Godot.Collections.Array<Rid>();
	AddCollisionRids(filter.Node, exclude);
	foreach (var descendant in Descendants(filter)) AddCollisionRids(descendant.Node, exclude);
	if (exclude.Count > 0) query.Exclude = exclude;
	}

	/// <summary>
	/// Recurses through all children, so collision bodies nested at any depth are collected.
	/// </summary>
	static void AddCollisionRids(Node? node, Godot.Collections.Array<Rid> exclude) {
	if (node == null) return;
	if (node is CollisionObject3D collision) exclude.Add(collision.GetRid());
	foreach (var child in node.GetChildren()) AddCollisionRids(child, exclude);
	}

	/// <summary>
	/// Each call rebinds the CurrentCamera object to the viewport's current camera, which may be
	/// null.
	/// </summary>
	RbxObject ResolveCamera() {
	var camera = GetViewport().GetCamera3D();
	var cameraObject = ResolvePath("game.Workspace.CurrentCamera", "Camera");
	cameraObject.Node = camera;
	return cameraObject;
	}

	/// <summary>
	/// Names are matched ignoring case and mapped to the spelling in DataModelServices. Four
	/// services come from cached fields and any other name resolves under "game.", so if "Lighting"
	/// is listed, "lighting" resolves to game.Lighting.
	/// </summary>
	RbxObject GetService(string name) {
	var canonical = CanonicalServiceName(name);
	return canonical.ToLowerInvariant() switch {
	"workspace" => _workspace,
	"players" => _players,
	"runservice" => _runService,
	"debris" => _debris,
	_ => ResolvePath("game." + canonical, canonical)
	};
	}

	/// <summary>
	/// A blank name becomes "DataStore". Otherwise the name is trimmed and each character invalid
	/// in a file name is replaced with '_', so "a/b" becomes "a_b".
	/// </summary>
	RbxObject EnsureDataStore(string name) {
	var safeName = string.IsNullOrWhiteSpace(name) ? "DataStore" : name.Trim();
	foreach (var invalid in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(invalid, '_');
	return ResolvePath("game.DataStoreService." + safeName, "DataStore");
	}
	/// <summary>
	/// The stored key is the store path, a colon, then the first argument, so the same key in two
	/// stores maps to different entries.
	/// </summary>
	string DataStoreKey(RbxObject store, CallbackArguments args) => store.Path + ":" + StringArg(args, 0);

	DynValue DataStoreGet(ScriptContext context, RbxObject store, CallbackArguments args) {
	return _dataStoreValues.TryGetValue(DataStoreKey(store, args), out var value) ? CloneDynValueForContext(context, value) : DynValue.Nil;
	}

	DynValue DataStoreSet(RbxObject store, CallbackArguments args) {
	var key = DataStoreKey(store, args);
	_dataStoreValues[key] = CloneDynValueForStorage(Arg(args, 1));
	return DynValue.Nil;
	}

	/// <summary>
	/// The callback receives the current value, or nil when none is stored. A non-function callback
	/// leaves the store untouched and returns that value. A nil result keeps the old value and
	/// returns it.
	/// </summary>
	DynValue DataStoreUpdate(ScriptContext context, RbxObject store, CallbackArguments args) {
	var key = DataStoreKey(store, args);
	var callback = Arg(args, 1);
	var old = _dataStoreValues.TryGetValue(key, out var value) ? CloneDynValueForContext(context, value) : DynValue.Nil;
	if (!IsFunction(callback)) return old;
	var updated = context.Engine.Call(callback, old);
	if (!updated.IsNil()) _dataStoreValues[key] = CloneDynValueForStorage(updated);
	return CloneDynValueForContext(context, updated.IsNil() ? old : updated);
	}

	DynValue DataStoreRemove(RbxObject store, CallbackArguments args) {
	_dataStoreValues.Remove(DataStoreKey(store, args));
	return DynValue.Nil;
	}

	/// <summary>
	/// A missing or non-number value counts as 0 and delta defaults to 1, so a stored 5 incremented
	/// by 3 gives 8 and a stored string incremented by 3 gives 3.
	/// </summary>
	DynValue DataStoreIncrement(ScriptContext context, RbxObject store, CallbackArguments args) {
	var key = DataStoreKey(store, args);
	var delta = NumberArg(args, 1, 1);
	var old = _dataStoreValues.TryGetValue(key, out var value) && value.Type == DataType.Number ? value.Number : 0;
	var next = old + delta;
	_dataStoreValues[key] = DynValue.NewNumber(next);
	return DynValue.NewNumber(next);
	}

	/// <summary>
	/// The player id defaults to the local player's UserId, or to 1 when there is no local player.
	/// A missing balance starts at 0, and PointsAwarded is fired with the id, the amount and the
	/// new total.
	/// </summary>
	DynValue AwardPoints(RbxObject service, CallbackArguments args) {
	var key = (long)NumberArg(args, 0, _localPlayer == null ? 1 : GetStoredNumber(_localPlayer, "UserId", 1));
	var amount = NumberArg(args, 1, 0);
	_pointBalances.TryGetValue(key, out var balance);
	var newTotal = balance + amount;
	_pointBalances[key] = newTotal;
	FireEvent(GetEvent(service, "PointsAwarded"), DynValue.NewNumber(key), DynValue.NewNumber(amount), DynValue.NewNumber(newTotal), DynValue.NewNumber(newTotal));
	return DynValue.True;
	}

	static string CanonicalServiceName(string name) {
	foreach (var service in DataModelServices) if (service.Equals(name, StringComparison.OrdinalIgnoreCase)) return service;
	return name;
	}

	/// <summary>
	/// Matches either the same object or the same node as the object at the local player's
	/// Character path.
	/// </summary>
	RbxObject? PlayerFromCharacter(RbxObject? character) {
	if (character == null || _localPlayer == null) return null;
	var localCharacter = ResolvePath("game.Players.LocalPlayer.Character", "Instance");
	return character == localCharacter || (character.Node != null && character.Node == localCharacter.Node) ? _localPlayer : null;
	}

	/// <summary>
	/// The value is always stored. A callback is registered only for functions and removed for
	/// anything else, so assigning nil unregisters it.
	/// </summary>
	void StoreCallback(ScriptContext context, RbxObject obj, string key, DynValue value) {
	StoreValue(obj, key, value);
	if (IsFunction(value)) obj.Callbacks[key] = new RbxCallback { Context = context, Function = value };
	else obj.Callbacks.Remove(key);
	}

	/// <summary>
	/// When requested and a local player exists, the player's negated Id is added first. skipArgs
	/// drops leading arguments, so skipArgs 1 with three arguments forwards the second and third.
	/// </summary>
	void FireRemoteEvent(RbxObject remote, string eventName, bool prependLocalPlayer, CallbackArguments args, int skipArgs = 0) {
	var values = new List<DynValue>();
	if (prependLocalPlayer && _localPlayer != null) values.Add(DynValue.NewNumber(-_localPlayer.Id));
	for (var i = skipArgs; i < args.Count; i++) values.Add(Arg(args, i));
	FireEvent(GetEvent(remote, eventName), values.ToArray());
	}

	/// <summary>
	/// Runs the handler in its own script context and clones the result into the caller's context.
	/// For OnClientInvoke the first argument is skipped when present. A thrown error is counted,
	/// recorded as a runtime error against the handler's script and queued for the report, and the
	/// call returns nil.
	/// </summary>
	DynValue InvokeRemoteFunction(ScriptContext callerContext, RbxObject remote, string callbackName, bool prependLocalPlayer, CallbackArguments args) {
	if (!remote.Callbacks.TryGetValue(callbackName, out var callback) || !IsFunction(callback.Function)) return DynValue.Nil;
	var values = new List<DynValue>();
	if (prependLocalPlayer && _localPlayer != null) values.Add(DynValue.NewNumber(-_localPlayer.Id));
	var firstArg = callbackName.Equals("OnClientInvoke", StringComparison.OrdinalIgnoreCase) && args.Count > 0 ? 1 : 0;
	for (var i = firstArg; i < args.Count; i++) values.Add(Arg(args, i));
	try {
	var result = callback.Context.Engine.Call(callback.Function, ConvertEventValues(callback.Context, values.ToArray()));
	return CloneDynValueForContext(callerContext, result);
	} catch (Exception exception) {
	_failed += 1; RecordResult(callback.Context.InstancePath, callback.Context.SourcePath, "runtime-error", DecorateException(exception)); RequestReportWrite(); return DynValue.Nil;
	}
	}

	/// <summary>
	/// Switches the camera to Scriptable mode. With no camera or a duration of zero or less, it
	/// jumps at once when a camera exists and fires InterpolationFinished immediately. Otherwise a
	/// new tween replaces any tween already running.
	/// </summary>
	DynValue InterpolateCamera(RbxObject obj, CallbackArguments args) {
	var camera = obj.Node as Camera3D ?? GetViewport().GetCamera3D();
	var goal = CameraGoalFromArgs(args);
	SetCameraType(camera, "Scriptable");
	var duration = NumberArg(args, 2);
	if (camera == null || duration <= 0) {
	if (camera != null) camera.GlobalTransform = ScaleTransform(goal, StudScale);
	FireEvent(GetEvent(obj, "InterpolationFinished"));
	return DynValue.Nil;
	}
	_cameraTween = new CameraTween { CameraObject = obj, Camera = camera, Start = camera.GlobalTransform, Goal = ScaleTransform(goal, StudScale), StartAt = _clock, EndAt = _clock + duration };
	return DynValue.Nil;
	}

	/// <summary>
	/// An optional second argument is a focus point, and the result looks from the goal origin
	/// toward it. When the two origins are closer than a squared distance of 1e-6, the goal is kept
	/// unchanged to avoid a degenerate look direction.
	/// </summary>
	Transform3D CameraGoalFromArgs(CallbackArguments args) {
	var goal = CFrameFromDyn(Arg(args, 0));
	if (args.Count < 2) return goal;
	var secondArg = Arg(args, 1);
	if (secondArg.IsNil()) return goal;
	var lookAt = CFrameFromDyn(secondArg);
	return goal.Origin.DistanceSquaredTo(lookAt.Origin) < 0.000001f ? goal : LookAtTransform(goal.Origin, lookAt.Origin);
	}

	/// <summary>
	/// Alpha is elapsed time over the span, clamped to 0..1, with the span floored at 1e-6 to avoid
	/// dividing by zero. For example, start 10, end 12 and clock 11 give 0.5. The tween is cleared
	/// before the event fires, so a tween started while the event is handled is not discarded here.
	/// </summary>
	void UpdateCameraTween() {
	if (_cameraTween == null) return;
	if (!GodotObject.IsInstanceValid(_cameraTween.Camera)) { _cameraTween = null; return; }
	var span = Math.Max(0.000001, _cameraTween.EndAt - _cameraTween.StartAt);
	var alpha = Mathf.Clamp((float)((_clock - _cameraTween.StartAt) / span), 0f, 1f);
	_cameraTween.Camera!.GlobalTransform = _cameraTween.Start.InterpolateWith(_cameraTween.Goal, alpha);
	if (alpha >= 1f) { var done = _cameraTween; _cameraTween = null; FireEvent(GetEvent(done.CameraObject, "InterpolationFinished")); }
	}
	}
