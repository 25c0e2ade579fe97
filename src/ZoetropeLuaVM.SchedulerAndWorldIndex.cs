/*
 * Runs Lua coroutine tasks and timed actions each frame under per-frame budgets, and keeps a
 * path-keyed object index that mirrors a game data model built from Godot scene metadata and
 * manifest records. ResumeDueTasks walks `_tasks` round-robin from a cursor that persists between
 * frames, resumes coroutines that are due, and passes each yield to HandleYield, which turns the
 * yielded values into a wake time or an event wait. Finished or failed tasks leave the list and
 * release their event-handler state. BuildWorldIndex rebuilds both object maps from the scene
 * tree, and BuildServices then creates the service objects, the local player and character, and
 * their event objects. Every object is created through ResolvePath, which canonicalizes the path,
 * creates missing ancestors first and registers the object by path and by id.
 */
using Godot;
using MoonSharp.Interpreter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public partial class ZoetropeLuaVM : Node {
    /// <summary>
    /// A task is due when it waits on no event and its wake time has passed. The loop inspects at
    /// most the task count captured at entry and stops once MaxTaskResumesPerFrame resumes have
    /// run. The cursor survives between frames, so tasks skipped for budget get the first turn next
    /// frame.
    /// </summary>
    private void ResumeDueTasks() {
        _lastFrameDueTasks = _tasks.Count(task => task.WaitingEvent == 0 && task.WakeAt <= _clock);
        _lastFrameResumedTasks = 0;
        if (_lastFrameDueTasks == 0) return;
        var inspected = _tasks.Count;
        var inspectedCount = 0;
        while (_tasks.Count > 0 && inspectedCount < inspected && _lastFrameResumedTasks < MaxTaskResumesPerFrame) {
            // The cursor wraps to zero when it runs past the end, which also covers a list that
            // shrank through removals earlier in the loop.
            if (_taskCursor >= _tasks.Count) _taskCursor = 0;
            var task = _tasks[_taskCursor];
            _taskCursor++;
            inspectedCount++;
            if (task.WaitingEvent != 0 || task.WakeAt > _clock) continue;
            if (!_tasks.Contains(task)) continue;
            // A destroyed owner ends the task without resuming it. FinishTask counts it as
            // completed, and the result is recorded as stopped-destroyed.
            if (task.Context.ScriptObject?.Destroyed == true) {
                FinishTask(task);
                RecordResult(task.Context.InstancePath, task.Context.SourcePath, "stopped-destroyed", "Script object was destroyed before the coroutine resumed.");
                continue;
            }
            try {
                // The resume values are passed once and then cleared, so a later resume gets no
                // arguments unless HandleYield sets new ones.
                var result = task.Coroutine.Resume(task.ResumeValues);
                _lastFrameResumedTasks++;
                task.ResumeValues = Array.Empty<DynValue>();
                if (task.Coroutine.State == CoroutineState.Dead) {
                    FinishTask(task);
                    continue;
                }
                HandleYield(task, result);
            } catch (Exception ex) {
                // A failure removes the task directly rather than through FinishTask, so it counts
                // toward `_failed` and not `_completed`, and the handler's pending event values
                // are dropped.
                _tasks.Remove(task);
                _running = Math.Max(0, _running - 1);
                if (task.EventHandler != null) {
                    task.EventHandler.Running = false;
                    task.EventHandler.HasPendingValues = false;
                    task.EventHandler.PendingValues = Array.Empty<DynValue>();
                    task.EventHandler.FailureCount++;
                    // Backoff doubles per consecutive failure, with the exponent capped at 5 and
                    // the result capped at 5 seconds. For example, FailureCount 1 gives
                    // BusyYieldMaxSeconds and FailureCount 3 gives four times that. NextFireAt can
                    // only move later, never earlier.
                    var backoff = Math.Min(5.0, BusyYieldMaxSeconds * Math.Pow(2, Math.Min(5, task.EventHandler.FailureCount - 1)));
                    task.EventHandler.NextFireAt = Math.Max(task.EventHandler.NextFireAt, _clock + backoff);
                }
                _failed++;
                RecordResult(task.Context.InstancePath, task.Context.SourcePath, "runtime-error", DecorateException(ex));
                RequestReportWrite();
            }
        }
        // The due count was taken before the loop, so deferred is the number of due tasks the
        // budget left for a later frame.
        var deferred = Math.Max(0, _lastFrameDueTasks - _lastFrameResumedTasks);
        if (deferred > 0) _taskBudgetDeferrals += deferred;
    }

    /// <summary>
    /// The wake time defaults to now. A forced yield request is treated as a busy yield and
    /// rescheduled without its values being inspected.
    /// </summary>
    private void HandleYield(VmTask task, DynValue result) {
        task.WakeAt = _clock;
        DynValue[] values;
        // The yield result is reduced to one values array: the yield request's values, a tuple's
        // items, empty for nil or void, or the single value otherwise.
        if (result.Type == DataType.YieldRequest) {
            if (result.YieldRequest.Forced) {
                task.WakeAt = _clock + BusyYieldDelay(task);
                return;
            }
            values = result.YieldRequest.ReturnValues ?? Array.Empty<DynValue>();
        } else if (result.Type == DataType.Tuple) {
            values = result.Tuple ?? Array.Empty<DynValue>();
        } else if (result.Type == DataType.Nil || result.Type == DataType.Void) {
            values = Array.Empty<DynValue>();
        } else {
            values = new[] { result };
        }
        // A yield of "__event" followed by an id parks the task on that event. An infinite WakeAt
        // keeps it from ever being due until WaitingEvent is cleared elsewhere.
        if (values.Length >= 2 && values[0].Type == DataType.String && values[0].String == "__event") {
            task.WaitingEvent = (long)values[1].Number;
            task.WakeAt = double.PositiveInfinity;
        } else if (values.Length > 0 && values[0].Type == DataType.Number) {
            var delay = Math.Max(0.0, values[0].Number);
            if (delay <= 0.0001) delay = BusyYieldDelay(task);
            else task.BusyYieldStreak = 0;
            task.WakeAt = _clock + delay;
            task.ResumeValues = new[] { DynValue.NewNumber(delay) };
        } else task.WakeAt = _clock + BusyYieldDelay(task);
    }

    /// <summary>
    /// The delay grows linearly with the task's busy streak, counts at most 5 steps and is capped
    /// at BusyYieldMaxSeconds. For example, streak 3 gives three times BusyYieldBaseSeconds unless
    /// that exceeds the cap. Each call also adds one to the global busy-yield counter.
    /// </summary>
    private double BusyYieldDelay(VmTask task) {
        task.BusyYieldStreak++;
        _busyYieldDeferrals++;
        return Math.Min(BusyYieldMaxSeconds, BusyYieldBaseSeconds * Math.Min(5, task.BusyYieldStreak));
    }

    /// <summary>
    /// `_running` is clamped at zero so that an unbalanced finish cannot drive it negative.
    /// </summary>
    private void FinishTask(VmTask task) {
        _tasks.Remove(task);
        _running = Math.Max(0, _running - 1);
        _completed++;
        CompleteEventHandlerTask(task);
        RequestReportWrite();
    }

    /// <summary>
    /// Clears the handler's running flag and failure streak. If the handler is still connected and
    /// an event arrived while it ran, the stored values are replayed once. The delay is the time
    /// left until NextFireAt but at least EventHandlerMinIntervalSeconds: with NextFireAt 0.3
    /// seconds ahead and a smaller minimum, the delay is 0.3.
    /// </summary>
    private void CompleteEventHandlerTask(VmTask task) {
        var handler = task.EventHandler;
        if (handler == null) return;
        handler.Running = false;
        handler.FailureCount = 0;
        if (!handler.Connected || !handler.HasPendingValues) return;
        var values = handler.PendingValues;
        handler.PendingValues = Array.Empty<DynValue>();
        handler.HasPendingValues = false;
        var delay = Math.Max(EventHandlerMinIntervalSeconds, handler.NextFireAt - _clock);
        ScheduleEventHandler(handler, values, delay);
    }

    private void RunDueActions() {
        // Due actions are snapshotted first, so actions scheduled while this pass runs wait for a
        // later frame. Due actions beyond MaxTimedActionsPerFrame stay in the list and are counted
        // as deferred.
        var due = _timedActions.Where(item => item.WakeAt <= _clock).ToArray();
        _lastFrameDueActions = due.Length;
        _lastFrameRanActions = 0;
        foreach (var action in due.Take(MaxTimedActionsPerFrame)) {
            // The action is removed before it is invoked, so an action that throws or re-schedules
            // itself is never run twice from the same entry; one already removed is skipped.
            if (!_timedActions.Remove(action)) continue;
            action.Action();
            _lastFrameRanActions++;
        }
        var deferred = Math.Max(0, _lastFrameDueActions - _lastFrameRanActions);
        if (deferred > 0) _timedActionBudgetDeferrals += deferred;
    }

    /// <summary>
    /// Both maps are cleared and rebuilt from the scene tree, so `_game` and `_workspace` are
    /// re-resolved to point at the new objects. `_nextObjectId` is not reset here, so new objects
    /// get fresh ids.
    /// </summary>
    private void BuildWorldIndex() {
        _objectsByPath.Clear();
        _objectsById.Clear();
        IndexNode(GetTree().Root);
        _game = ResolvePath("game", "DataModel");
        _workspace = ResolvePath("game.Workspace", "Workspace");
    }

    /// <summary>
    /// A node with a non-empty path in its metadata maps to an object whose class comes from the
    /// class metadata or else the Godot class. ResolvePath creates any missing ancestors as generic
    /// objects.
    /// </summary>
    private void IndexNode(Node node) {
        if (node.HasMeta("roblox_path")) {
            var path = node.GetMeta("roblox_path").AsString();
            if (path != "") {
                var className = node.HasMeta("roblox_class") ? node.GetMeta("roblox_class").AsString() : node.GetClass();
                var robloxObject = ResolvePath(path, className);
                // Physics/rendering wrappers can intentionally share the same
                // Roblox path. Keep authored gameplay nodes as the canonical
                // controller for part-triggered scripts.
                if (robloxObject.Node == null || node is RigidBody3D) robloxObject.Node = node;
            }
        }
        // Recursion covers every child whether or not the current node carried metadata, giving a
        // depth-first pre-order walk.
        foreach (Node child in node.GetChildren()) IndexNode(child);
    }

    private void BuildServices() {
        // Fixed local values stand in for the game identity properties. Each ResolvePath call
        // below returns the existing object if it is already indexed, so calling this again reuses
        // objects instead of duplicating them.
        _game ??= ResolvePath("game", "DataModel");
        _game.Values["PlaceId"] = DynValue.NewNumber(0);
        _game.Values["PlaceVersion"] = DynValue.NewNumber(0);
        _game.Values["JobId"] = DynValue.NewString("zoetrope-local");
        _game.Values["GameId"] = DynValue.NewNumber(0);
        _game.Values["CreatorId"] = DynValue.NewNumber(1);
        _game.Values["PrivateServerId"] = DynValue.NewString("");
        _game.Values["PrivateServerOwnerId"] = DynValue.NewNumber(0);
        _workspace ??= ResolvePath("game.Workspace", "Workspace");
        ResolvePath("game.Workspace.Terrain", "Terrain");
        _players = ResolvePath("game.Players", "Players");
        _runService = ResolvePath("game.RunService", "RunService");
        _debris = ResolvePath("game.Debris", "Debris");
        ResolvePath("game.Lighting", "Lighting");
        ResolvePath("game.ReplicatedStorage", "ReplicatedStorage");
        ResolvePath("game.ServerScriptService", "ServerScriptService");
        ResolvePath("game.ServerStorage", "ServerStorage");
        _starterGui = ResolvePath("game.StarterGui", "StarterGui");
        ResolvePath("game.StarterPack", "StarterPack");
        ResolvePath("game.StarterPlayer", "StarterPlayer");
        ResolvePath("game.Teams", "Teams");
        ResolvePath("game.ContentProvider", "ContentProvider");
        ResolvePath("game.TeleportService", "TeleportService");
        ResolvePath("game.MarketplaceService", "MarketplaceService");
        ResolvePath("game.GamePassService", "GamePassService");
        ResolvePath("game.BadgeService", "BadgeService");
        ResolvePath("game.DataStoreService", "DataStoreService");
        ResolvePath("game.PointsService", "PointsService");
        ResolvePath("game.InsertService", "InsertService");
        // This resolves the same ContentProvider object created a few lines earlier, just to set
        // its BaseUrl.
        var contentProvider = ResolvePath("game.ContentProvider", "ContentProvider");
        contentProvider.Values["BaseUrl"] = DynValue.NewString("https://www.roblox.com/");
        ResolvePath("game.ScriptContext", "ScriptContext");
        ResolvePath("game.UserInputService", "UserInputService");
        _chat = ResolvePath("game.Chat", "Chat");
        ResolvePath("game.ChatService", "ChatService");
        _localPlayer = ResolvePath("game.Players.LocalPlayer", "Player");
        _localPlayer.Values["UserId"] = DynValue.NewNumber(1);
        _localPlayer.Values["Name"] = DynValue.NewString("LocalPlayer");
        _localPlayer.Values["DisplayName"] = DynValue.NewString("LocalPlayer");
        _localPlayer.Values["userId"] = DynValue.NewNumber(1);
        _localPlayer.Values["TeamColor"] = MakeStoredBrickColor(194);
        _localPlayer.Values["Neutral"] = DynValue.True;
        var character = ResolvePath("game.Players.LocalPlayer.Character", "Model");
        // Binding here passes fireEvents false, so setup never raises PlayerAdded or
        // CharacterAdded. The controller found may be null.
        BindLocalCharacter(FindHumanoidController(), fireEvents: false);
        ResolvePath("game.Players.LocalPlayer.Character.Humanoid", "Humanoid");
        ResolvePath("game.Players.LocalPlayer.Character.HumanoidRootPart", "Part");
        ResolvePath("game.Players.LocalPlayer.Character.Torso", "Part");
        ResolvePath("game.Players.LocalPlayer.Character.Head", "Part");
        EnsureLocalR6Facade(character);
        _playerGui = ResolvePath("game.Players.LocalPlayer.PlayerGui", "PlayerGui");
        _playerGui.Node = EnsureUiRoot();
        ResolvePath("game.Players.LocalPlayer.Backpack", "Backpack");
        ResolvePath("game.Players.LocalPlayer.leaderstats", "Folder");
        // Object references are stored as negated ids, the same encoding used for event arguments
        // and ObjectValue targets elsewhere in this file.
        _localPlayer.Values["Character"] = DynValue.NewNumber(-ResolvePath("game.Players.LocalPlayer.Character", "Model").Id);
        _players.Values["LocalPlayer"] = DynValue.NewNumber(-_localPlayer.Id);
        _mouse = ResolvePath("game.Players.LocalPlayer.Mouse", "Mouse");
        // Create stable event objects once.
        GetEvent(_runService, "Stepped");
        GetEvent(_runService, "Heartbeat");
        GetEvent(_players, "PlayerAdded");
        GetEvent(_players, "PlayerRemoving");
        GetEvent(_players, "ChildAdded");
        GetEvent(_localPlayer, "CharacterAdded");
        GetEvent(_localPlayer, "Changed");
        GetEvent(_localPlayer, "Chatted");
        GetEvent(_chat, "MessagePosted");
        GetEvent(_mouse, "Button1Down");
        GetEvent(_mouse, "Button1Up");
        RefreshTeamsBoard();
    }


    // Rebind the virtual local Player/Character/Humanoid to the given controller node.
    public void BindLocalCharacter(Node controller) { BindLocalCharacter(controller, true); }
    /// <summary>
    /// Points the character, humanoid, root part, torso and head at one controller node. The join
    /// events fire only on a transition from unbound to bound with a non-null controller. Binding
    /// null clears the flag, so a later bind fires the events again.
    /// </summary>
    private void BindLocalCharacter(Node controller, bool fireEvents) {
        _game ??= ResolvePath("game", "DataModel");
        _players ??= ResolvePath("game.Players", "Players");
        _localPlayer ??= ResolvePath("game.Players.LocalPlayer", "Player");
        var character = ResolvePath("game.Players.LocalPlayer.Character", "Model");
        var humanoid = ResolvePath("game.Players.LocalPlayer.Character.Humanoid", "Humanoid");
        var hrp = ResolvePath("game.Players.LocalPlayer.Character.HumanoidRootPart", "Part");
        var torso = ResolvePath("game.Players.LocalPlayer.Character.Torso", "Part");
        var head = ResolvePath("game.Players.LocalPlayer.Character.Head", "Part");
        EnsureLocalR6Facade(character);
        character.Node = controller;
        humanoid.Node = controller;
        hrp.Node = controller;
        torso.Node = controller;
        head.Node = controller;
        _localPlayer.Values["Character"] = DynValue.NewNumber(-character.Id);
        _players.Values["LocalPlayer"] = DynValue.NewNumber(-_localPlayer.Id);
        if (fireEvents && controller != null && !_localCharacterBound) {
            FireEvent(GetEvent(_players, "PlayerAdded"), new[] { DynValue.NewNumber(-_localPlayer.Id) });
            FireEvent(GetEvent(_players, "ChildAdded"), new[] { DynValue.NewNumber(-_localPlayer.Id) });
            FireEvent(GetEvent(_localPlayer, "CharacterAdded"), new[] { DynValue.NewNumber(-character.Id) });
            FireChanged(_localPlayer, "Character");
        }
        _localCharacterBound = controller != null;
    }

    // Many games still use Roblox's older R6 accessors. Keep full R6 limb/color
    // objects available even though the Godot Humanoid has one visual root and
    // no immutable Torso-based skeleton.
    private void EnsureLocalR6Facade(RbxObject character) {
        // The limb parts are only ensured to exist. Body Colors are overwritten on every call,
        // while a part's BrickColor is set only when missing, so values a script already assigned
        // survive. The torso gets a different stored color from the other parts.
        ResolvePath("game.Players.LocalPlayer.Character.Left Arm", "Part");
        ResolvePath("game.Players.LocalPlayer.Character.Right Arm", "Part");
        ResolvePath("game.Players.LocalPlayer.Character.Left Leg", "Part");
        ResolvePath("game.Players.LocalPlayer.Character.Right Leg", "Part");
        var bodyColors = ResolvePath("game.Players.LocalPlayer.Character.Body Colors", "BodyColors");
        var flesh = MakeStoredBrickColor(1025);
        bodyColors.Values["HeadColor"] = flesh;
        bodyColors.Values["LeftArmColor"] = flesh;
        bodyColors.Values["RightArmColor"] = flesh;
        bodyColors.Values["LeftLegColor"] = flesh;
        bodyColors.Values["RightLegColor"] = flesh;
        bodyColors.Values["TorsoColor"] = MakeStoredBrickColor(23);
        foreach (var part in new[] { "Head", "Left Arm", "Right Arm", "Left Leg", "Right Leg", "Torso" }) {
            var child = FindChild(character, part);
            if (child != null && !child.Values.ContainsKey("BrickColor")) child.Values["BrickColor"] = part.Equals("Torso", StringComparison.OrdinalIgnoreCase) ? MakeStoredBrickColor(23) : flesh;
        }
    }

    /// <summary>
    /// Records that are not dictionaries or have no path are skipped, and a missing name keeps the
    /// object's current name. The alias repair runs once after all records, so sibling targets from
    /// later records already exist.
    /// </summary>
    private void IndexManifestInstances(Godot.Collections.Dictionary manifest) {
        if (!TryGetArray(manifest, "instances", out var instances)) return;
        foreach (var item in instances) {
            if (item.VariantType != Variant.Type.Dictionary) continue;
            var record = item.AsGodotDictionary();
            var path = GetString(record, "path", "");
            if (path == "") continue;
            var robloxObject = ResolvePath(path, GetString(record, "className", "Instance"));
            robloxObject.Name = GetString(record, "name", robloxObject.Name);
            HydrateManifestProperties(robloxObject, GetDictionary(record, "properties"));
        }
        // Existing source projects predate runtime-owned Value mirrors. Repair only
        // legacy records whose backing Value is missing or nil.
        RepairLegacyObjectValueAliases();
    }

    /// <summary>
    /// The script object's class comes from scriptKind and defaults to Script. Records without an
    /// instancePath are skipped.
    /// </summary>
    private void IndexManifestScripts(Godot.Collections.Array scripts) {
        foreach (var item in scripts) {
            if (item.VariantType != Variant.Type.Dictionary) continue;
            Godot.Collections.Dictionary record = item.AsGodotDictionary();
            var path = GetString(record, "instancePath", "");
            if (path == "") continue;
            var robloxObject = ResolvePath(path, GetString(record, "scriptKind", "Script"));
            AttachScriptMetadata(robloxObject, record, ResolveSourcePath(record));
        }
    }

    private void AttachScriptMetadata(RbxObject script, Godot.Collections.Dictionary record, string sourcePath) {
        // A missing scriptKind or instancePath keeps the object's current class name or original
        // path instead of blanking it.
        script.ScriptKind = GetString(record, "scriptKind", script.ClassName);
        script.ScriptSourcePath = sourcePath;
        script.ScriptPlan = GetDictionary(record, "vmPlan");
        script.OriginalScriptPath = GetString(record, "instancePath", script.OriginalScriptPath);
    }

    private bool CanRunScriptInCurrentLocation(RbxObject script) {
        // A script can run only if it is a script object, is not destroyed and is not stored as
        // Disabled. Local scripts must sit under PlayerGui, Backpack, Character or PlayerScripts;
        // server scripts must sit under ServerScriptService, Workspace, or the local backpack or
        // character.
        if (!IsScriptObject(script) || script.Destroyed) return false;
        if (GetStoredBool(script, "Disabled", false)) return false;
        return IsLocalScriptObject(script) ? IsInLiveLocalScriptContainer(script) : IsInLiveServerScriptContainer(script);
    }
    /// <summary>
    /// Both checks match the class name or ScriptKind case-insensitively, so an object indexed with
    /// a generic class but a script kind still counts.
    /// </summary>
    private static bool IsScriptObject(RbxObject obj) => obj.ClassName.Equals("Script", StringComparison.OrdinalIgnoreCase) || obj.ClassName.Equals("LocalScript", StringComparison.OrdinalIgnoreCase) || obj.ScriptKind.Equals("Script", StringComparison.OrdinalIgnoreCase) || obj.ScriptKind.Equals("LocalScript", StringComparison.OrdinalIgnoreCase);
    private static bool IsLocalScriptObject(RbxObject obj) => obj.ClassName.Equals("LocalScript", StringComparison.OrdinalIgnoreCase) || obj.ScriptKind.Equals("LocalScript", StringComparison.OrdinalIgnoreCase);
    private bool IsInLiveLocalScriptContainer(RbxObject script) {
        // Containers are looked up with ExistingObjectByPath, so this check never creates objects
        // as a side effect.
        var backpack = ExistingObjectByPath("game.Players.LocalPlayer.Backpack");
        var character = ExistingObjectByPath("game.Players.LocalPlayer.Character");
        // PlayerScripts is found by a case-insensitive name match among the local player's
        // children, and is null when no local player is set.
        var playerScripts = _localPlayer?.Children.FirstOrDefault(child => child.Name.Equals("PlayerScripts", StringComparison.OrdinalIgnoreCase));
        return IsDescendantOf(script, _playerGui) || IsDescendantOf(script, backpack) || IsDescendantOf(script, character) || IsDescendantOf(script, playerScripts);
    }
    private bool IsInLiveServerScriptContainer(RbxObject script) {
        var scriptService = ExistingObjectByPath("game.ServerScriptService");
        var workspace = ExistingObjectByPath("game.Workspace");
        var localBackpack = ExistingObjectByPath("game.Players.LocalPlayer.Backpack");
        var localCharacter = ExistingObjectByPath("game.Players.LocalPlayer.Character");
        return IsDescendantOf(script, scriptService) || IsDescendantOf(script, workspace) || IsDescendantOf(script, localBackpack) || IsDescendantOf(script, localCharacter);
    }

    /// <summary>
    /// For each ObjectValue that has a parent and a missing or nil Value, the first sibling that is
    /// not the value itself, not another ObjectValue, and matches by
    /// NamesReferToSameObjectValueTarget becomes its target. With no match, the value stays as it
    /// is.
    /// </summary>
    private void RepairLegacyObjectValueAliases() {
        foreach (var obj in _objectsById.Values) {
            if (!obj.ClassName.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase) || obj.Parent == null) continue;
            if (obj.Values.TryGetValue("Value", out var existing) && !existing.IsNil()) continue;
            var target = obj.Parent.Children.FirstOrDefault(child => !ReferenceEquals(child, obj) && !child.ClassName.Equals("ObjectValue", StringComparison.OrdinalIgnoreCase) && NamesReferToSameObjectValueTarget(child, obj.Name));
            if (target != null) obj.Values["Value"] = DynValue.NewNumber(-target.Id);
        }
    }

    private Node FindHumanoidController() {
        // The search order is a node named Player, then one named OlympicHumanoidController, then
        // the first node with a take_damage method. Each search is depth-first pre-order from the
        // root, and the result can be null.
        return FindNodeByName(GetTree().Root, "Player") ?? FindNodeByName(GetTree().Root, "OlympicHumanoidController") ?? FindFirstNodeWithMethod(GetTree().Root, "take_damage");
    }

    /// <summary>
    /// Name matching is case-insensitive, and the first match in pre-order wins.
    /// </summary>
    private static Node FindNodeByName(Node node, string name) {
        if (node.Name.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)) return node;
        foreach (Node child in node.GetChildren()) {
            var found = FindNodeByName(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private static Node FindFirstNodeWithMethod(Node node, string method) {
        if (node.HasMethod(method)) return node;
        foreach (Node child in node.GetChildren()) {
            var found = FindFirstNodeWithMethod(child, method);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Gets or creates an object. An existing object's class is upgraded only from the generic
    /// Instance, never changed between specific classes. Missing ancestors are created recursively
    /// as Instance before the child. For example, resolving game.Foo.Bar when only game exists
    /// creates game.Foo as Instance, then Bar with the requested class.
    /// </summary>
    private RbxObject ResolvePath(string path, string className = "Instance") {
        path = CanonicalPath(path);
        if (_objectsByPath.TryGetValue(path, out var existing)) {
            if (existing.ClassName == "Instance" && className != "Instance") existing.ClassName = className;
            return existing;
        }
        int dot = path.LastIndexOf('.');
        RbxObject parent = null;
        string name = path;
        if (dot >= 0) {
            parent = ResolvePath(path.Substring(0, dot), "Instance");
            name = path.Substring(dot + 1);
        }
        var obj = NewObject(name, className);
        // The object is registered under its canonical path before SetParent runs.
        obj.Path = path;
        _objectsByPath[path] = obj;
        SetParent(obj, parent, materialize:false);
        return obj;
    }

    /// <summary>
    /// Tries an exact match, then a case-insensitive linear scan, and returns null when nothing
    /// matches, because the default key-value pair has a null Value.
    /// </summary>
    private RbxObject ExistingObjectByPath(string path) {
        path = CanonicalPath(path);
        if (_objectsByPath.TryGetValue(path, out var existing)) return existing;
        // Fall back to a case-insensitive lookup and never create/register a
        // synthetic object.
        return _objectsByPath.FirstOrDefault(pair => pair.Key.Equals(path, StringComparison.OrdinalIgnoreCase)).Value;
    }

    // Objects can be parented after creation; when no parent is set, infer it
    // from the object's path and attach it there.
    private RbxObject InferredParentFromPath(RbxObject obj) {
        // Returns an existing parent as is. An empty path, a top-level name or a path starting
        // with a dot yields null; otherwise the parent is resolved, and created if absent.
        if (obj.Parent != null || obj.Path == "") return obj.Parent;
        int dot = obj.Path.LastIndexOf('.');
        if (dot <= 0) return null;
        var parent = ResolvePath(obj.Path.Substring(0, dot));
        SetParent(obj, parent, materialize:false);
        return parent;
    }

    /// <summary>
    /// Ids come from a counter that only increases. The object is registered by id before its class
    /// defaults are applied; registering it by path is left to the caller.
    /// </summary>
    private RbxObject NewObject(string name, string className) {
        var obj = new RbxObject { Id = _nextObjectId++, Name = name, ClassName = className };
        _objectsById[obj.Id] = obj;
        ApplyClassDefaults(obj);
        return obj;
    }

    // Canonicalize every service-root form so the runtime, report, and exporter
    // observe one DataModel. Unknown project-specific roots deliberately retain
    // their original path.
    private static string CanonicalPath(string path) {
        // Null becomes empty and input is trimmed. GAME becomes game, and a game. prefix keeps its
        // tail with the first segment canonicalized. A path whose first segment is in
        // DataModelServices, or a later segment is, is rooted at game from that segment on. For
        // example, Model.ServerStorage.Tool becomes game.ServerStorage.Tool when ServerStorage is
        // listed.
        path = (path ?? "").Trim();
        if (path == "") return path;
        if (path.Equals("game", StringComparison.OrdinalIgnoreCase)) return "game";
        if (path.StartsWith("game.", StringComparison.OrdinalIgnoreCase)) return "game." + CanonicalServicePath(path.Substring(5));
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return path;
        if (DataModelServices.Contains(parts[0])) return "game." + CanonicalServiceName(parts[0]) + (parts.Length > 1 ? "." + string.Join(".", parts.Skip(1)) : "");
        // A leading Game segment in any case is rewritten to game, and its next segment is
        // canonicalized as a service name.
        if (parts[0].Equals("Game", StringComparison.OrdinalIgnoreCase)) return "game" + (parts.Length > 1 ? "." + CanonicalServicePath(string.Join(".", parts.Skip(1))) : "");
        for (int i = 0; i < parts.Length; i++) {
            if (DataModelServices.Contains(parts[i])) return "game." + CanonicalServiceName(parts[i]) + (i + 1 < parts.Length ? "." + string.Join(".", parts.Skip(i + 1)) : "");
        }
        // A path containing no known service segment is returned as its trimmed form.
        return path;
    }
    /// <summary>
    /// Only the first segment goes through CanonicalServiceName. The rest are rejoined with empty
    /// segments dropped, so a..b comes back as a.b.
    /// </summary>
    private static string CanonicalServicePath(string path) {
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return path;
        return CanonicalServiceName(parts[0]) + (parts.Length > 1 ? "." + string.Join(".", parts.Skip(1)) : "");
    }
}
