/*
 * Connects Lua-facing scene objects to their Godot nodes. It covers humanoid properties and
 * methods, moving objects, tools, draggers, vehicle seats and driving, teleport and respawn, asset
 * placeholders, destroy and clone, and health. Script names are first normalised by
 * RobloxPropertyName and stored in the object's Values; the change is then forwarded to the Godot
 * node when it has a matching vm_* or gameplay method, or emulated here otherwise. Positions cross
 * the boundary in studs and are multiplied by StudScale on the way into Godot and divided by it on
 * the way out. Vehicle driving shares _seatedVehicleSeat and the four key flags: key handling
 * writes Throttle and Steer onto the seat, and ApplyVehicleControls later reads them back to move
 * the vehicle.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Variant = Godot.Variant;

public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// Known names are matched in lowercase and given their full mixed case, so "walkspeed" becomes
    /// "WalkSpeed" and "rotationalvelocity" maps to "RotVelocity". Any other name only has its
    /// first character upper-cased, so "maxspeed" becomes "Maxspeed" and "Name" stays as is. An
    /// empty string is returned unchanged.
    /// </summary>
    private static string RobloxPropertyName(string propertyName)
    {
        return propertyName.ToLowerInvariant() switch
        {
            "cframe" => "CFrame",
            "coordinateframe" => "CoordinateFrame",
            "cameratype" => "CameraType",
            "teamcolor" => "TeamColor",
            "onserverinvoke" => "OnServerInvoke",
            "onclientinvoke" => "OnClientInvoke",
            "oninvoke" => "OnInvoke",
            "cancollide" => "CanCollide",
            "brickcolor" => "BrickColor",
            "maxhealth" => "MaxHealth",
            "walkspeed" => "WalkSpeed",
            "jumppower" => "JumpPower",
            "jumpheight" => "JumpHeight",
            "rotvelocity" or "rotationalvelocity" => "RotVelocity",
            "angularvelocity" => "AngularVelocity",
            "maxforce" => "MaxForce",
            "maxtorque" => "MaxTorque",
            "walktopoint" => "WalkToPoint",
            "walktopart" => "WalkToPart",
            "platformstand" => "PlatformStand",
            "targetfilter" => "TargetFilter",
            "moveto" => "MoveTo",
            "changestate" => "ChangeState",
            "setstateenabled" => "SetStateEnabled",
            "loadanimation" => "LoadAnimation",
            "getstate" => "GetState",
            _ => propertyName.Length == 0 ? propertyName : char.ToUpperInvariant(propertyName[0]) + propertyName[1..]
        };
    }

    /// <summary>
    /// The value is stored under the canonical name for any class. Movement and node forwarding
    /// happen only for objects whose class is Humanoid. WalkToPoint and WalkToPart are matched
    /// against the raw key, not the canonical one.
    /// </summary>
    private void SetHumanoidMember(RbxObject obj, string key, DynValue value)
    {
        var canonical = RobloxPropertyName(key);
        StoreValue(obj, canonical, value);
        if (!obj.ClassName.Equals("Humanoid", StringComparison.OrdinalIgnoreCase))
            return;

        if (key.Equals("WalkToPoint", StringComparison.OrdinalIgnoreCase) || key.Equals("walktopoint", StringComparison.OrdinalIgnoreCase))
        {
            MoveHumanoidTo(obj, VectorFromDyn(value));
        }
        else if (key.Equals("WalkToPart", StringComparison.OrdinalIgnoreCase) || key.Equals("walktopart", StringComparison.OrdinalIgnoreCase))
        {
            var part = ObjectFromDyn(value);
            // The part's Godot position is divided back into studs because MoveHumanoidTo
            // multiplies by StudScale again. A part with no Node3D is ignored.
            if (part?.Node is Node3D node)
                MoveHumanoidTo(obj, node.GlobalPosition / StudScale);
        }
        else if (obj.Node != null && obj.Node.HasMethod("vm_set_humanoid_property"))
        {
            // The converted value is scaled for speed and jump properties. For example, WalkSpeed
            // 16 reaches the node as 16 × StudScale.
            obj.Node.Call("vm_set_humanoid_property", canonical, VariantFromDynForHumanoid(canonical, value));
        }
    }

    /// <summary>
    /// MoveTo, EquipTool and UnequipTools are always handled here, whatever the node supports.
    /// Every other method goes to the node's vm_call_humanoid_method when present, and only without
    /// it do the GetState and LoadAnimation fallbacks apply. Unknown methods return true.
    /// </summary>
    private DynValue CallHumanoidMethod(ScriptContext context, RbxObject obj, string methodName, CallbackArguments args)
    {
        var canonical = RobloxPropertyName(methodName);
        if (canonical.Equals("MoveTo", StringComparison.OrdinalIgnoreCase))
        {
            MoveHumanoidTo(obj, VectorFromDyn(Arg(args, 0)));
            return DynValue.True;
        }
        if (canonical.Equals("EquipTool", StringComparison.OrdinalIgnoreCase))
        {
            EquipTool(obj, ObjectArg(args, 0));
            return DynValue.Nil;
        }
        if (canonical.Equals("UnequipTools", StringComparison.OrdinalIgnoreCase))
        {
            UnequipTools(obj);
            return DynValue.Nil;
        }
        if (obj.Node != null && obj.Node.HasMethod("vm_call_humanoid_method"))
        {
            var callArgs = new Godot.Collections.Array();
            for (var i = 0; i < args.Count; i++)
                callArgs.Add(VariantFromDyn(Arg(args, i)));
            var result = obj.Node.Call("vm_call_humanoid_method", canonical, callArgs);
            return DynValueFromGodotResult(context, result);
        }
        if (canonical.Equals("GetState", StringComparison.OrdinalIgnoreCase))
            return DynValue.NewString(obj.Values.TryGetValue("Sit", out var sit) && sit.CastToBool() ? "Seated" : "Running");
        if (canonical.Equals("LoadAnimation", StringComparison.OrdinalIgnoreCase))
        {
            // LoadAnimation returns a fresh stub AnimationTrack, not attached to any parent, whose
            // IsPlaying starts false.
            var track = NewObject("AnimationTrack", "AnimationTrack");
            track.Values["IsPlaying"] = DynValue.False;
            return WrapObject(context, track);
        }
        return DynValue.True;
    }

    /// <summary>
    /// The node's own MoveTo is preferred and gets the position in Godot units. Without that method
    /// the humanoid's parent, normally the character model, is teleported instead. A parentless
    /// humanoid without the method does not move.
    /// </summary>
    private void MoveHumanoidTo(RbxObject humanoid, Vector3 robloxPosition)
    {
        if (humanoid.Node != null && humanoid.Node.HasMethod("vm_call_humanoid_method"))
        {
            var args = new Godot.Collections.Array { robloxPosition * StudScale };
            humanoid.Node.Call("vm_call_humanoid_method", "MoveTo", args);
        }
        else if (humanoid.Parent != null)
        {
            MoveObjectTo(humanoid.Parent, robloxPosition);
        }
    }

    /// <summary>
    /// A Node3D is moved directly. Otherwise an anchor child is tried, and as a last resort every
    /// Node3D descendant is placed at the same point.
    /// </summary>
    private void MoveObjectTo(RbxObject obj, Vector3 robloxPosition)
    {
        var godotPosition = robloxPosition * StudScale;
        if (obj.Node is Node3D node3d)
        {
            node3d.GlobalPosition = godotPosition;
            return;
        }

        // Anchors are tried in this order, and the first one found wins even if it has no Node3D.
        var anchor = FindChild(obj, "HumanoidRootPart") ?? FindChild(obj, "Torso") ?? FindChild(obj, "PrimaryPart");
        if (anchor?.Node is Node3D anchorNode)
        {
            anchorNode.GlobalPosition = godotPosition;
            return;
        }

        foreach (var descendant in Descendants(obj))
        {
            if (descendant.Node is Node3D descendantNode)
                descendantNode.GlobalPosition = godotPosition;
        }
    }

    /// <summary>
    /// Nothing happens without a tool or a local player. Both the Equipped and Selected events
    /// receive the mouse object.
    /// </summary>
    private void EquipTool(RbxObject humanoid, RbxObject tool)
    {
        if (tool == null || _localPlayer == null)
            return;
        var character = humanoid.Parent ?? ResolvePath("game.Players.LocalPlayer.Character", "Model");
        SetParent(tool, character, true);
        FireEvent(GetEvent(tool, "Equipped"), WrapObjectForEvent(_mouse));
        FireEvent(GetEvent(tool, "Selected"), WrapObjectForEvent(_mouse));
        LogInteraction("equip-tool", tool, character);
    }

    private void UnequipTools(RbxObject humanoid)
    {
        if (_localPlayer == null)
            return;
        var character = humanoid.Parent ?? ResolvePath("game.Players.LocalPlayer.Character", "Model");
        var backpack = ResolvePath("game.Players.LocalPlayer.Backpack", "Backpack");
        // The list is snapshotted with ToArray because SetParent removes each tool from
        // character.Children during the loop.
        foreach (var tool in character.Children.Where(child => child.ClassName.Equals("Tool", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            SetParent(tool, backpack, true);
            FireEvent(GetEvent(tool, "Unequipped"));
            FireEvent(GetEvent(tool, "Deselected"));
            LogInteraction("unequip-tool", tool, backpack);
        }
    }

    /// <summary>
    /// Method names are compared in lowercase. MouseDown with a target stores it as a negated Id
    /// number together with the drag offset. With no target it only logs and leaves any earlier
    /// Target in place. MouseMove moves the target only while Target still resolves to an object.
    /// </summary>
    private DynValue HandleDraggerMethod(RbxObject dragger, string methodName, CallbackArguments args)
    {
        var action = methodName.ToLowerInvariant();
        if (action == "mousedown")
        {
            var target = ObjectArg(args, 0);
            if (target != null)
            {
                dragger.Values["Target"] = DynValue.NewNumber(-target.Id);
                dragger.Values["DragOffset"] = MakeStoredVector3(VectorFromDyn(Arg(args, 1)));
            }
            LogInteraction("dragger-down", target ?? dragger, null);
            return DynValue.Nil;
        }
        if (action == "mouseup")
        {
            dragger.Values["Target"] = DynValue.Nil;
            LogInteraction("dragger-up", dragger, null);
            return DynValue.Nil;
        }
        if (action == "mousemove" && dragger.Values.TryGetValue("Target", out var current) && ObjectFromDyn(current) is { } draggedTarget)
        {
            MoveDraggedTarget(dragger, draggedTarget);
            // LastDrag is recorded both as a stored value and in an existing child value object of
            // that name.
            draggedTarget.Values["LastDrag"] = DynValue.NewNumber(_clock);
            SetValueChild(draggedTarget, "LastDrag", DynValue.NewNumber(_clock));
        }
        return DynValue.Nil;
    }

    /// <summary>
    /// Every Dragger among all known objects is checked, and any with a live Target is pulled along
    /// to the mouse. The collection is snapshotted first.
    /// </summary>
    private void UpdateActiveDraggers()
    {
        foreach (var dragger in _objectsById.Values.Where(obj => obj.ClassName.Equals("Dragger", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            if (dragger.Values.TryGetValue("Target", out var value) && ObjectFromDyn(value) is { } target)
                MoveDraggedTarget(dragger, target);
        }
    }

    private void MoveDraggedTarget(RbxObject dragger, RbxObject target)
    {
        // Destroyed targets keep their Target link but are no longer moved.
        if (target.Destroyed)
            return;
        // The grabbed point stays under the mouse, so the part sits at the mouse less the offset.
        var position = MouseDragPosition(target) - DragOffset(dragger);
        MoveObjectTo(target, position);
        SetValueChild(target, "LastDrag", DynValue.NewNumber(_clock));
    }

    private Vector3 DragOffset(RbxObject dragger)
    {
        return dragger.Values.TryGetValue("DragOffset", out var offset) ? VectorFromDyn(offset) : Vector3.Zero;
    }

    /// <summary>
    /// The mouse ray is intersected with a horizontal plane at the target's current Godot height.
    /// Example: origin Y 10, direction Y -0.5 and plane Y 0 give distance 20, so the point is
    /// origin + direction × 20, converted to studs. Nearly horizontal rays, hits behind the camera
    /// and hits 5000 units or more away fall back to MouseHitTransform. Without a camera the
    /// target's current position is used, or zero if it has no Node3D.
    /// </summary>
    private Vector3 MouseDragPosition(RbxObject target)
    {
        var camera = GetViewport().GetCamera3D();
        if (camera == null)
            return target.Node is Node3D node3d ? node3d.GlobalPosition / StudScale : Vector3.Zero;
        var mouse = GetViewport().GetMousePosition();
        var origin = camera.ProjectRayOrigin(mouse);
        var direction = camera.ProjectRayNormal(mouse);
        var planeY = target.Node is Node3D node ? node.GlobalPosition.Y : origin.Y;
        if (Mathf.Abs(direction.Y) > 0.0001f)
        {
            var distance = (planeY - origin.Y) / direction.Y;
            if (distance > 0 && distance < 5000)
                return (origin + direction * distance) / StudScale;
        }
        return MouseHitTransform().Origin;
    }

    /// <summary>
    /// A child value object is never created here, so a missing child is silently skipped.
    /// </summary>
    private static void SetValueChild(RbxObject obj, string childName, DynValue value)
    {
        var child = FindChild(obj, childName);
        if (child != null)
            child.Values["Value"] = value;
    }

    /// <summary>
    /// Only W, A, S and D are handled. A press sets a flag and a release clears it, and any other
    /// key returns before the seat is touched.
    /// </summary>
    private void HandleVehicleKey(InputEventKey keyEvent)
    {
        var pressed = keyEvent.Pressed;
        switch (keyEvent.Keycode)
        {
            case Key.W: _vehicleForward = pressed; break;
            case Key.S: _vehicleBack = pressed; break;
            case Key.A: _vehicleLeft = pressed; break;
            case Key.D: _vehicleRight = pressed; break;
            default: return;
        }
        UpdateSeatedVehicleInput();
    }

    private void UpdateSeatedVehicleInput()
    {
        if (_seatedVehicleSeat == null || _seatedVehicleSeat.Destroyed)
            return;
        // Opposite keys cancel out: holding W and S gives throttle 0, while holding W and D gives
        // throttle 1 and steer 1.
        var throttle = (_vehicleForward ? 1 : 0) + (_vehicleBack ? -1 : 0);
        var steer = (_vehicleRight ? 1 : 0) + (_vehicleLeft ? -1 : 0);
        _seatedVehicleSeat.Values["Throttle"] = DynValue.NewNumber(throttle);
        _seatedVehicleSeat.Values["Steer"] = DynValue.NewNumber(steer);
        // Changed fires for both properties on every update, even when the numbers are unchanged.
        FireChanged(_seatedVehicleSeat, "Throttle");
        FireChanged(_seatedVehicleSeat, "Steer");
    }

    /// <summary>
    /// The seat is recorded before UpdateSeatedVehicleInput runs, so keys already held apply at
    /// once. An existing SeatWeld is reused and relinked from the seat as Part0 to the torso as
    /// Part1. Occupant and Sit are set so that scripts and the GetState fallback see the player as
    /// seated.
    /// </summary>
    private void EnterSeat(RbxObject seat)
    {
        if (_localPlayer == null)
            return;
        var humanoid = ResolvePath("game.Players.LocalPlayer.Character.Humanoid", "Humanoid");
        var torso = ResolvePath("game.Players.LocalPlayer.Character.Torso", "Part");
        _seatedVehicleSeat = seat;
        var weld = FindChild(seat, "SeatWeld") ?? NewObject("SeatWeld", "Weld");
        weld.Values["Part0"] = DynValue.NewNumber(-seat.Id);
        weld.Values["Part1"] = DynValue.NewNumber(-torso.Id);
        SetParent(weld, seat, true);
        seat.Values["Occupant"] = DynValue.NewNumber(-humanoid.Id);
        humanoid.Values["Sit"] = DynValue.True;
        FireChanged(seat, "Occupant");
        FireChanged(humanoid, "Sit");
        UpdateSeatedVehicleInput();
        LogInteraction("seat-enter", seat, _localPlayer);
    }

    /// <summary>
    /// Input is reapplied only when the given object is the seat currently occupied.
    /// </summary>
    private void RefreshVehicleState(RbxObject obj)
    {
        if (ReferenceEquals(obj, _seatedVehicleSeat))
            UpdateSeatedVehicleInput();
    }

    /// <summary>
    /// The numbers are read from the seat's stored values, so a script that writes Throttle or
    /// Steer drives the car too. Values below 0.001 are treated as idle. MaxSpeed defaults to 36
    /// with a floor of 4, and TurnSpeed to 1.6 with a floor of 0.4. Example: throttle 1, MaxSpeed
    /// 36 and delta 0.5 move every node 18 × StudScale along the seat's forward axis.
    /// </summary>
    private void ApplyVehicleControls(float delta)
    {
        if (_seatedVehicleSeat == null || _seatedVehicleSeat.Destroyed)
            return;
        var throttle = GetStoredNumber(_seatedVehicleSeat, "Throttle", 0);
        var steer = GetStoredNumber(_seatedVehicleSeat, "Steer", 0);
        if (Mathf.Abs(throttle) < 0.001f && Mathf.Abs(steer) < 0.001f)
            return;
        var root = VehicleRootForSeat(_seatedVehicleSeat);
        var nodes = VehicleNodes(root).ToArray();
        if (nodes.Length == 0)
            return;
        // The seat's own node is the pivot when it is part of the vehicle; otherwise the first
        // node collected is used.
        var moveNode = nodes.FirstOrDefault(node => ReferenceEquals(node, _seatedVehicleSeat.Node)) ?? nodes[0];
        var maxSpeed = Mathf.Max(4.0f, GetStoredNumber(_seatedVehicleSeat, "MaxSpeed", 36));
        var turnSpeed = Mathf.Max(0.4f, GetStoredNumber(_seatedVehicleSeat, "TurnSpeed", 1.6));
        // Positive steer (D) gives a negative yaw about Up, which turns clockwise seen from above.
        // The rotation happens before translation, so the movement uses the new heading.
        var yawDelta = -steer * turnSpeed * delta;
        if (Mathf.Abs(yawDelta) > 0.0001f)
            RotateVehicleNodes(nodes, moveNode.GlobalPosition, yawDelta);
        // Godot's forward is -Z of the basis.
        var forward = -moveNode.GlobalTransform.Basis.Z.Normalized();
        var movement = forward * throttle * maxSpeed * StudScale * delta;
        foreach (var node in nodes)
            node.GlobalPosition += movement;
    }

    /// <summary>
    /// The walk climbs parents and stops below the workspace, below a container named Cars or
    /// Trucks, or at the top of the tree. For Workspace.Cars.Jeep.Body.Seat it returns Jeep.
    /// </summary>
    private RbxObject VehicleRootForSeat(RbxObject seat)
    {
        var current = seat;
        while (current.Parent != null && !ReferenceEquals(current.Parent, _workspace)
            && !current.Parent.Name.Equals("Cars", StringComparison.OrdinalIgnoreCase)
            && !current.Parent.Name.Equals("Trucks", StringComparison.OrdinalIgnoreCase))
            current = current.Parent;
        return current;
    }

    /// <summary>
    /// The HashSet makes sure a Node3D reached through more than one object is yielded, and
    /// therefore moved, only once.
    /// </summary>
    private static IEnumerable<Node3D> VehicleNodes(RbxObject root)
    {
        var seen = new HashSet<Node3D>();
        if (root.Node is Node3D rootNode && seen.Add(rootNode))
            yield return rootNode;
        foreach (var child in Descendants(root))
        {
            if (child.Node is Node3D node && seen.Add(node))
                yield return node;
        }
    }

    /// <summary>
    /// Positions and orientations are both rotated around the pivot, so the whole vehicle turns as
    /// one rigid body.
    /// </summary>
    private static void RotateVehicleNodes(IEnumerable<Node3D> nodes, Vector3 origin, float yaw)
    {
        var rotation = new Basis(Vector3.Up, yaw);
        foreach (var node in nodes)
        {
            node.GlobalPosition = origin + rotation * (node.GlobalPosition - origin);
            node.GlobalBasis = rotation * node.GlobalBasis;
        }
    }

    /// <summary>
    /// The first Player among the arguments is the one teleported. The first argument is always
    /// recorded as the place id. Only the local player, or a call with no player at all, triggers a
    /// respawn; other players are only recorded.
    /// </summary>
    private DynValue HandleTeleport(ScriptContext context, RbxObject service, CallbackArguments args)
    {
        RbxObject player = null;
        for (var i = 0; i < args.Count; i++)
        {
            var obj = ObjectArg(args, i);
            if (obj != null && obj.ClassName.Equals("Player", StringComparison.OrdinalIgnoreCase))
            {
                player = obj;
                break;
            }
        }
        service.Values["LastTeleportPlaceId"] = Arg(args, 0);
        service.Values["LastTeleportAt"] = DynValue.NewNumber(_clock);
        if (player == null || ReferenceEquals(player, _localPlayer))
            RespawnLocalPlayer();
        return DynValue.True;
    }

    /// <summary>
    /// A placeholder info table is built: a numeric id 123 gives the Name "Asset 123", the price is
    /// 0 and the asset is not for sale.
    /// </summary>
    private DynValue MakeProductInfo(ScriptContext context, DynValue assetId)
    {
        var table = new Table(context.Engine);
        table.Set("AssetId", assetId);
        table.Set("Name", DynValue.NewString(assetId.Type == DataType.Number ? $"Asset {assetId.Number:0}" : "Asset"));
        table.Set("Description", DynValue.NewString(""));
        table.Set("PriceInRobux", DynValue.NewNumber(0));
        table.Set("IsForSale", DynValue.False);
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// The id is formatted with the invariant culture, so 12345 gives the model name "Asset_12345";
    /// a non-number is cast to a string.
    /// </summary>
    private RbxObject MakeAssetPlaceholder(DynValue assetId)
    {
        var id = assetId.Type == DataType.Number ? assetId.Number.ToString("0", CultureInfo.InvariantCulture) : assetId.CastToString();
        return NewObject($"Asset_{id}", "Model");
    }

    /// <summary>
    /// WalkSpeed and JumpPower go through SetHumanoidMember, so they are stored and also forwarded
    /// to the node before the node's own respawn runs. CharacterAdded receives the character as a
    /// negated Id reference.
    /// </summary>
    private void RespawnLocalPlayer()
    {
        var character = ResolvePath("game.Players.LocalPlayer.Character", "Model");
        var humanoid = ResolvePath("game.Players.LocalPlayer.Character.Humanoid", "Humanoid");
        SetHumanoidMember(humanoid, "WalkSpeed", DynValue.NewNumber(16));
        SetHumanoidMember(humanoid, "JumpPower", DynValue.NewNumber(50));
        SetHealth(humanoid, 100);
        if (character.Node != null && character.Node.HasMethod("respawn"))
            character.Node.Call("respawn");
        FireEvent(GetEvent(_localPlayer, "CharacterAdded"), DynValue.NewNumber(-character.Id));
        FireChanged(_localPlayer, "Character");
        RefreshTeamsBoard();
    }

    /// <summary>
    /// The node and each of its ancestors are compared with the character's node. If the character
    /// has no node, the result is always false.
    /// </summary>
    private bool IsLocalCharacterNode(Node node)
    {
        var character = ResolvePath("game.Players.LocalPlayer.Character", "Model");
        Node current = node;
        while (current != null)
        {
            if (ReferenceEquals(current, character.Node))
                return true;
            current = current.GetParent();
        }
        return false;
    }

    /// <summary>
    /// Booleans, numbers, strings and vectors are converted. Anything else, nil included, becomes a
    /// default Nil variant.
    /// </summary>
    private static Variant VariantFromDyn(DynValue value)
    {
        if (value.Type == DataType.Boolean)
            return value.Boolean;
        if (value.Type == DataType.Number)
            return value.Number;
        if (value.Type == DataType.String)
            return value.String;
        if (IsVector(value))
            return VectorFromDyn(value);
        return default;
    }

    /// <summary>
    /// WalkSpeed is converted from studs to Godot units. JumpPower and JumpHeight are multiplied by
    /// 0.21, so 50 becomes 10.5. Other names, and any non-number value, use the plain conversion.
    /// </summary>
    private static Variant VariantFromDynForHumanoid(string propertyName, DynValue value)
    {
        if (value.Type == DataType.Number)
        {
            if (propertyName.Equals("WalkSpeed", StringComparison.OrdinalIgnoreCase))
                return value.Number * StudScale;
            if (propertyName.Equals("JumpPower", StringComparison.OrdinalIgnoreCase) || propertyName.Equals("JumpHeight", StringComparison.OrdinalIgnoreCase))
                return value.Number * 0.21;
        }
        return VariantFromDyn(value);
    }

    /// <summary>
    /// Vector3 results are divided back into studs. Types outside this list come back to Lua as
    /// nil.
    /// </summary>
    private DynValue DynValueFromGodotResult(ScriptContext context, Variant result)
    {
        return result.VariantType switch
        {
            Variant.Type.Bool => DynValue.NewBoolean(result.AsBool()),
            Variant.Type.Int => DynValue.NewNumber(result.AsInt64()),
            Variant.Type.Float => DynValue.NewNumber(result.AsDouble()),
            Variant.Type.String => DynValue.NewString(result.AsString()),
            Variant.Type.Vector3 => MakeVector(context, result.AsVector3() / StudScale),
            Variant.Type.Nil => DynValue.Nil,
            _ => DynValue.Nil
        };
    }

    /// <summary>
    /// The whole scene tree is scanned on each call. Any node whose roblox_text_path metadata, once
    /// canonicalised, equals the object's path, ignoring case, has its subtree relabelled.
    /// </summary>
    private void SetTextOnGodotLabels(RbxObject obj, string text)
    {
        foreach (var node in DescendantNodes(GetTree().Root))
        {
            var path = node.HasMeta("roblox_text_path") ? CanonicalPath(node.GetMeta("roblox_text_path").AsString()) : "";
            if (path != "" && path.Equals(obj.Path, StringComparison.OrdinalIgnoreCase))
                SetTextRecursive(node, text);
        }
    }

    /// <summary>
    /// Every Label3D and Label in the subtree gets the same text, including nested ones.
    /// </summary>
    private static void SetTextRecursive(Node node, string text)
    {
        if (node is Label3D label3D)
            label3D.Text = text;
        else if (node is Label label)
            label.Text = text;
        foreach (var child in node.GetChildren())
            SetTextRecursive(child, text);
    }

    /// <summary>
    /// Negative delays are clamped to zero, and a null target schedules nothing.
    /// </summary>
    private void ScheduleDestroy(RbxObject target, double seconds)
    {
        if (target == null)
            return;
        _timedActions.Add(new TimedAction { WakeAt = _clock + Math.Max(0, seconds), Action = () => DestroyObject(target) });
    }

    /// <summary>
    /// Children are destroyed first, depth first, from a snapshot, because each one removes itself
    /// from this list. All handlers are disconnected, and any actuator that drives or targets the
    /// object is dropped. The node is freed only if it is still a valid instance.
    /// </summary>
    private void DestroyObject(RbxObject obj)
    {
        foreach (var child in obj.Children.ToArray())
            DestroyObject(child);
        obj.Destroyed = true;
        foreach (var ev in obj.Events.Values)
        {
            foreach (var handler in ev.Handlers)
                handler.Connected = false;
            ev.Handlers.Clear();
        }
        obj.Parent?.Children.Remove(obj);
        obj.Parent = null;
        _actuators.RemoveAll(item => ReferenceEquals(item.Object, obj) || ReferenceEquals(item.Target, obj));
        if (obj.Node != null && GodotObject.IsInstanceValid(obj.Node))
            obj.Node.QueueFree();
        obj.Node = null;
    }

    /// <summary>
    /// Stored values are copied entry by entry, so the clone holds the same DynValue instances,
    /// tables included. The node is duplicated, and children are cloned recursively and attached to
    /// the clone.
    /// </summary>
    private RbxObject CloneObject(RbxObject source)
    {
        var clone = NewObject(source.Name, source.ClassName);
        clone.ScriptKind = source.ScriptKind;
        clone.ScriptSourcePath = source.ScriptSourcePath;
        clone.ScriptPlan = source.ScriptPlan;
        clone.OriginalScriptPath = source.OriginalScriptPath;
        foreach (var pair in source.Values)
            clone.Values[pair.Key] = pair.Value;
        if (source.Node != null)
            clone.Node = source.Node.Duplicate();
        foreach (var child in source.Children)
            SetParent(CloneObject(child), clone, false);
        return clone;
    }

    /// <summary>
    /// The node's take_damage method is preferred. Without it, health is lowered through SetHealth,
    /// for example from 100 to 70 for 30 damage.
    /// </summary>
    private void TakeDamage(RbxObject obj, double damage)
    {
        if (obj.Node != null && obj.Node.HasMethod("take_damage"))
            obj.Node.Call("take_damage", damage);
        else
            SetHealth(obj, GetHealth(obj) - damage);
    }

    /// <summary>
    /// An int or float health property on the node wins. Otherwise the stored Health number is
    /// used, and 100 if neither exists.
    /// </summary>
    private double GetHealth(RbxObject obj)
    {
        if (obj.Node != null)
        {
            var value = obj.Node.Get("health");
            if (value.VariantType == Variant.Type.Int || value.VariantType == Variant.Type.Float)
                return value.AsDouble();
        }
        return obj.Values.TryGetValue("Health", out var hp) && hp.Type == DataType.Number ? hp.Number : 100;
    }
}
