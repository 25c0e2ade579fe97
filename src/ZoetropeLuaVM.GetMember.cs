/*
 * Resolves a Lua-side member access on a wrapped scene object into a MoonSharp value. Lookup runs
 * in a fixed order: a destroyed object yields nil, a lowercase "name" key may hit a child, then a
 * case-insensitive switch returns either a property or a closure built with Method, then a few
 * special properties of the players, local player and workspace objects. After that it tries
 * children, event names, inferred child classes, node properties and finally the object's Values
 * dictionary. Most method closures capture obj, key and context, so they act on the object they
 * were read from.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

public partial class ZoetropeLuaVM : Node
{
	/// <summary>
	/// Keys outside the switch are matched against children, events and properties in order, so a
	/// child named like an event hides the event, and a child or event hides a node property of the
	/// same name.
	/// </summary>
	private DynValue GetMember(ScriptContext context, RbxObject obj, string key)
	{
		// A destroyed object answers nil to every key, including Name and ClassName.
		if (obj.Destroyed) return DynValue.Nil;
		// Only the exact lowercase key "name" reaches this test, so a child named "name" wins over
		// the Name property, while "Name" or "NAME" still falls to the property case below.
		if (key.Equals("name", StringComparison.Ordinal))
		{
			var byName = FindChild(obj, key);
			if (byName != null) return WrapObject(context, byName);
		}

		// Lowercasing makes every switch case match regardless of the caller's capitalisation, so
		// "FindFirstChild" and "findfirstchild" return the same closure.
		switch (key.ToLowerInvariant())
		{
			case "name": return DynValue.NewString(obj.Name);
			case "classname": return DynValue.NewString(obj.ClassName);
			// When Parent is null, the parent is worked out from the object's path instead.
			case "parent": return WrapObject(context, obj.Parent ?? InferredParentFromPath(obj));
			case "findfirstchild":
			case "findfirstchildofclass":
				return Method((_, args) =>
				{
					var wanted = StringArg(args, 0);
					// The second argument is the recursive flag: when it is nil or falsy only
					// direct children are searched, otherwise all descendants.
					var pool = Arg(args, 1).IsNil() || !Arg(args, 1).CastToBool() ? obj.Children : Descendants(obj);
					// The original key picks the mode, so FindFirstChildOfClass matches on
					// ClassName and FindFirstChild matches on Name, both ignoring case.
					var found = key.Equals("FindFirstChildOfClass", StringComparison.OrdinalIgnoreCase)
						? pool.FirstOrDefault(item => item.ClassName.Equals(wanted, StringComparison.OrdinalIgnoreCase))
						: pool.FirstOrDefault(item => item.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase));
					return WrapObject(context, found);
				}, key);
			case "waitforchild":
				// The child is looked up once and returned at once, with no waiting in this code.
				return Method(
					(_, args) => WrapObject(context, FindChild(obj, StringArg(args, 0))), key);
			case "getchildren":
			case "children": return Method((_, _) => MakeObjectArray(context, obj.Children), key);
			case "getdescendants": return Method((_, _) => MakeObjectArray(context, Descendants(obj)), key);
			case "isa": return Method((_, args) => DynValue.NewBoolean(IsA(obj, StringArg(args, 0))), key);
			case "clone": return Method((_, _) => WrapObject(context, CloneObject(obj)), key);
			case "destroy":
			case "remove": return Method((_, _) => { DestroyObject(obj); return DynValue.Nil; }, key);
			case "clear":
			case "clearallchildren":
				return Method((_, _) =>
				{
					// The children are copied to an array first, so the loop does not enumerate a
					// collection that DestroyObject could change.
					foreach (var child in obj.Children.ToArray()) DestroyObject(child);
					return DynValue.Nil;
				}, key);
			// Objects made or cloned during play have no path and report the path of their parents.
			case "getfullname": return Method((_, _) => DynValue.NewString(obj.Path == "" ? CurrentObjectPath(obj) : obj.Path), key);
			case "isdescendantof": return Method((_, args) => DynValue.NewBoolean(IsDescendantOf(obj, ObjectArg(args, 0))), key);
			// Ancestry is checked by reusing IsDescendantOf with the two objects swapped.
			case "isancestorof": return Method((_, args) => DynValue.NewBoolean(IsDescendantOf(ObjectArg(args, 0), obj)), key);
			case "getmass": return Method((_, _) => DynValue.NewNumber(EstimatedMass(obj)), key);
			case "breakjoints":
			// Joint calls are accepted and do nothing.
			case "makejoints": return Method((_, _) => DynValue.Nil, key);
			case "moveto":
				return Method((_, args) =>
				{
					// On a Humanoid, MoveTo goes to the humanoid handler; on any other class it
					// moves the object to the given vector.
					if (obj.ClassName.Equals("Humanoid", StringComparison.OrdinalIgnoreCase))
						return CallHumanoidMethod(context, obj, key, args);
					MoveObjectTo(obj, VectorFromDyn(Arg(args, 0)));
					return DynValue.Nil;
				}, key);
			case "pivotto":
			case "setprimarypartcframe":
				return Method((_, args) => { SetCFrame(obj, CFrameFromDyn(Arg(args, 0))); return DynValue.Nil; }, key);
			case "getpivot":
			case "getmodelcframe":
				// The pivot is read as the object's CFrame property.
				return Method((_, _) => GetNodeProperty(context, obj, "CFrame"), key);
			case "getservice":
			case "service": return Method((_, args) => WrapObject(context, GetService(StringArg(args, 0))), key);
			case "playerfromcharacter":
			case "getplayerfromcharacter": return Method((_, args) => WrapObject(context, PlayerFromCharacter(ObjectArg(args, 0))), key);
			case "getplayers":
			// The list holds at most one entry: the local player, or nothing when there is none.
			case "getchildrenplayers": return Method((_, _) => MakeObjectArray(context, _localPlayer == null ? Array.Empty<RbxObject>() : new[] { _localPlayer }), key);
			case "getmouse": return Method((_, _) => WrapObject(context, _mouse), key);
			case "distancefromcharacter": return Method((_, args) => DynValue.NewNumber(DistanceFromCharacter(obj, VectorFromDyn(Arg(args, 0)))), key);
			case "additem": return Method((_, args) => { ScheduleDestroy(ObjectArg(args, 0), NumberArg(args, 1)); return DynValue.Nil; }, key);
			case "takedamage": return Method((_, args) => { TakeDamage(obj, NumberArg(args, 0)); return DynValue.Nil; }, key);
			case "changestate":
			case "setstateenabled":
			case "loadanimation":
			case "getstate":
			case "equiptool":
			case "unequiptools":
				return Method((_, args) => CallHumanoidMethod(context, obj, key, args), key);
			case "mousedown":
			case "mouseup":
			case "mousemove":
				return Method((_, args) => HandleDraggerMethod(obj, key, args), key);
			case "teleport":
			case "teleporttoplaceinstance":
			case "teleportasync":
				return Method((_, args) => HandleTeleport(context, obj, args), key);
			case "invokeserver": return Method((_, args) => InvokeRemoteFunction(context, obj, "OnServerInvoke", true, args), key);
			case "invokeclient": return Method((_, args) => InvokeRemoteFunction(context, obj, "OnClientInvoke", false, args), key);
			// A BindableFunction is invoked through OnInvoke; any other class goes through
			// OnServerInvoke.
			case "invoke": return Method((_, args) => InvokeRemoteFunction(context, obj, obj.ClassName.Equals("BindableFunction", StringComparison.OrdinalIgnoreCase) ? "OnInvoke" : "OnServerInvoke", false, args), key);
			case "fireserver": return Method((_, args) => { FireRemoteEvent(obj, "OnServerEvent", true, args); return DynValue.Nil; }, key);
			// This differs from fireallclients only by the extra argument 1 passed to
			// FireRemoteEvent.
			case "fireclient": return Method((_, args) => { FireRemoteEvent(obj, "OnClientEvent", false, args, 1); return DynValue.Nil; }, key);
			case "fireallclients": return Method((_, args) => { FireRemoteEvent(obj, "OnClientEvent", false, args); return DynValue.Nil; }, key);
			case "fire":
				// On classes other than BindableEvent and RemoteEvent, "fire" is treated as a
				// child name. The child is found directly or else resolved from the object's path
				// with class "Fire", falling back to its Name when Path is empty.
				if (!obj.ClassName.Equals("BindableEvent", StringComparison.OrdinalIgnoreCase) && !obj.ClassName.Equals("RemoteEvent", StringComparison.OrdinalIgnoreCase))
				{
					var child = FindChild(obj, key) ?? ResolvePath($"{(obj.Path == "" ? obj.Name : obj.Path)}.{key}", "Fire");
					return WrapObject(context, child);
				}
				// A BindableEvent fires its Event signal and a RemoteEvent fires OnClientEvent.
				return Method((_, args) => { FireRemoteEvent(obj, obj.ClassName.Equals("BindableEvent", StringComparison.OrdinalIgnoreCase) ? "Event" : "OnClientEvent", false, args); return DynValue.Nil; }, key);
			case "chat": return Method((_, args) => HandleChat(context, obj, args), key);
			case "filterstringforbroadcast":
			// Filtering returns the first argument unchanged.
			case "filterstringforplayer": return Method((_, args) => DynValue.NewString(StringArg(args, 0)), key);
			case "setcoreguienabled":
			case "setcore": return Method((_, _) => DynValue.Nil, key);
			case "getcore": return Method((_, _) => DynValue.True, key);
			case "tweenposition": return Method((_, args) => TweenGuiValue(context, obj, key, "Position", Arg(args, 0), args), key);
			case "tweensize": return Method((_, args) => TweenGuiValue(context, obj, key, "Size", Arg(args, 0), args), key);
			case "tweensizeandposition":
				return Method((_, args) => {
					// Size and Position are set at once rather than animated, then the trailing
					// callback argument is scheduled and true is returned.
					SetMember(context, obj, "Size", Arg(args, 0));
					SetMember(context, obj, "Position", Arg(args, 1));
					ScheduleLastCallback(context, obj, key, args);
					return DynValue.True;
				}, key);
			case "preload":
			case "preloadasync":
			case "promptpurchase":
			case "promptproductpurchase":
			case "promptgamepasspurchase": return Method((_, _) => DynValue.Nil, key);
			case "userownsgamepassasync":
			case "playerownsasset":
			case "playerownsassetid": return Method((_, _) => DynValue.False, key);
			case "getproductinfo": return Method((_, args) => MakeProductInfo(context, Arg(args, 0)), key);
			case "loadasset": return Method((_, args) => WrapObject(context, MakeAssetPlaceholder(Arg(args, 0))), key);
			case "getglobaldatastore": return Method((_, _) => WrapObject(context, EnsureDataStore("GlobalDataStore")), key);
			case "getdatastore":
			// When no name is passed, the store is created or found under the name "DataStore".
			case "getordereddatastore": return Method((_, args) => WrapObject(context, EnsureDataStore(StringArg(args, 0, "DataStore"))), key);
			case "getasync": return Method((_, args) => DataStoreGet(context, obj, args), key);
			case "setasync": return Method((_, args) => DataStoreSet(obj, args), key);
			case "updateasync": return Method((_, args) => DataStoreUpdate(context, obj, args), key);
			case "removeasync": return Method((_, args) => DataStoreRemove(obj, args), key);
			case "incrementasync": return Method((_, args) => DataStoreIncrement(context, obj, args), key);
			// Every object reports a fixed 1000 awardable points.
			case "getawardablepoints": return Method((_, _) => DynValue.NewNumber(1000), key);
			case "awardpoints": return Method((_, args) => AwardPoints(obj, args), key);
			case "loadcharacter": return Method((_, _) => { RespawnLocalPlayer(); return DynValue.Nil; }, key);
			case "kick":
				// On non-Player objects a child named like the key is returned first; a Player, or
				// an object without such a child, gets a method that does nothing.
				if (!obj.ClassName.Equals("Player", StringComparison.OrdinalIgnoreCase))
				{
					var child = FindChild(obj, key);
					if (child != null) return WrapObject(context, child);
				}
				return Method((_, _) => DynValue.Nil, key);
			case "isingroup": return Method((_, _) => DynValue.False, key);
			case "getrankingroup": return Method((_, _) => DynValue.NewNumber(0), key);
			case "getroleingroup": return Method((_, _) => DynValue.NewString("Guest"), key);
			case "jsonencode":
			case "encodejson": return Method((_, args) => DynValue.NewString(JsonEncodeDyn(Arg(args, 0), 0)), key);
			case "jsondecode":
			case "decodejson": return Method((_, args) => JsonDecodeDyn(context, StringArg(args, 0)), key);
			case "interpolate": return Method((_, args) => InterpolateCamera(obj, args), key);
			case "play":
			case "stop":
			case "pause":
				{
					// As with kick, a child named play, stop or pause shadows the method, so a
					// script can reach such a child by name.
					var child = FindChild(obj, key);
					if (child != null) return WrapObject(context, child);
					return Method((_, _) => DynValue.Nil, key);
				}
		}

		// These three properties are only special on the tracked players, local player and
		// workspace objects; on any other object the same keys fall through to the child lookup.
		if (obj == _players && key.Equals("LocalPlayer", StringComparison.OrdinalIgnoreCase)) return WrapObject(context, _localPlayer);
		if (obj == _localPlayer && key.Equals("Character", StringComparison.OrdinalIgnoreCase)) return WrapObject(context, ResolvePath("game.Players.LocalPlayer.Character", "Instance"));
		if (obj == _workspace && key.Equals("CurrentCamera", StringComparison.OrdinalIgnoreCase)) return WrapObject(context, ResolveCamera());

		var childObj = FindChild(obj, key);
		if (childObj != null) return WrapObject(context, childObj);

		// Event names are tried only after children, so a child with an event's name is returned
		// instead.
		if (IsEventName(key)) return WrapEvent(context, GetEvent(obj, key));

		var existing = FindChild(obj, key);
		if (existing != null) return WrapObject(context, existing);

		// An empty result means no class could be inferred from the key. Otherwise the child is
		// resolved or made at the object's path plus the key, so reading a missing child of a
		// known kind still yields an object.
		var inferredClass = InferChildClass(key);
		if (inferredClass != "")
		{
			childObj = ResolvePath($"{(obj.Path == "" ? obj.Name : obj.Path)}.{key}", inferredClass);
			return WrapObject(context, childObj);
		}

		// A nil node property falls through to the stored Values, which are cloned for the calling
		// context; nil is returned only when both miss.
		var nodeValue = GetNodeProperty(context, obj, key);
		if (!nodeValue.IsNil()) return nodeValue;

		if (obj.Values.TryGetValue(key, out var value)) return CloneDynValueForContext(context, value);
		return DynValue.Nil;
	}
}
