/*
 * Runs the dialog and interaction side of the Lua VM. It delivers a pending job choice to a
 * LoadPlayer remote, drives the on-screen dialog panel, and adds chat bubbles, mouse rays and
 * tween callbacks. It also supplies default property values and moves Lua values in and out of
 * each object's `Values` store. Objects cross into Lua events and ObjectValue storage as negative
 * ids (`-obj.Id`). Writes go through `StoreValue`, which fires `Changed`. Reads go through the
 * `GetStored*` helpers or the `*ForContext` methods, which rebuild tables in the reading context's
 * engine. Storage copies are made by `CloneDynValueForStorage`.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public partial class ZoetropeLuaVM
{
    /// <summary>
    /// Polled repeatedly and rate-limited by `_clock` to one attempt every 0.1 seconds. The counter
    /// rises before the check, so it gives up on the 121st failed attempt, about 12 seconds of
    /// clock time.
    /// </summary>
    void TryDeliverPendingPizzaLoadPlayer() {
        if (!_pendingPizzaLoadPlayer || _localPlayer == null || _clock < _nextPizzaLoadPlayerAttemptAt) return;
        _pendingPizzaLoadPlayerAttempts++;
        _nextPizzaLoadPlayerAttemptAt = _clock + 0.1;
        var remote = ExistingObjectByPath("game.Workspace.LeaderboardService.LoadPlayer");
        // Delivery waits until the remote exists and has at least one `OnServerEvent` handler;
        // until then the request stays pending.
        if (remote == null || !remote.Events.TryGetValue("OnServerEvent", out var ev) || ev.Handlers.Count == 0) {
            if (_pendingPizzaLoadPlayerAttempts > 120) {
                _pendingPizzaLoadPlayer = false;
                RecordResult("Zoetrope.PizzaJobChooser", "", "loadplayer-missed", "LoadPlayer remote never became connected; local job state remained active.");
                RequestReportWrite();
            }
            return;
        }
        // The flag is cleared before firing, so this request is delivered at most once.
        _pendingPizzaLoadPlayer = false;
        // The player goes out as a negative id, the same encoding `WrapObjectForEvent` and
        // ObjectValue storage use.
        FireEvent(ev, DynValue.NewNumber(-_localPlayer.Id), DynValue.NewBoolean(_pendingPizzaLoadPlayerAtHome));
        ScheduleTeleport(_pendingPizzaSpawn, 0.1);
        ScheduleTeleport(_pendingPizzaSpawn, 0.5);
        RecordResult("Zoetrope.PizzaJobChooser", "", "loadplayer-fired", "Delivered the selected job through Workspace.LeaderboardService.LoadPlayer.");
        RequestReportWrite();
    }

    /// <summary>
    /// `ToArray` snapshots the matches first. Every GUI named ChooseJob under PlayerGui, in any
    /// letter case, is made invisible but kept in the tree.
    /// </summary>
    void HideLegacyChooseJobGuis() {
        if (_playerGui == null) return;
        foreach (var obj in SelfAndDescendants(_playerGui).Where(obj => obj.Name.Equals("ChooseJob", StringComparison.OrdinalIgnoreCase)).ToArray())
            ForceGuiVisible(obj, false);
    }

    /// <summary>
    /// The snapshot matters here: destroying objects would otherwise change the descendant lists
    /// while they are being enumerated.
    /// </summary>
    void DestroyLegacyChooseJobGuis() {
        if (_playerGui == null) return;
        foreach (var obj in SelfAndDescendants(_playerGui).Where(obj => obj.Name.Equals("ChooseJob", StringComparison.OrdinalIgnoreCase)).ToArray())
            DestroyObject(obj);
    }

    /// <summary>
    /// Can be called repeatedly. It rebuilds the panel only when it is missing or Godot has freed
    /// it. `EnsureUiRoot` still runs on every call. The panel starts hidden, and its `Stop` mouse
    /// filter keeps clicks from reaching the controls underneath.
    /// </summary>
    void EnsureDialogPanel() {
        var root = EnsureUiRoot();
        if (_dialogPanel != null && GodotObject.IsInstanceValid(_dialogPanel)) return;
        _dialogPanel = new Panel { Name = "ZoetropeDialogPanel", MouseFilter = Control.MouseFilterEnum.Stop, ZIndex = 950, Visible = false };
        _dialogPanel.AddThemeStyleboxOverride("panel", MakeStyleBox(new Color(0.025f, 0.028f, 0.032f, 1f), new Color(1f, 0.48f, 0.12f, 1f), 0.9f));
        root.AddChild(_dialogPanel);
        _dialogPrompt = new Label { Name = "Prompt", ClipText = true, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        _dialogPrompt.AddThemeColorOverride("font_color", new Color(0.96f, 0.94f, 0.9f, 1f));
        _dialogPanel.AddChild(_dialogPrompt);
        _dialogChoices = new VBoxContainer { Name = "Choices", MouseFilter = Control.MouseFilterEnum.Pass };
        _dialogPanel.AddChild(_dialogChoices);
    }

    /// <summary>
    /// Does nothing without a local player, so the panel then stays open. Otherwise it fires
    /// `DialogChoiceSelected` with player and choice ids, logs the choice, hides the panel and
    /// clears `_activeDialog`.
    /// </summary>
    void FireDialogChoice(RbxObject dialog, RbxObject choice) {
        if (_localPlayer == null) return;
        FireEvent(GetEvent(dialog, "DialogChoiceSelected"), DynValue.NewNumber(-_localPlayer.Id), DynValue.NewNumber(-choice.Id));
        LogInteraction("dialog-choice", dialog, choice);
        if (_dialogPanel != null && GodotObject.IsInstanceValid(_dialogPanel)) _dialogPanel.Visible = false;
        _activeDialog = null;
    }

    /// <summary>
    /// A selector that parses as a 1-based index wins first: with three choices, "2" picks the
    /// second. "0" or "4" fall through to matching the choice's name or its stored UserDialog text,
    /// ignoring case.
    /// </summary>
    RbxObject DialogChoiceBySelector(RbxObject dialog, string selector) {
        var choices = DialogChoices(dialog).ToArray();
        if (choices.Length == 0) return null;
        if (int.TryParse(selector, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) && index >= 1 && index <= choices.Length) return choices[index - 1];
        return choices.FirstOrDefault(choice =>
            choice.Name.Equals(selector, StringComparison.OrdinalIgnoreCase)
            || GetStoredString(choice, "UserDialog").Equals(selector, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A child counts as a choice by class name or by a "DialogChoice" name prefix. Order follows
    /// `Children`.
    /// </summary>
    static IEnumerable<RbxObject> DialogChoices(RbxObject dialog) {
        return dialog.Children.Where(child =>
            child.ClassName.Equals("DialogChoice", StringComparison.OrdinalIgnoreCase)
            || child.Name.StartsWith("DialogChoice", StringComparison.OrdinalIgnoreCase));
    }

    DynValue WrapObjectForEvent(RbxObject obj) {
        return obj == null ? DynValue.Nil : DynValue.NewNumber(-obj.Id);
    }

    /// <summary>
    /// The local player's character is resolved by path; other players use their stored Character
    /// value. A missing character or a missing 3D root gives a distance of 0.
    /// </summary>
    double DistanceFromCharacter(RbxObject player, Vector3 robloxPoint) {
        RbxObject character = (player == _localPlayer)
            ? ResolvePath("game.Players.LocalPlayer.Character", "Model")
            : player.Values.TryGetValue("Character", out var characterValue) ? ObjectFromDyn(characterValue) : null;
        if (character == null) return 0;
        // Root preference is HumanoidRootPart, then Torso, then the first child that has a 3D
        // node.
        var root = FindChild(character, "HumanoidRootPart") ?? FindChild(character, "Torso")
            ?? character.Children.FirstOrDefault(child => child.Node is Node3D);
        if (!(root?.Node is Node3D node)) return 0;
        // Dividing by `StudScale` converts the Godot position into the same units as
        // `robloxPoint`.
        Vector3 actual = node.GlobalPosition / StudScale;
        return (actual - robloxPoint).Length();
    }

    /// <summary>
    /// Without a camera, the ray has origin zero and Godot's forward direction (0, 0, -1). Both
    /// capitalised and lowercase keys hold the same vectors.
    /// </summary>
    DynValue MakeMouseRay(ScriptContext context) {
        var table = new Table(context.Engine);
        var camera = GetViewport().GetCamera3D();
        if (camera == null) {
            table.Set("Origin", MakeVector(context, Vector3.Zero));
            table.Set("Direction", MakeVector(context, Vector3.Forward));
            table.Set("origin", table.Get("Origin"));
            table.Set("direction", table.Get("Direction"));
            return DynValue.NewTable(table);
        }
        var mouse = GetViewport().GetMousePosition();
        // Only the origin is scaled by `StudScale`; the direction is a unit normal and stays
        // unscaled.
        Vector3 origin = camera.ProjectRayOrigin(mouse) / StudScale;
        Vector3 normal = camera.ProjectRayNormal(mouse);
        table.Set("Origin", MakeVector(context, origin));
        table.Set("Direction", MakeVector(context, normal));
        table.Set("origin", table.Get("Origin"));
        table.Set("direction", table.Get("Direction"));
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// Keeps the most recent 200 entries; the 201st add drops the oldest from the front.
    /// </summary>
    void LogInteraction(string kind, RbxObject primary, RbxObject secondary) {
        _interactionLog.Add(new Godot.Collections.Dictionary {
            ["time"] = _clock,
            ["kind"] = kind,
            ["primaryPath"] = primary?.Path ?? "",
            ["primaryName"] = primary?.Name ?? "",
            ["secondaryPath"] = secondary?.Path ?? "",
            ["secondaryName"] = secondary?.Name ?? ""
        });
        while (_interactionLog.Count > 200) _interactionLog.RemoveAt(0);
    }

    /// <summary>
    /// Shows nothing when the target has no 3D node. The bubble sits 1.35 units above that node.
    /// </summary>
    void ShowChatBubble(RbxObject target, string message) {
        var node = ChatTargetNode(target);
        if (node == null) return;
        var bubble = new Label3D { Name = "ZoetropeChatBubble", Text = TruncateChatMessage(message), Position = new Vector3(0, 1.35f, 0) };
        bubble.Set("billboard", (int)BaseMaterial3D.BillboardModeEnum.Enabled);
        bubble.Set("fixed_size", true);
        bubble.Set("no_depth_test", true);
        bubble.Set("font_size", 28);
        bubble.Set("outline_size", 8);
        bubble.Set("outline_modulate", new Color(0.02f, 0.02f, 0.02f, 1f));
        bubble.Set("modulate", new Color(1f, 0.92f, 0.72f, 1f));
        node.AddChild(bubble);
        var timer = GetTree().CreateTimer(4);
        // The validity check is needed because the bubble may already be freed along with its
        // parent before the 4-second timer ends.
        timer.Timeout += () => { if (GodotObject.IsInstanceValid(bubble)) bubble.QueueFree(); };
    }

    /// <summary>
    /// Tries the object's own 3D node, then its Head child, then the first child that has any 3D
    /// node.
    /// </summary>
    static Node3D ChatTargetNode(RbxObject target) {
        if (target == null) return null;
        if (target.Node is Node3D direct) return direct;
        var head = FindChild(target, "Head");
        if (head?.Node is Node3D headNode) return headNode;
        return target.Children.FirstOrDefault(child => child.Node is Node3D)?.Node as Node3D;
    }

    /// <summary>
    /// A 150-character message becomes its first 137 characters plus "...", which is 140 characters
    /// in total.
    /// </summary>
    static string TruncateChatMessage(string message) {
        return message.Length <= 140 ? message : message[..137] + "...";
    }

    /// <summary>
    /// No animation happens: the final value is set at once. Only the completion callback is
    /// deferred, by the delay `TweenDelay` finds.
    /// </summary>
    DynValue TweenGuiValue(ScriptContext context, RbxObject obj, string methodName, string propertyName, DynValue value, CallbackArguments args) {
        SetMember(context, obj, propertyName, value);
        ScheduleLastCallback(context, obj, methodName, args);
        return DynValue.True;
    }

    void ScheduleLastCallback(ScriptContext context, RbxObject obj, string methodName, CallbackArguments args) {
        // Scanning from the end makes the last function argument the callback. Only one callback
        // is scheduled, and none if no argument is a function.
        for (int index = args.Count - 1; index >= 0; index--) {
            var arg = Arg(args, index);
            if (!IsFunction(arg)) continue;
            Schedule(context, arg, obj.Path + ":" + methodName + ":callback", TweenDelay(args));
            return;
        }
    }

    /// <summary>
    /// Takes the first number from index 2 onward and clamps negatives to 0, so a delay of -1
    /// becomes 0. Indices 0 and 1 are never read as the delay.
    /// </summary>
    static double TweenDelay(CallbackArguments args) {
        for (int index = 2; index < args.Count; index++) {
            var arg = Arg(args, index);
            if (arg.Type == DataType.Number) return Math.Max(0, arg.Number);
        }
        return 0;
    }

    DynValue DefaultPropertyValue(ScriptContext context, RbxObject obj, string key) {
        // Switch arms are tried in order, so the specific Value classes must come before the
        // generic "Value" suffix arm, which returns 0. Keys are matched in lowercase.
        return key.ToLowerInvariant() switch {
            "value" when obj.ClassName.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase) => DynValue.Nil,
            "value" when obj.ClassName.Equals("BoolValue", StringComparison.OrdinalIgnoreCase) => DynValue.False,
            "value" when obj.ClassName.Equals("StringValue", StringComparison.OrdinalIgnoreCase) => DynValue.NewString(""),
            "value" when obj.ClassName.Equals("BrickColorValue", StringComparison.OrdinalIgnoreCase) => MakeBrickColor(context, 194, BrickColorNameFromNumber(194)),
            "value" when obj.ClassName.EndsWith("Value", StringComparison.OrdinalIgnoreCase) => DynValue.NewNumber(0),
            "text" => DynValue.NewString(""),
            "enabled" or "visible" => DynValue.True,
            "disabled" or "sit" or "platformstand" => DynValue.False,
            "throttle" or "steer" => DynValue.NewNumber(0),
            "maxspeed" => DynValue.NewNumber(25),
            "torque" => DynValue.NewNumber(10),
            "turnspeed" => DynValue.NewNumber(1),
            "targetfilter" => DynValue.Nil,
            "walktopoint" => MakeVector(context, Vector3.Zero),
            "walktopart" => DynValue.Nil,
            _ => DynValue.Nil
        };
    }

    /// <summary>
    /// A stored nil counts as missing and returns the fallback.
    /// </summary>
    static string GetStoredString(RbxObject obj, string key, string fallback = "") {
        return obj.Values.TryGetValue(key, out var value) && !value.IsNil() ? value.CastToString() : fallback;
    }

    static bool GetStoredBool(RbxObject obj, string key, bool fallback = false) {
        return obj.Values.TryGetValue(key, out var value) && !value.IsNil() ? value.CastToBool() : fallback;
    }

    /// <summary>
    /// Only a real number type is accepted; a numeric string returns the fallback. The result is
    /// narrowed to float.
    /// </summary>
    static float GetStoredNumber(RbxObject obj, string key, double fallback = 0) {
        return obj.Values.TryGetValue(key, out var value) && value.Type == DataType.Number ? (float)value.Number : (float)fallback;
    }

    static Color GetStoredColor(RbxObject obj, string key, Color fallback) {
        return obj.Values.TryGetValue(key, out var value) && value.Type == DataType.Table ? ColorFromDyn(value) : fallback;
    }

    static UDim2Value GetStoredUDim2(RbxObject obj, string key) {
        return obj.Values.TryGetValue(key, out var value) && IsUDim2(value) ? UDim2FromDyn(value) : new UDim2Value(0, 0, 0, 0);
    }

    /// <summary>
    /// Returns a copy rebuilt for `context`, so the caller never gets tables owned by another
    /// engine.
    /// </summary>
    DynValue StoredValueForContext(ScriptContext context, RbxObject obj, string key, DynValue fallback) {
        return obj.Values.TryGetValue(key, out var value) ? CloneDynValueForContext(context, value) : fallback;
    }

    /// <summary>
    /// A stored reference pointing at another object wins. A self-reference or a missing value
    /// falls back to a non-ObjectValue sibling whose name or path leaf matches. For example,
    /// ObjectValue "Door" beside a Part "Door" resolves to the Part.
    /// </summary>
    DynValue ObjectValueForContext(ScriptContext context, RbxObject obj, string key, DynValue fallback) {
        if (!obj.ClassName.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase)) return StoredValueForContext(context, obj, key, fallback);
        if (obj.Values.TryGetValue(key, out var value)) {
            var stored = ObjectFromDyn(value);
            if (stored != null && !ReferenceEquals(stored, obj)) return WrapObject(context, stored);
        }
        var sibling = obj.Parent?.Children.FirstOrDefault(child => !ReferenceEquals(child, obj)
            && !child.ClassName.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase)
            && NamesReferToSameObjectValueTarget(child, obj.Name));
        return sibling != null ? WrapObject(context, sibling) : fallback;
    }

    DynValue ReferenceValueForContext(ScriptContext context, RbxObject obj, string key, DynValue fallback) {
        if (!obj.Values.TryGetValue(key, out var value)) return fallback;
        var child = ObjectFromDyn(value);
        // Values that are not object references are returned as context-local copies.
        return child != null ? WrapObject(context, child) : CloneDynValueForContext(context, value);
    }

    /// <summary>
    /// Non-tables are returned as they are. Known tagged kinds are rebuilt with this context's
    /// constructors, in the order checked.
    /// </summary>
    DynValue CloneDynValueForContext(ScriptContext context, DynValue value) {
        if (value == null) return DynValue.Nil;
        if (value.Type != DataType.Table) return value;
        if (value.Table == null) return DynValue.Nil;
        if (IsVector(value)) return MakeVector(context, VectorFromDyn(value));
        if (IsVector2(value)) return MakeVector2(context, Vector2FromDyn(value));
        if (IsUDim2(value)) return MakeUDim2(context, UDim2FromDyn(value));
        if (SafeRawGet(value.Table, "__brickcolor").CastToBool()) return MakeBrickColor(context, (int)TableNumber(value.Table, "Number"), SafeRawGet(value.Table, "Name").CastToString());
        if (SafeRawGet(value.Table, "__color3").CastToBool()) return MakeColor(context, ColorFromDyn(value));
        if (SafeRawGet(value.Table, "__cframe").Type == DataType.Number) return MakeCFrame(context, CFrameFromDyn(value));
        var objectId = SafeRawGet(value.Table, "__zoetrope_object_id");
        // An object proxy becomes the live wrapper only while its id is still in `_objectsById`.
        // Otherwise the proxy falls through to a plain table copy.
        if (objectId.Type == DataType.Number && _objectsById.TryGetValue((long)objectId.Number, out var liveObject)) return WrapObject(context, liveObject);
        var table = new Table(context.Engine);
        foreach (var pair in value.Table.Pairs)
            table.Set(CloneDynValueForContext(context, pair.Key), CloneDynValueForContext(context, pair.Value));
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// Beyond depth 12, values become nil, which truncates deep nesting and stops self-referencing
    /// tables.
    /// </summary>
    DynValue CloneDynValueForStorage(DynValue value, int depth = 0) {
        if (value == null || depth > 12) return DynValue.Nil;
        if (value.Type != DataType.Table) return value;
        if (value.Table == null) return DynValue.Nil;
        if (IsVector(value)) return MakeStoredVector3(VectorFromDyn(value));
        if (IsVector2(value)) return MakeStoredVector2(Vector2FromDyn(value));
        if (IsUDim2(value)) return MakeStoredUDim2(UDim2FromDyn(value));
        if (SafeRawGet(value.Table, "__brickcolor").CastToBool()) return MakeStoredBrickColor((int)TableNumber(value.Table, "Number"));
        if (SafeRawGet(value.Table, "__color3").CastToBool()) return MakeStoredColor(ColorFromDyn(value));
        var cframeId = SafeRawGet(value.Table, "__cframe");
        // The copy gets a fresh entry in `_cframes`, so the stored value does not share an id with
        // the original.
        if (cframeId.Type == DataType.Number) {
            var transform = CFrameFromDyn(value);
            var copy = NewStoredTable();
            copy.Set("__cframe", DynValue.NewNumber(_nextCFrameId));
            _cframes[_nextCFrameId++] = transform;
            return DynValue.NewTable(copy);
        }
        var objectId = SafeRawGet(value.Table, "__zoetrope_object_id");
        // Object references are reduced to an id-only proxy, which `CloneDynValueForContext` later
        // resolves back to the live object.
        if (objectId.Type == DataType.Number) {
            var proxy = NewStoredTable();
            proxy.Set("__zoetrope_object_id", objectId);
            return DynValue.NewTable(proxy);
        }
        var table = NewStoredTable();
        foreach (var pair in value.Table.Pairs)
            table.Set(CloneDynValueForStorage(pair.Key, depth + 1), CloneDynValueForStorage(pair.Value, depth + 1));
        return DynValue.NewTable(table);
    }

    /// <summary>
    /// A missing key, nil or false all give false.
    /// </summary>
    bool GetGlobalFlag(string key) {
        return _globals.TryGetValue(key, out var value) && !value.IsNil() && value.CastToBool();
    }

    /// <summary>
    /// `Changed` fires on every store, even when the new value equals the old one.
    /// </summary>
    void StoreValue(RbxObject obj, string key, DynValue value) {
        obj.Values[key] = value;
        FireChanged(obj, key);
    }

    /// <summary>
    /// An ObjectValue stores a referenced object as its negative id; values that are not objects
    /// pass through unchanged. Assigning the ObjectValue to itself redirects to a same-named
    /// sibling when one exists, and otherwise stores its own id.
    /// </summary>
    DynValue NormalizeObjectValueAssignment(ScriptContext context, RbxObject obj, DynValue value) {
        if (!obj.ClassName.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase)) return value;
        var target = ObjectFromDyn(value);
        if (target == null) return value;
        if (!ReferenceEquals(target, obj)) return DynValue.NewNumber(-target.Id);
        if (obj.Parent == null) return DynValue.NewNumber(-target.Id);
        var sibling = obj.Parent.Children.FirstOrDefault(child => !ReferenceEquals(child, obj)
            && !child.ClassName.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase)
            && NamesReferToSameObjectValueTarget(child, obj.Name));
        return DynValue.NewNumber(-(sibling ?? target).Id);
    }

    /// <summary>
    /// A candidate matches by its name or by the last segment of its path, ignoring case.
    /// </summary>
    static bool NamesReferToSameObjectValueTarget(RbxObject candidate, string valueName) {
        return candidate.Name.Equals(valueName, StringComparison.OrdinalIgnoreCase)
            || PathLeafName(candidate.Path).Equals(valueName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "game.Workspace.Door" gives "Door", a path with no dot gives itself, and a blank path gives
    /// "".
    /// </summary>
    static string PathLeafName(string path) {
        if (string.IsNullOrWhiteSpace(path)) return "";
        int dot = path.LastIndexOf('.');
        return dot < 0 ? path : path[(dot + 1)..];
    }

    /// <summary>
    /// `Changed` normally passes the property name. For the Value property of any "...Value" class,
    /// it passes the stored new value instead.
    /// </summary>
    void FireChanged(RbxObject obj, string propertyName) {
        DynValue value = DynValue.NewString(RobloxPropertyName(propertyName));
        if (obj.ClassName.EndsWith("Value", StringComparison.OrdinalIgnoreCase)
            && propertyName.Equals("Value", StringComparison.OrdinalIgnoreCase)
            && obj.Values.TryGetValue("Value", out var storedValue)) {
            value = storedValue;
        }
        FireEvent(GetEvent(obj, "Changed"), value);
    }
}
