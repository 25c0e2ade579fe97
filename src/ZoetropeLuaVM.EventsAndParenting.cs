/*
 * Connects the Lua-facing object tree and its events to Godot nodes. Events are created lazily per
 * object and name, registered by numeric id, and Touched events are wired to Godot area signals.
 * Firing an event converts its values separately for each listening script context and hands them
 * to connected handlers and to tasks suspended through an event's wait function. Reparenting fires
 * child, descendant, ancestry and Changed events, then can build, show or hide Godot nodes and
 * start scripts. Object references travel as negative numbers (-Id) until conversion turns them
 * into wrapped objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using MoonSharp.Interpreter;

public partial class ZoetropeLuaVM : Node
{
	/// <summary>
	/// Builds a table that is marked as both a Color3 and a BrickColor, with components under lower
	/// and upper case keys. All color tables of a context share one metatable.
	/// </summary>
	private static DynValue MakeBrickColor(ScriptContext context, int number, string name)
	{
		// The metatable is built on first use and cached on the context, so later colors reuse it.
		if (context.ColorMetatable == null)
			context.ColorMetatable = BuildColorMetatable(context);

		var c = BrickColorFromNumber(number);
		var color = new Table(context.Engine);
		color.Set("__color3", DynValue.True);
		color.Set("__brickcolor", DynValue.True);
		color.Set("r", DynValue.NewNumber(c.R));
		color.Set("g", DynValue.NewNumber(c.G));
		color.Set("b", DynValue.NewNumber(c.B));
		color.Set("R", DynValue.NewNumber(c.R));
		color.Set("G", DynValue.NewNumber(c.G));
		color.Set("B", DynValue.NewNumber(c.B));
		color.Set("Number", DynValue.NewNumber(number));
		color.Set("number", DynValue.NewNumber(number));
		color.Set("Name", DynValue.NewString(name));
		color.Set("name", DynValue.NewString(name));
		// Color refers back to this same table, so reading .Color on a BrickColor yields the
		// BrickColor itself.
		color.Set("Color", DynValue.NewTable(color));
		color.MetaTable = context.ColorMetatable;
		return DynValue.NewTable(color);
	}

	private static Table BuildColorMetatable(ScriptContext context)
	{
		var meta = new Table(context.Engine);
		meta.Set("__index", Callback((_, args) =>
		{
			var self = Arg(args, 0).Table;
			return SafeRawGet(self, Arg(args, 1));
		}, "Color3.__index"));
		meta.Set("__eq", Callback((_, args) =>
		{
			var a = Arg(args, 0);
			var b = Arg(args, 1);
			// Non-table or null operands always compare unequal.
			if (a.Type != DataType.Table || b.Type != DataType.Table || a.Table == null || b.Table == null)
				return DynValue.False;

			var an = SafeRawGet(a.Table, "Number");
			var bn = SafeRawGet(b.Table, "Number");
			// When both tables carry a Number, equality uses the truncated integers, so Numbers
			// 194 and 194.7 compare equal. Otherwise each channel must match within 0.001, so R
			// values of 0.5 and 0.5008 count as equal.
			if (an.Type == DataType.Number && bn.Type == DataType.Number)
				return DynValue.NewBoolean((int)an.Number == (int)bn.Number);

			var ac = ColorFromDyn(a);
			var bc = ColorFromDyn(b);
			return DynValue.NewBoolean(Mathf.Abs(ac.R - bc.R) <= 0.001f && Mathf.Abs(ac.G - bc.G) <= 0.001f && Mathf.Abs(ac.B - bc.B) <= 0.001f);
		}, "Color3.__eq"));
		meta.Set("__tostring", Callback((_, args) =>
		{
			var self = Arg(args, 0);
			if (self.Type == DataType.Table && self.Table != null)
			{
				var numberValue = SafeRawGet(self.Table, "Number");
				var nameValue = SafeRawGet(self.Table, "Name");
				// A table with a Number prints its Name, or "BrickColor 21" when Name is not a
				// string. Anything else prints channels with up to three decimals, e.g.
				// Color3(0.5, 1, 0.333).
				if (numberValue.Type == DataType.Number)
					return DynValue.NewString(nameValue.Type == DataType.String ? nameValue.String : $"BrickColor {numberValue.Number}");
			}

			var c = ColorFromDyn(self);
			return DynValue.NewString($"Color3({c.R:0.###}, {c.G:0.###}, {c.B:0.###})");
		}, "Color3.__tostring"));
		return meta;
	}

	/// <summary>
	/// connect and Connect share one function, and so do wait and Wait. wait is a Lua chunk
	/// compiled in the script's environment that yields the pair ('__event', id). FireEvent later
	/// wakes the tasks whose WaitingEvent matches that id. The id is formatted invariantly so the
	/// generated Lua stays valid under any culture. Each call compiles a new chunk.
	/// </summary>
	private DynValue WrapEvent(ScriptContext context, RbxEvent rbxEvent)
	{
		var table = new Table(context.Engine);
		table.Set("connect", Method((_, args) => ConnectEvent(context, rbxEvent, Arg(args, 0)), rbxEvent.Name + ".connect"));
		table.Set("Connect", table.Get("connect"));
		var waitFunction = context.Engine.DoString("return function() return coroutine.yield('__event', " + rbxEvent.Id.ToString(CultureInfo.InvariantCulture) + ") end", context.Environment, "ZoetropeEventWait:" + rbxEvent.Name);
		table.Set("wait", waitFunction);
		table.Set("Wait", table.Get("wait"));
		return DynValue.NewTable(table);
	}

	private DynValue ConnectEvent(ScriptContext context, RbxEvent rbxEvent, DynValue function)
	{
		// A non-function argument registers nothing and returns nil.
		if (!IsFunction(function))
			return DynValue.Nil;

		var handler = new EventHandler { Context = context, Function = function, EventName = rbxEvent.Name };
		rbxEvent.Handlers.Add(handler);
		// The handler is added to the event before the replay, so a replayed late connection is
		// already a normal handler for future fires.
		ReplayExistingStateForLateConnection(rbxEvent, handler);
		var connection = new Table(context.Engine);
		connection.Set("disconnect", Method((_, _) =>
		{
			// Connected is cleared as well as the handler being removed. FireEvent iterates a
			// snapshot, so a disconnect during a fire still stops this handler from being
			// scheduled again.
			handler.Connected = false;
			rbxEvent.Handlers.Remove(handler);
			return DynValue.Nil;
		}, "RBXScriptConnection.disconnect"));
		connection.Set("Disconnect", connection.Get("disconnect"));
		return DynValue.NewTable(connection);
	}

	/// <summary>
	/// Creates each event once per object and name. It takes the next id, registers the event both
	/// on the object and in the id map, and does any Godot signal wiring only at creation.
	/// </summary>
	private RbxEvent GetEvent(RbxObject obj, string name)
	{
		if (obj.Events.TryGetValue(name, out var existing))
			return existing;
		var rbxEvent = new RbxEvent { Id = _nextEventId++, Name = name, Owner = obj };
		obj.Events[name] = rbxEvent;
		_eventsById[rbxEvent.Id] = rbxEvent;
		ConnectGodotEvent(obj, rbxEvent);
		return rbxEvent;
	}

	private void ReplayExistingStateForLateConnection(RbxEvent rbxEvent, EventHandler handler)
	{
		// Replays happen only after bootstrap events have fired and a local player exists. Earlier
		// connections receive the real firing instead.
		if (!_bootstrapEventsFired || _localPlayer == null || rbxEvent.Owner == null)
			return;

		// A handler attached late to Players' PlayerAdded or ChildAdded gets the local player
		// immediately, so it does not miss a join that already happened. A CharacterAdded handler
		// on the local player gets the character only if one already exists. Each replay is
		// counted and triggers a report write.
		if (ReferenceEquals(rbxEvent.Owner, _players) && (rbxEvent.Name.Equals("PlayerAdded", StringComparison.OrdinalIgnoreCase) || rbxEvent.Name.Equals("ChildAdded", StringComparison.OrdinalIgnoreCase)))
		{
			ScheduleEventHandler(handler, ConvertEventValues(handler.Context, new[] { DynValue.NewNumber(-_localPlayer.Id) }), EventHandlerMinIntervalSeconds);
			_lateLocalPlayerReplays++;
			RequestReportWrite();
		}
		else if (ReferenceEquals(rbxEvent.Owner, _localPlayer) && rbxEvent.Name.Equals("CharacterAdded", StringComparison.OrdinalIgnoreCase))
		{
			var character = ExistingObjectByPath("game.Players.LocalPlayer.Character");
			if (character != null)
			{
				ScheduleEventHandler(handler, ConvertEventValues(handler.Context, new[] { DynValue.NewNumber(-character.Id) }), EventHandlerMinIntervalSeconds);
				_lateLocalPlayerReplays++;
				RequestReportWrite();
			}
		}
	}

	/// <summary>
	/// Only Touched events on objects with a Godot node are wired. The handler is attached to every
	/// touch area found under the node and to the owner's ensured area.
	/// </summary>
	private void ConnectGodotEvent(RbxObject obj, RbxEvent rbxEvent)
	{
		if (!rbxEvent.Name.Equals("Touched", StringComparison.OrdinalIgnoreCase) || obj.Node == null)
			return;
		foreach (var area in FindTouchAreas(obj.Node))
		{
			area.BodyEntered += body => FireTouchEventIfArmed(rbxEvent, body, obj);
		}
		var ownerArea = EnsureTouchArea(obj);
		if (ownerArea != null)
			ownerArea.BodyEntered += body => FireTouchEventIfArmed(rbxEvent, body, obj);
	}

	private void FireTouchEventIfArmed(RbxEvent rbxEvent, Node body, RbxObject fallbackParent)
	{
		// While the clock is below StartupTouchMuteSeconds, touches from anything other than the
		// local character are dropped and counted.
		if (_clock < StartupTouchMuteSeconds && !IsLocalCharacterNode(body))
		{
			_startupTouchesMuted++;
			return;
		}
		FireEvent(rbxEvent, WrapNodeForHandlers(body, fallbackParent));
	}

	/// <summary>
	/// Returns the touching body as an object reference (-Id). The local character always maps to
	/// HumanoidRootPart, and touching a Seat or VehicleSeat also seats the player. Other nodes
	/// resolve through their roblox_path meta, else reuse the object already made for them under the
	/// touched object, or become a new object, and are attached under the touched object when they
	/// have no parent.
	/// </summary>
	private DynValue WrapNodeForHandlers(Node node, RbxObject fallbackParent)
	{
		if (IsLocalCharacterNode(node))
		{
			if (fallbackParent.ClassName.Equals("Seat", StringComparison.OrdinalIgnoreCase) || fallbackParent.ClassName.Equals("VehicleSeat", StringComparison.OrdinalIgnoreCase))
			{
				EnterSeat(fallbackParent);
			}
			var rootPart = ResolvePath("game.Players.LocalPlayer.Character.HumanoidRootPart", "Part");
			// The root part's node is rebound to the touching body on each touch.
			rootPart.Node = node;
			return DynValue.NewNumber(-rootPart.Id);
		}
		var path = node.HasMeta("roblox_path") ? node.GetMeta("roblox_path").AsString() : "";
		// With no roblox_path, an existing child of the touched object bound to this node is
		// reused. Repeated touches by one body therefore map to one object rather than a new
		// object each time.
		var obj = path == "" ? fallbackParent.Children.FirstOrDefault(child => child.Node == node) ?? NewObject(node.Name, node.GetClass()) : ResolvePath(path, node.GetClass());
		obj.Node = node;
		if (obj.Parent == null)
			SetParent(obj, fallbackParent, materialize: false);
		return DynValue.NewNumber(-obj.Id);
	}


	/// <summary>
	/// Iterates a copy of the handler list, so handlers may connect or disconnect while the event
	/// fires.
	/// </summary>
	private void FireEvent(RbxEvent rbxEvent, params DynValue[] values)
	{
		foreach (var handler in rbxEvent.Handlers.ToArray())
		{
			if (!handler.Connected)
				continue;
			// Handlers of destroyed scripts are disconnected lazily here, when they are next
			// reached.
			if (handler.Context.ScriptObject?.Destroyed == true)
			{
				handler.Connected = false;
				continue;
			}

			var converted = ConvertEventValues(handler.Context, values);
			// A busy handler, or one still inside its NextFireAt interval, keeps only the latest
			// values as pending. A newer fire overwrites older pending values.
			if (handler.Running || _clock < handler.NextFireAt)
			{
				handler.PendingValues = converted;
				handler.HasPendingValues = true;
			}
			else
			{
				ScheduleEventHandler(handler, converted, 0.0);
			}
		}
		// Tasks suspended on this event id are released: their wait marker is cleared, they are
		// due at the current clock, and the converted values become their resume values.
		foreach (var task in _tasks.Where(task => task.WaitingEvent == rbxEvent.Id).ToArray())
		{
			task.WaitingEvent = 0;
			task.WakeAt = _clock;
			task.ResumeValues = ConvertEventValues(task.Context, values);
		}
	}

	/// <summary>
	/// A negative number matching an object id is wrapped as that object for the context. For
	/// example, -42 with object 42 present becomes the wrapped object, while -42 with no object 42
	/// stays a cloned number. Every other value is cloned into the context.
	/// </summary>
	private DynValue[] ConvertEventValues(ScriptContext context, DynValue[] values)
	{
		return values.Select(value =>
		{
			if (value.Type == DataType.Number && value.Number < 0 && _objectsById.TryGetValue((long)-value.Number, out var obj))
				return WrapObject(context, obj);
			return CloneDynValueForContext(context, value);
		}).ToArray();
	}

	private void SetParent(RbxObject obj, RbxObject parent, bool materialize)
	{
		// Setting the same parent again does nothing, so no events fire.
		if (ReferenceEquals(obj.Parent, parent))
			return;

		var oldParent = obj.Parent;
		oldParent?.Children.Remove(obj);
		if (oldParent != null)
		{
			// DescendantRemoving fires up the old ancestor chain only where that event already
			// exists, while ChildRemoved is created on demand on the old parent.
			FireExistingAncestorEvent(oldParent, "DescendantRemoving", DynValue.NewNumber(-obj.Id));
			FireEvent(GetEvent(oldParent, "ChildRemoved"), DynValue.NewNumber(-obj.Id));
		}
		// Parent is assigned before ChildAdded and DescendantAdded fire, so their handlers already
		// see the new parent.
		obj.Parent = parent;
		if (parent != null && !parent.Children.Contains(obj))
		{
			parent.Children.Add(obj);
			FireEvent(GetEvent(parent, "ChildAdded"), DynValue.NewNumber(-obj.Id));
			FireExistingAncestorEvent(parent, "DescendantAdded", DynValue.NewNumber(-obj.Id));
		}
		// With materialize set, a null parent hides and disables the whole subtree. A real parent
		// reactivates it and builds any missing Godot nodes.
		if (materialize)
		{
			if (parent == null)
			{
				SetObjectTreeActive(obj, false);
			}
			else
			{
				SetObjectTreeActive(obj, true);
				Materialize(obj, parent);
			}
		}
		FireEvent(GetEvent(obj, "AncestryChanged"), DynValue.NewNumber(-obj.Id), parent == null ? DynValue.Nil : DynValue.NewNumber(-parent.Id));
		FireChanged(obj, "Parent");
		RefreshActuator(obj);
		// Scripts start last, after nodes exist and all parenting events have fired.
		if (materialize && parent != null)
			StartEligibleScriptsInTree(obj);
	}


	private void StartEligibleScriptsInTree(RbxObject root)
	{
		foreach (var obj in SelfAndDescendants(root))
		{
			// Skips non-scripts, scripts already started, scripts with no source path, and scripts
			// that may not run where they now sit.
			if (!IsScriptObject(obj) || obj.ScriptStarted || obj.ScriptSourcePath == "")
				continue;
			if (!CanRunScriptInCurrentLocation(obj))
			{
				continue;
			}
			var objectPath = CurrentObjectPath(obj);
			StartScriptObject(obj, objectPath, obj.ScriptSourcePath, obj.ScriptPlan, MinSchedulerYieldSeconds);
		}
	}

	private static IEnumerable<RbxObject> SelfAndDescendants(RbxObject root)
	{
		yield return root;
		foreach (var child in root.Children)
			foreach (var descendant in SelfAndDescendants(child))
				yield return descendant;
	}

	/// <summary>
	/// Joins names from the root down, so the chain game, Workspace, Part gives
	/// "game.Workspace.Part".
	/// </summary>
	private static string CurrentObjectPath(RbxObject obj)
	{
		var parts = new Stack<string>();
		for (RbxObject? o = obj; o != null; o = o.Parent)
			parts.Push(o.Name);
		return string.Join(".", parts);
	}

	private void FireExistingAncestorEvent(RbxObject start, string eventName, params DynValue[] values)
	{
		for (RbxObject? obj = start; obj != null; obj = obj.Parent)
		{
			if (obj.Events.TryGetValue(eventName, out var rbxEvent))
				FireEvent(rbxEvent, values);
		}
	}

	/// <summary>
	/// First toggles scene nodes tagged with a roblox_path at or under obj.Path, then the object's
	/// own node, then recurses into the children.
	/// </summary>
	private void SetObjectTreeActive(RbxObject obj, bool active)
	{
		if (obj.Path != "")
			SetSceneNodesForPath(GetTree().Root, obj.Path, active);
		ApplyNodeActive(obj.Node, active);
		foreach (var child in obj.Children)
			SetObjectTreeActive(child, active);
	}

	private static void SetSceneNodesForPath(Node node, string path, bool active)
	{
		if (node.HasMeta("roblox_path"))
		{
			var nodePath = node.GetMeta("roblox_path").AsString();
			// The "." suffix keeps a path like game.Part from matching game.Part2.
			if (nodePath.Equals(path, StringComparison.OrdinalIgnoreCase) || nodePath.StartsWith(path + ".", StringComparison.OrdinalIgnoreCase))
				ApplyNodeActive(node, active);
		}
		foreach (var child in node.GetChildren())
			SetSceneNodesForPath(child, path, active);
	}

	private static void ApplyNodeActive(Node node, bool active)
	{
		// Null or freed nodes are ignored.
		if (node == null || !GodotObject.IsInstanceValid(node))
			return;
		if (node is Node3D node3D)
			node3D.Visible = active;
		if (node is CanvasItem canvasItem)
			canvasItem.Visible = active;
		if (node is CollisionShape3D collisionShape)
			collisionShape.Disabled = !active;
		if (node is CollisionObject3D collisionObject)
		{
			// The original layer and mask are saved in meta on first use. Deactivation can then
			// zero them and reactivation restores the saved values.
			if (!collisionObject.HasMeta("zoetrope_collision_layer"))
			{
				collisionObject.SetMeta("zoetrope_collision_layer", (int)collisionObject.CollisionLayer);
				collisionObject.SetMeta("zoetrope_collision_mask", (int)collisionObject.CollisionMask);
			}
			collisionObject.CollisionLayer = active ? (uint)collisionObject.GetMeta("zoetrope_collision_layer").AsInt32() : 0;
			collisionObject.CollisionMask = active ? (uint)collisionObject.GetMeta("zoetrope_collision_mask").AsInt32() : 0;
		}
		node.ProcessMode = active ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
	}

	/// <summary>
	/// Body mover classes only refresh their actuator and get no node. GUI classes take their own
	/// path. Parts and containers get a node if they lack one, and any other class without a node
	/// stops here, so its children are not visited.
	/// </summary>
	private void Materialize(RbxObject obj, RbxObject parent)
	{
		if (obj.ClassName.Equals("BodyVelocity", StringComparison.OrdinalIgnoreCase)
			|| obj.ClassName.Equals("BodyGyro", StringComparison.OrdinalIgnoreCase)
			|| obj.ClassName.Equals("BodyAngularVelocity", StringComparison.OrdinalIgnoreCase)
			|| obj.ClassName.Equals("BodyForce", StringComparison.OrdinalIgnoreCase))
		{
			RefreshActuator(obj);
			return;
		}

		if (IsGuiClass(obj.ClassName))
		{
			MaterializeGui(obj, parent);
			return;
		}

		if (obj.Node == null && IsPhysicalPartClass(obj.ClassName))
			obj.Node = CreatePart(obj);
		else if (obj.Node == null && IsContainerClass(obj.ClassName))
			obj.Node = CreateContainerNode(obj);
		if (obj.Node == null)
			return;

		// The Godot parent falls back from the parent's node, to the workspace node, to a node
		// named GeneratedParts.
		var targetParent = parent.Node ?? _workspace?.Node ?? FindNodeByName(GetTree().Root, "GeneratedParts");
		if (targetParent != null && !ReferenceEquals(obj.Node.GetParent(), targetParent))
			ReparentNode(obj.Node, targetParent);
		ApplyStoredPartState(obj);
		foreach (var child in obj.Children.ToArray())
			Materialize(child, obj);
	}

	/// <summary>
	/// Returns the cached root while it is still valid. Otherwise it builds a layer-80 canvas with
	/// a full-rect control that passes mouse input through.
	/// </summary>
	private Control EnsureUiRoot()
	{
		if (_uiRoot != null && GodotObject.IsInstanceValid(_uiRoot))
			return _uiRoot;
		_uiCanvas = new CanvasLayer { Name = "ZoetropePlayerGui", Layer = 80 };
		AddChild(_uiCanvas);
		_uiRoot = new Control { Name = "PlayerGui", MouseFilter = Control.MouseFilterEnum.Pass };
		_uiRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_uiRoot.OffsetLeft = 0;
		_uiRoot.OffsetTop = 0;
		_uiRoot.OffsetRight = 0;
		_uiRoot.OffsetBottom = 0;
		_uiCanvas.AddChild(_uiRoot);

		// The flag keeps a rebuilt root from subscribing RefreshGuiLayout to the viewport a second
		// time.
		if (!_uiViewportSignalConnected)
		{
			GetViewport().SizeChanged += RefreshGuiLayout;
			_uiViewportSignalConnected = true;
		}

		EnsureBuiltInHud();
		LayoutBuiltInHud();
		return _uiRoot;
	}


	/// <summary>
	/// A parent that resolves to a Control (PlayerGui or a screen GUI node) gets a screen control,
	/// replacing a missing, freed or non-Control node. Otherwise the object renders in the world
	/// only if it qualifies, with a Control node swapped for a 3D one.
	/// </summary>
	private void MaterializeGui(RbxObject obj, RbxObject parent)
	{
		var parentControl = GuiParentControl(parent);
		if (parentControl != null)
		{
			if (obj.Node == null || !GodotObject.IsInstanceValid(obj.Node) || obj.Node is not Control)
			{
				obj.Node = CreateGuiNode(obj);
				_materializedGuiControls++;
			}
			if (obj.Node is not Control control)
				return;
			if (!ReferenceEquals(control.GetParent(), parentControl))
				ReparentNode(control, parentControl);
			ApplyGuiProperties(obj);
			foreach (var child in obj.Children.ToArray())
				Materialize(child, obj);
			return;
		}

		if (!ShouldMaterializeWorldGui(obj))
			return;
		var parentNode3D = EnsureWorldGuiParentNode(parent);
		if (parentNode3D == null)
			return;
		if (obj.Node == null || !GodotObject.IsInstanceValid(obj.Node) || obj.Node is Control)
			obj.Node = CreateWorldGuiNode(obj);
		if (obj.Node is not Node3D node3D)
			return;
		if (!ReferenceEquals(node3D.GetParent(), parentNode3D))
			ReparentNode(node3D, parentNode3D);
		ApplyGuiProperties(obj);
		foreach (var child in obj.Children.ToArray())
			Materialize(child, obj);
	}


	/// <summary>
	/// Catches GUI objects that are parented but have no node yet, which qualify for world
	/// rendering and now have a resolvable 3D parent.
	/// </summary>
	private void MaterializeExistingWorldGuis()
	{
		foreach (var obj in _objectsById.Values.ToArray())
		{
			if (!IsGuiClass(obj.ClassName) || obj.Parent == null || obj.Node != null)
				continue;
			if (!ShouldMaterializeWorldGui(obj))
				continue;
			if (EnsureWorldGuiParentNode(obj.Parent) != null)
				Materialize(obj, obj.Parent);
		}
	}

	private Control GuiParentControl(RbxObject parent)
	{
		// Parenting to PlayerGui creates the screen UI root on demand.
		if (ReferenceEquals(parent, _playerGui))
			return EnsureUiRoot();
		if (parent.Node is Control control)
			return control;
		return null;
	}

	private Node3D GuiParentNode3D(RbxObject parent)
	{
		if (parent.Node is Node3D node3D)
			return node3D;
		if ((parent.ClassName.Equals("SurfaceGui", StringComparison.OrdinalIgnoreCase) || parent.ClassName.Equals("BillboardGui", StringComparison.OrdinalIgnoreCase))
			&& parent.Values.TryGetValue("Adornee", out var adorneeValue)
			&& ObjectFromDyn(adorneeValue)?.Node is Node3D adorneeNode)
		{
			return adorneeNode;
		}
		return null;
	}

	/// <summary>
	/// For a GUI parent, uses its Adornee node or else recursively builds the nearest ancestor's
	/// world node, then places the parent's own 3D node under it. For an ImageLabel in a Frame in a
	/// SurfaceGui adorned to a Part, this nests Frame under SurfaceGui under the Part node.
	/// </summary>
	private Node3D EnsureWorldGuiParentNode(RbxObject parent)
	{
		if (parent.Node is Node3D parentNode3D)
			return parentNode3D;
		if (!IsGuiClass(parent.ClassName))
			return GuiParentNode3D(parent);
		if (!ShouldMaterializeWorldGui(parent))
			return null;

		Node3D adorneeNode = null;
		if ((parent.ClassName.Equals("SurfaceGui", StringComparison.OrdinalIgnoreCase) || parent.ClassName.Equals("BillboardGui", StringComparison.OrdinalIgnoreCase))
			&& parent.Values.TryGetValue("Adornee", out var adorneeValue)
			&& ObjectFromDyn(adorneeValue)?.Node is Node3D directAdorneeNode)
		{
			adorneeNode = directAdorneeNode;
		}
		if (adorneeNode == null && parent.Parent != null)
			adorneeNode = EnsureWorldGuiParentNode(parent.Parent);
		if (adorneeNode == null)
			return null;

		if (parent.Node == null || !GodotObject.IsInstanceValid(parent.Node) || parent.Node is Control)
			parent.Node = CreateWorldGuiNode(parent);
		if (parent.Node is not Node3D node3D)
			return null;
		if (!ReferenceEquals(node3D.GetParent(), adorneeNode))
			ReparentNode(node3D, adorneeNode);
		ApplyGuiProperties(parent);
		return node3D;
	}

	/// <summary>
	/// Image labels and buttons always render in the world. The listed containers render only when
	/// an image is reachable below them, and every other class, such as a TextLabel, does not.
	/// </summary>
	private static bool ShouldMaterializeWorldGui(RbxObject obj)
	{
		switch (obj.ClassName.ToLowerInvariant())
		{
			case "imagelabel":
			case "imagebutton":
				return true;
			case "surfacegui":
			case "billboardgui":
			case "frame":
			case "scrollingframe":
				return HasImageGuiDescendant(obj);
			default:
				return false;
		}
	}

	/// <summary>
	/// The search descends only through GUI-class children, so an image under a non-GUI child does
	/// not count.
	/// </summary>
	private static bool HasImageGuiDescendant(RbxObject obj)
	{
		foreach (var child in obj.Children)
		{
			switch (child.ClassName.ToLowerInvariant())
			{
				case "imagelabel":
				case "imagebutton":
					return true;
				default:
					if (IsGuiClass(child.ClassName) && HasImageGuiDescendant(child))
						return true;
					break;
			}
		}
		return false;
	}

}
