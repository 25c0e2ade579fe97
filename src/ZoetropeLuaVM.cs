/*
 * Runs a set of Lua scripts on MoonSharp inside a Godot node, against wrapped game objects and
 * services that the scripts see through globals like game, workspace and script. Boot builds the
 * object index and services, then reads a JSON manifest and queues each listed script with a small
 * staggered delay; some startup compiles are pushed later by name-based priority. Each script gets
 * its own MoonSharp Script and environment table, and runs as a coroutine in a task list keyed by
 * wake times on the node's own _clock. Each frame, _Process advances that clock, fires a throttled
 * RenderStepped event, resumes due coroutines and timed actions, and flushes a throttled report.
 * _PhysicsProcess drives actuators, conveyors, vehicles and the Stepped and Heartbeat events, and
 * _Input forwards mouse and key input to the scripts' mouse object.
 */
using Godot;
using Godot.Collections;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

[ScriptPath("res://scripts/ZoetropeLuaVM.cs")]
public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// Read once in Boot; if the file is missing, unreadable or not a JSON object, Boot only writes
    /// the report and starts no scripts.
    /// </summary>
    private const string ManifestPath = "res://generated/ZoetropeManifest.json";
    private const string ReportPath = "user://ZoetropeLuaVMReport.json";
    private const float StudScale = 0.5f;
    /// <summary>
    /// Set as each coroutine's AutoYieldCounter in ScheduleInternal, so MoonSharp forces a yield
    /// after this many instructions and a tight Lua loop cannot hold a frame.
    /// </summary>
    private const long InstructionSlice = 500;
    private const int MaxTaskResumesPerFrame = 4;
    private const int MaxTimedActionsPerFrame = 8;
    private const double ReportMinIntervalSeconds = 2.0;
    private const double PerfReportIntervalSeconds = 5.0;
    /// <summary>
    /// Boot adds this to each successive manifest script's start delay, capped by the next
    /// constant: the 1st script starts at 0 s, the 101st at 0.25 s, and the 501st and every later
    /// one at 1.25 s.
    /// </summary>
    private const double StartupScriptStaggerSeconds = 0.0025;
    private const double MaxStartupScriptDelaySeconds = 1.25;
    /// <summary>
    /// Floor for the wait, spawn and delay globals and for delayed compiles, so wait(0) or
    /// wait(0.001) still sleeps 1/30 s.
    /// </summary>
    private const double MinSchedulerYieldSeconds = 1.0 / 30.0;
    private const double BusyYieldBaseSeconds = 0.05;
    private const double BusyYieldMaxSeconds = 0.25;
    /// <summary>
    /// Spacing between paced coroutine starts within one script context; PaceCoroutineStart keeps
    /// spawned or delayed functions at least this far apart.
    /// </summary>
    private const double CoroutineStartIntervalSeconds = 1.0 / 30.0;
    private const double ProducerYieldSeconds = 1.0 / 30.0;
    private const double EventHandlerMinIntervalSeconds = 1.0 / 30.0;
    private const double RenderSteppedIntervalSeconds = 1.0 / 30.0;
    private const double PhysicsRunServiceIntervalSeconds = 1.0 / 20.0;
    /// <summary>
    /// Also the compile delay for scripts under the workspace during the startup priority window.
    /// </summary>
    private const double StartupTouchMuteSeconds = 12.0;
    private const double StartupDialogGuardSeconds = 20.0;
    /// <summary>
    /// StartupCompileDelayForScript returns 0 once _clock passes this, so every compile after 45 s
    /// runs at once.
    /// </summary>
    private const double StartupPriorityWindowSeconds = 45.0;
    private const int MaxScriptResultRows = 800;
    /// <summary>
    /// Game time in seconds, advanced only in _Process by delta; all wake times, tick() and time()
    /// use it, so pausing the process loop also stops script time.
    /// </summary>
    private double _clock;
    /// <summary>
    /// _executed counts scripts that compiled and were scheduled, _running counts each coroutine
    /// queued, and _failed and _skipped count scripts that did not start; all are exposed by
    /// GetRuntimeSummary.
    /// </summary>
    private int _executed;
    private int _running;
    private int _completed;
    private int _failed;
    private int _skipped;
    private RbxObject _game;
    private RbxObject _workspace;
    private RbxObject _players;
    private RbxObject _localPlayer;
    private RbxObject _runService;
    private RbxObject _debris;
    private RbxObject _chat;
    private RbxObject _mouse;
    private RbxObject _starterGui;
    private RbxObject _playerGui;
    private CanvasLayer _uiCanvas;
    private Control _uiRoot;
    private Panel _chatPanel;
    private Label _chatLog;
    private LineEdit _chatInput;
    private Panel _teamsPanel;
    private Label _teamsList;
    private Panel _dialogPanel;
    private Label _dialogPrompt;
    private VBoxContainer _dialogChoices;
    private Panel _jobChooserPanel;
    private Label _jobChooserTitle;
    private Label _jobChooserStatus;
    private GridContainer _jobChooserGrid;
    private RbxObject _activeDialog;
    /// <summary>
    /// Boot sets the pending flag after every manifest script is queued;
    /// FireBootstrapEventsIfNeeded, polled each frame, consumes it.
    /// </summary>
    private bool _bootstrapEventsPending;
    private bool _bootstrapEventsFired;
    private bool _jobChooserRescueApplied;
    private bool _fallbackJobChooserLogged;
    private bool _pendingPizzaLoadPlayer;
    private bool _pendingPizzaLoadPlayerAtHome;
    private int _pendingPizzaLoadPlayerAttempts;
    private double _nextPizzaLoadPlayerAttemptAt;
    private Vector3 _pendingPizzaSpawn;
    private CameraTween _cameraTween;
    private bool _uiViewportSignalConnected;
    private bool _localCharacterBound;
    private bool _vehicleForward;
    private bool _vehicleBack;
    private bool _vehicleLeft;
    private bool _vehicleRight;
    private RbxObject _seatedVehicleSeat;
    private int _materializedGuiControls;
    private int _taskCursor;
    private int _lastFrameDueTasks;
    private int _lastFrameResumedTasks;
    private long _taskBudgetDeferrals;
    private long _busyYieldDeferrals;
    private long _startupTouchesMuted;
    private int _lastFrameDueActions;
    private int _lastFrameRanActions;
    private long _timedActionBudgetDeferrals;
    private int _legacyGuiTemplateClones;
    private int _lateLocalPlayerReplays;
    private bool _reportDirty;
    private double _nextReportWriteAt;
    private double _lastReportWriteAt;
    private double _nextPerfReportAt;
    /// <summary>
    /// A zero "last" time means the event has not fired yet; the step calculation then uses the
    /// nominal interval instead of the time elapsed since 0.
    /// </summary>
    private double _lastRenderSteppedAt;
    private double _nextRenderSteppedAt;
    private double _lastPhysicsRunServiceAt;
    private double _nextPhysicsRunServiceAt;
    private double _lastFrameProcessMs;
    private double _avgFrameProcessMs;
    private double _maxFrameProcessMs;
    private double _lastFrameRenderEventMs;
    private double _lastFrameVmResumeMs;
    private double _lastFrameTimedActionMs;
    private double _lastFrameReportMs;
    private double _lastFramePhysicsProcessMs;
    private double _lastFramePhysicsEventsMs;
    private long _renderSteppedFires;
    private long _physicsRunServiceFires;
    private long _droppedScriptResultRows;

    public override void _Ready()
    {
        // Boot is deferred so it runs after the scene tree finishes the current ready pass, and
        // ProcessModeEnum.Always keeps the scheduler running while the tree is paused.
        Name = "ZoetropeLuaVM";
        ProcessMode = ProcessModeEnum.Always;
        CallDeferred(nameof(Boot));
    }

    public override void _Process(double delta)
    {
        // Frame order matters: RenderStepped handlers are queued before ResumeDueTasks runs, and
        // bootstrap events, job chooser checks and the mouse update follow the resumes and timed
        // actions of the same frame.
        var frameStopwatch = Stopwatch.GetTimestamp();
        _clock += delta;
        UpdateCameraTween();
        _lastFrameRenderEventMs = 0.0;
        if (_runService != null && _clock >= _nextRenderSteppedAt)
        {
            var eventStopwatch = Stopwatch.GetTimestamp();
            // First fire: _lastRenderSteppedAt is 0, so the step is max(delta, 1/30). Later: e.g.
            // clock 2.00, last fire 1.95, delta 0.016 gives a step of 0.05, the real gap since the
            // previous fire.
            var renderStep = Math.Max(delta, _lastRenderSteppedAt <= 0.0 ? RenderSteppedIntervalSeconds : _clock - _lastRenderSteppedAt);
            _lastRenderSteppedAt = _clock;
            // The next fire is set from the current clock, not the previous target, so a long
            // frame yields one late fire rather than a burst of catch-up fires.
            _nextRenderSteppedAt = _clock + RenderSteppedIntervalSeconds;
            _renderSteppedFires++;
            FireEvent(GetEvent(_runService, "RenderStepped"), DynValue.NewNumber(renderStep));
            _lastFrameRenderEventMs = ElapsedMs(eventStopwatch);
        }
        var vmResumeStopwatch = Stopwatch.GetTimestamp();
        ResumeDueTasks();
        _lastFrameVmResumeMs = ElapsedMs(vmResumeStopwatch);
        var timedActionStopwatch = Stopwatch.GetTimestamp();
        RunDueActions();
        _lastFrameTimedActionMs = ElapsedMs(timedActionStopwatch);
        FireBootstrapEventsIfNeeded();
        RescueStuckJobChooser();
        UpdateFallbackJobChooser();
        TryDeliverPendingPizzaLoadPlayer();
        UpdateMouse();
        UpdateActiveDraggers();
        // Every 5 s this only marks the report for writing; FlushReportIfDue decides when it is
        // actually written.
        if (_clock >= _nextPerfReportAt)
        {
            _nextPerfReportAt = _clock + PerfReportIntervalSeconds;
            RequestReportWrite();
        }
        var reportStopwatch = Stopwatch.GetTimestamp();
        FlushReportIfDue();
        _lastFrameReportMs = ElapsedMs(reportStopwatch);
        // The frame total includes the report flush, so a slow write shows in the average and
        // peak.
        RecordFrameTiming(ElapsedMs(frameStopwatch));
    }

    /// <summary>
    /// Actuators, conveyors and vehicles use the physics delta, but the RunService gate compares
    /// _clock, which only _Process advances, so Stepped and Heartbeat fire at most once per 1/20 s
    /// of process time.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        var frameStopwatch = Stopwatch.GetTimestamp();
        ApplyActuators((float)delta);
        ApplyConveyors();
        ApplyVehicleControls((float)delta);
        _lastFramePhysicsEventsMs = 0.0;
        if (_runService != null && _clock >= _nextPhysicsRunServiceAt)
        {
            var eventStopwatch = Stopwatch.GetTimestamp();
            var physicsStep = Math.Max(delta, _lastPhysicsRunServiceAt <= 0.0 ? PhysicsRunServiceIntervalSeconds : _clock - _lastPhysicsRunServiceAt);
            _lastPhysicsRunServiceAt = _clock;
            _nextPhysicsRunServiceAt = _clock + PhysicsRunServiceIntervalSeconds;
            _physicsRunServiceFires++;
            // Stepped receives (game time, step) and Heartbeat receives (step), with the step
            // derived as for RenderStepped, using 1/20 s as the first value.
            FireEvent(GetEvent(_runService, "Stepped"), DynValue.NewNumber(_clock), DynValue.NewNumber(physicsStep));
            FireEvent(GetEvent(_runService, "Heartbeat"), DynValue.NewNumber(physicsStep));
            _lastFramePhysicsEventsMs = ElapsedMs(eventStopwatch);
        }
        _lastFramePhysicsProcessMs = ElapsedMs(frameStopwatch);
    }

    public override void _Input(InputEvent inputEvent)
    {
        // Input is ignored until BuildServices has created the mouse object.
        if (_mouse == null) return;
        if (inputEvent is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
        {
            FireEvent(GetEvent(_mouse, button.Pressed ? "Button1Down" : "Button1Up"));
            // Only a press triggers a world click, aimed at whatever MouseTarget returns at that
            // moment.
            if (button.Pressed) HandleWorldPrimaryClick(MouseTarget());
        }
        else if (inputEvent is InputEventMouseMotion)
        {
            FireEvent(GetEvent(_mouse, "Move"));
            UpdateActiveDraggers();
        }
        // Key handling sits outside the mouse branch; auto-repeat echoes do not fire KeyDown or
        // KeyUp, but HandleVehicleKey still receives them.
        if (inputEvent is InputEventKey key)
        {
            if (!key.Echo) FireEvent(GetEvent(_mouse, key.Pressed ? "KeyDown" : "KeyUp"), DynValue.NewString(MouseKeyName(key)));
            HandleVehicleKey(key);
        }
    }

    public void Boot()
    {
        // The world index and services are built before the manifest is read; instance indexing
        // and the GUI copy from StarterGui to PlayerGui complete before any script is queued.
        BuildWorldIndex();
        BuildServices();
        ConnectRuntimeSignals();
        var manifest = LoadManifest();
        if (manifest == null)
        {
            WriteReport();
            return;
        }
        if (!TryGetArray(manifest, "scripts", out var scripts))
        {
            WriteReport();
            return;
        }
        IndexManifestInstances(manifest);
        IndexManifestScripts(scripts);
        HydratePlayerGuiFromStarterGui();
        MaterializeExistingWorldGuis();
        var scriptOffset = 0.0;
        foreach (var variant in scripts)
        {
            // Entries that are not dictionaries are skipped without advancing the stagger offset.
            if (variant.VariantType != Variant.Type.Dictionary) continue;
            StartScript(variant.AsGodotDictionary(), scriptOffset);
            scriptOffset = Math.Min(MaxStartupScriptDelaySeconds, scriptOffset + StartupScriptStaggerSeconds);
        }
        _bootstrapEventsPending = true;
        RescueLegacyGuiTemplates();
        // The report is written even if every script was skipped or failed; the log line gives the
        // same three counters.
        ScheduleLegacyGuiTemplateRescue();
        WriteReport();
        GD.Print($"Zoetrope Lua VM: {_executed} started, {_skipped} skipped, {_failed} failed");
    }

    /// <summary>
    /// A snapshot for callers outside the node; scheduledTasks adds queued coroutines to pending
    /// timed actions.
    /// </summary>
    public Dictionary GetRuntimeSummary()
    {
        return new Dictionary
        {
            ["engine"] = "MoonSharp",
            ["language"] = "Lua 5.2 with Zoetrope Luau preprocessing",
            ["executed"] = _executed,
            ["running"] = _running,
            ["completed"] = _completed,
            ["failed"] = _failed,
            ["skipped"] = _skipped,
            ["scheduledTasks"] = _tasks.Count + _timedActions.Count,
            ["actuators"] = _actuators.Count,
            ["guiControls"] = _materializedGuiControls,
            ["interactions"] = _interactionLog.Count,
            ["lastFrameDueTasks"] = _lastFrameDueTasks,
            ["lastFrameResumedTasks"] = _lastFrameResumedTasks,
            ["taskBudgetDeferrals"] = _taskBudgetDeferrals,
            ["busyYieldDeferrals"] = _busyYieldDeferrals,
            ["lastFrameDueActions"] = _lastFrameDueActions,
            ["lastFrameRanActions"] = _lastFrameRanActions,
            ["timedActionBudgetDeferrals"] = _timedActionBudgetDeferrals,
            ["startupTouchesMuted"] = _startupTouchesMuted,
            ["legacyGuiTemplateClones"] = _legacyGuiTemplateClones,
            ["lateLocalPlayerReplays"] = _lateLocalPlayerReplays,
            ["lastFrameProcessMs"] = _lastFrameProcessMs,
            ["avgFrameProcessMs"] = _avgFrameProcessMs,
            ["maxFrameProcessMs"] = _maxFrameProcessMs,
            ["lastFrameVmResumeMs"] = _lastFrameVmResumeMs,
            ["lastFrameRenderEventMs"] = _lastFrameRenderEventMs,
            ["lastFrameTimedActionMs"] = _lastFrameTimedActionMs,
            ["lastFrameReportMs"] = _lastFrameReportMs,
            ["lastFramePhysicsProcessMs"] = _lastFramePhysicsProcessMs,
            ["lastFramePhysicsEventsMs"] = _lastFramePhysicsEventsMs,
            ["renderSteppedFires"] = _renderSteppedFires,
            ["physicsRunServiceFires"] = _physicsRunServiceFires,
            ["droppedScriptResultRows"] = _droppedScriptResultRows
        };
    }

    /// <summary>
    /// Debug or automation hook: it returns false when the path names no existing object; otherwise
    /// it takes the same click path as a real left-button press.
    /// </summary>
    public bool TriggerClickByPath(string robloxPath)
    {
        var target = ExistingObjectByPath(robloxPath);
        if (target == null) return false;
        HandleWorldPrimaryClick(target);
        return true;
    }

    public bool TriggerTouchByPath(string touchedPath, string hitPath = "")
    {
        var touched = ExistingObjectByPath(touchedPath);
        if (touched == null) return false;
        // With no hit path, the toucher defaults to the local character's root part, resolved
        // through ResolvePath with class "Part" instead of the existence-only lookup used for
        // explicit paths.
        var hit = hitPath == "" ? ResolvePath("game.Players.LocalPlayer.Character.HumanoidRootPart", "Part") : ExistingObjectByPath(hitPath);
        if (hit == null) return false;
        // The hit object is passed to Touched as a number, the negative of its Id.
        FireEvent(GetEvent(touched, "Touched"), DynValue.NewNumber(-hit.Id));
        LogInteraction("touch", touched, hit);
        return true;
    }

    /// <summary>
    /// The default selector "1" picks the first choice; a null dialog or an unmatched selector
    /// returns false without firing anything.
    /// </summary>
    public bool TriggerDialogChoiceByPath(string dialogPath, string choiceNameOrIndex = "1")
    {
        var dialog = ExistingObjectByPath(dialogPath);
        if (dialog == null) return false;
        var choice = DialogChoiceBySelector(dialog, choiceNameOrIndex);
        if (choice == null) return false;
        FireDialogChoice(dialog, choice);
        return true;
    }

    /// <summary>
    /// Returns null for a missing file, a failed open or a top-level JSON value that is not an
    /// object; Boot treats all three the same way.
    /// </summary>
    private Dictionary LoadManifest()
    {
        if (!Godot.FileAccess.FileExists(ManifestPath)) return null;
        using var file = Godot.FileAccess.Open(ManifestPath, Godot.FileAccess.ModeFlags.Read);
        if (file == null) return null;
        var parse = Json.ParseString(file.GetAsText());
        return parse.VariantType == Variant.Type.Dictionary ? parse.AsGodotDictionary() : null;
    }

    private void StartScript(Dictionary record, double scheduleDelay = 0.0)
    {
        var instancePath = GetString(record, "instancePath");
        var sourcePath = ResolveSourcePath(record);
        var plan = GetDictionary(record, "vmPlan");
        var script = ResolvePath(instancePath, GetString(record, "scriptKind", "Script"));
        // Metadata is attached even when the script will not run here, so the object still carries
        // its source if it is cloned into a live container later.
        AttachScriptMetadata(script, record, sourcePath);
        if (!CanRunScriptInCurrentLocation(script))
        {
            RecordResult(instancePath, sourcePath, "deferred-template", "Script source is attached to a template object and will run when cloned into a live container.");
            return;
        }
        StartScriptObject(script, instancePath, sourcePath, plan, scheduleDelay);
    }

    private void StartScriptObject(RbxObject script, string instancePath, string sourcePath, Dictionary plan, double scheduleDelay = 0.0)
    {
        // The started flag is set before any compile is attempted, so a second call does nothing,
        // even if the first compile was delayed or later failed.
        if (script.ScriptStarted) return;
        script.ScriptStarted = true;
        var compileDelay = StartupCompileDelayForScript(instancePath, sourcePath);
        if (compileDelay > 0.0)
        {
            _timedActions.Add(new TimedAction
            {
                WakeAt = _clock + compileDelay,
                Action = () => CompileAndScheduleScriptObject(script, instancePath, sourcePath, plan, MinSchedulerYieldSeconds)
            });
            RecordResult(instancePath, sourcePath, "queued-delayed", $"Deferred non-critical startup compile by {compileDelay:0.##}s.");
            RequestReportWrite();
            return;
        }
        CompileAndScheduleScriptObject(script, instancePath, sourcePath, plan, scheduleDelay);
    }

    private void CompileAndScheduleScriptObject(RbxObject script, string instancePath, string sourcePath, Dictionary plan, double scheduleDelay = 0.0)
    {
        // Checks run in order: destroyed, stub admission, planner blockers, missing source file;
        // each records a status and returns, and only the missing-file and exception cases count
        // as failed.
        if (script.Destroyed)
        {
            RecordResult(instancePath, sourcePath, "stopped-destroyed", "Script object was destroyed before compilation.");
            return;
        }
        if (GetString(plan, "admission") == "stub")
        {
            _skipped++;
            RecordResult(instancePath, sourcePath, "stubbed", string.Join(" ", GetStringArray(plan, "notes")));
            return;
        }
        if (!CanExecute(plan, out var reason))
        {
            RecordResult(instancePath, sourcePath, "blocked", reason);
            _skipped++;
            return;
        }
        if (sourcePath == "" || !File.Exists(sourcePath))
        {
            RecordResult(instancePath, sourcePath, "failed", "Preserved source could not be resolved at runtime.");
            _failed++;
            return;
        }
        try
        {
            var source = File.ReadAllText(sourcePath);
            var lua = PreprocessLuau(source);
            var context = CreateContext(instancePath, sourcePath, script);
            // The chunk is loaded into the context's own environment table, so its global
            // assignments stay in that table instead of the shared engine globals.
            var function = context.Engine.LoadString(lua, context.Environment, sourcePath);
            Schedule(context, function, instancePath, scheduleDelay);
            _executed++;
            RecordResult(instancePath, sourcePath, "started", "");
        }
        catch (Exception exception)
        {
            // The source is read again only for syntax errors; prose-like text is counted as
            // skipped, and any other exception is counted as failed with a decorated message.
            if (exception is SyntaxErrorException && LooksLikeProse(File.ReadAllText(sourcePath)))
            {
                _skipped++;
                RecordResult(instancePath, sourcePath, "non-code-source", "Preserved payload is prose/data, not executable Lua.");
                return;
            }
            _failed++;
            RecordResult(instancePath, sourcePath, "failed", DecorateException(exception));
        }
    }

    private double StartupCompileDelayForScript(string instancePath, string sourcePath)
    {
        // Name-based priority for startup compiles: the instance and source paths are joined and
        // lowercased, and groups are tested in order, so the first match wins.
        if (_clock > StartupPriorityWindowSeconds) return 0.0;
        var key = (instancePath + " " + sourcePath).ToLowerInvariant();
        // Core services and job-choosing scripts always compile at once during the window, even if
        // they also match a later group.
        if (ContainsAny(key, "leaderboardservice", "gameservice", "globals", "choosejob", "choose.client", "29214-choose", "changecamera", "message.service", "messageservice"))
        {
            return 0.0;
        }
        // Anti-hack scripts wait 300 s, far beyond the priority window, because the delay is fixed
        // when the script starts.
        if (ContainsAny(key, "anti-hack", "antihack", "antibillboard")) return 300.0;
        if (ContainsAny(key, "remoteerrormonitor", "kohl", "admin")) return StartupPriorityWindowSeconds;
        if (ContainsAny(key, "catalog", "stampa", "stamper", "storescript", "storegui", "shopgui", "marketplacegui")) return 18.0;
        if (ContainsAny(key, "music", "baseplateguide", "_tophint", "hint", "manage.client", "dialog.client", "-dialog.")) return 10.0;
        if (ContainsAny(key, "inventoryservice", "purchaseservice")) return 3.0;
        // Order example: a key containing both ".playergui." and "music" gets 10 s, because the
        // music group is tested before the GUI group.
        if (ContainsAny(key, ".startergui.", ".playergui.")) return 2.0;
        if (ContainsAny(key, ".workspace.")) return StartupTouchMuteSeconds;
        return 0.0;
    }

    private bool CanExecute(Dictionary plan, out string reason)
    {
        reason = "";
        // An empty plan means no planner data and allows execution.
        if (plan.Count == 0) return true;
        foreach (var blocker in GetStringArray(plan, "blockers"))
        {
            var lowered = blocker.ToLowerInvariant();
            // Any blocker whose text contains "dynamic lua", in any case, blocks the script, and
            // the blocker text becomes the reported reason; other blockers are ignored here.
            if (lowered.Contains("dynamic lua"))
            {
                reason = blocker;
                return false;
            }
        }
        // With no dynamic-Lua blocker, only an explicit sourceAvailable of false blocks; a missing
        // key counts as true.
        return GetBool(plan, "sourceAvailable", true);
    }

    private ScriptContext CreateContext(string instancePath, string sourcePath, RbxObject scriptObject = null)
    {
        // Each script gets its own MoonSharp Script with the soft-sandbox module preset, so
        // contexts share no Lua globals and tables are not shared between them.
        var engine = new MoonSharp.Interpreter.Script(CoreModules.Preset_SoftSandbox);
        engine.Options.DebugPrint = text => GD.Print("[Zoetrope:" + instancePath + "] " + text);
        var environment = new Table(engine);
        environment.MetaTable = new Table(engine);
        // Reads that miss the environment fall back to the engine globals through __index, while
        // writes stay in the environment table.
        environment.MetaTable.Set("__index", DynValue.NewTable(engine.Globals));
        var context = new ScriptContext
        {
            Engine = engine,
            Environment = environment,
            InstancePath = instancePath,
            SourcePath = sourcePath,
            ScriptObject = scriptObject
        };
        environment.Set("game", WrapObject(context, _game));
        environment.Set("Game", WrapObject(context, _game));
        environment.Set("workspace", WrapObject(context, _workspace));
        environment.Set("Workspace", WrapObject(context, _workspace));
        // _G is replaced by the table from MakeGlobalTable for this context, not the engine's own
        // globals table.
        environment.Set("_G", DynValue.NewTable(MakeGlobalTable(context)));
        // Without a passed script object, script is resolved from the instance path with class
        // "Instance".
        environment.Set("script", WrapObject(context, scriptObject ?? ResolvePath(instancePath, "Instance")));
        var wait = Callback((_, args) =>
        {
            var seconds = NumberArg(args, 0, MinSchedulerYieldSeconds);
            // The yield request carries the clamped sleep: wait(0.01) and wait() both yield 1/30
            // s, and wait(2) yields 2.
            return DynValue.NewYieldReq(new[] { DynValue.NewNumber(Math.Max(MinSchedulerYieldSeconds, seconds)) });
        }, "wait");
        environment.Set("wait", wait);
        environment.Set("Wait", wait);
        var spawn = Callback((_, args) =>
        {
            var function = Arg(args, 0);
            // Non-function arguments are ignored, but the caller still yields 1/30 s, so spawn
            // never returns inside the same resume.
            if (IsFunction(function)) SchedulePaced(context, function, instancePath + ":spawn", MinSchedulerYieldSeconds);
            return DynValue.NewYieldReq(new[] { DynValue.NewNumber(MinSchedulerYieldSeconds) });
        }, "spawn");
        environment.Set("spawn", spawn);
        environment.Set("Spawn", spawn);
        var delay = Callback((_, args) =>
        {
            // The delay is clamped to at least 1/30 s and then paced, so delay(0, f) runs f no
            // sooner than the context's next free start slot.
            var seconds = NumberArg(args, 0, 0.0);
            var function = Arg(args, 1);
            if (IsFunction(function)) SchedulePaced(context, function, instancePath + ":delay", Math.Max(MinSchedulerYieldSeconds, seconds));
            return DynValue.NewYieldReq(new[] { DynValue.NewNumber(MinSchedulerYieldSeconds) });
        }, "delay");
        environment.Set("delay", delay);
        environment.Set("Delay", delay);
        // tick and time both report the node's game clock, not wall-clock or epoch time.
        environment.Set("tick", Callback((_, _) => DynValue.NewNumber(_clock), "tick"));
        environment.Set("time", Callback((_, _) => DynValue.NewNumber(_clock), "time"));
        environment.Set("typeof", Callback((_, args) => DynValue.NewString(TypeOf(Arg(args, 0))), "typeof"));
        environment.Set("LoadLibrary", Callback((_, args) => LoadLegacyLibrary(context, StringArg(args, 0, "")), "LoadLibrary"));
        environment.Set("BaseUrl", DynValue.NewString("https://www.roblox.com/"));
        environment.Set("Instance", DynValue.NewTable(MakeInstanceLibrary(context)));
        environment.Set("Vector3", DynValue.NewTable(MakeVector3Library(context)));
        environment.Set("Vector2", DynValue.NewTable(MakeVector2Library(context)));
        environment.Set("CFrame", DynValue.NewTable(MakeCFrameLibrary(context)));
        environment.Set("Color3", DynValue.NewTable(MakeColor3Library(context)));
        environment.Set("BrickColor", DynValue.NewTable(MakeBrickColorLibrary(context)));
        environment.Set("UDim2", DynValue.NewTable(MakeUDim2Library(context)));
        environment.Set("Enum", DynValue.NewTable(MakeEnumLibrary(context)));
        return context;
    }

    private void Schedule(ScriptContext context, DynValue function, string label, double delay = 0.0, params DynValue[] args)
    {
        // Runs the function after exactly the given delay, with no per-context pacing; used for
        // top-level script chunks.
        ScheduleInternal(context, function, label, delay, null, args);
    }

    private void SchedulePaced(ScriptContext context, DynValue function, string label, double delay = 0.0, params DynValue[] args)
    {
        // The delay first goes through PaceCoroutineStart, so back-to-back spawns from one script
        // start 1/30 s apart.
        ScheduleInternal(context, function, label, PaceCoroutineStart(context, delay), null, args);
    }

    private void ScheduleEventHandler(EventHandler handler, DynValue[] args, double delay = 0.0)
    {
        // The handler is marked running, and its next allowed fire is pushed 1/30 s past the later
        // of its previous slot or now: slot 10.0 at clock 9.9 becomes 10.0333, and at clock 11 it
        // becomes 11.0333.
        handler.Running = true;
        handler.NextFireAt = Math.Max(handler.NextFireAt, _clock) + EventHandlerMinIntervalSeconds;
        ScheduleInternal(handler.Context, handler.Function, handler.Context.InstancePath + ":" + handler.EventName, delay, handler, args);
    }

    private void ScheduleInternal(ScriptContext context, DynValue function, string label, double delay, EventHandler eventHandler, DynValue[] args)
    {
        // Every call makes a new coroutine from the function, so each spawn, delay or event fire
        // gets its own Lua stack, while the context and its environment are shared.
        var coroutine = context.Engine.CreateCoroutine(function);
        coroutine.Coroutine.AutoYieldCounter = InstructionSlice;
        _tasks.Add(new VmTask
        {
            Context = context,
            Coroutine = coroutine.Coroutine,
            Label = label,
            WakeAt = _clock + delay,
            EventHandler = eventHandler,
            ResumeValues = args
        });
        _running++;
    }

    private double PaceCoroutineStart(ScriptContext context, double requestedDelay)
    {
        // Worked example: clock 5.0, requested 0, context next start 5.1 gives requestedAt 5.0333,
        // startAt 5.1, a new next start of 5.1333, and a returned delay of 0.1.
        var requestedAt = _clock + Math.Max(CoroutineStartIntervalSeconds, requestedDelay);
        var startAt = Math.Max(requestedAt, context.NextCoroutineStartAt);
        context.NextCoroutineStartAt = startAt + CoroutineStartIntervalSeconds;
        // The result is relative to now and never negative, since startAt is at least requestedAt,
        // which is later than the clock.
        return Math.Max(0.0, startAt - _clock);
    }

    private static double ElapsedMs(long start)
    {
        // Converts Stopwatch ticks to milliseconds using the timer's own frequency, which is
        // correct on any tick resolution.
        return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
    }

    private void RecordFrameTiming(double processMs)
    {
        _lastFrameProcessMs = processMs;
        _maxFrameProcessMs = Math.Max(_maxFrameProcessMs, processMs);
        // Exponential moving average that keeps 95% of the old value and is seeded by the first
        // sample: an average of 10 ms and a 20 ms frame give 10.5 ms. The peak is never reset.
        _avgFrameProcessMs = _avgFrameProcessMs <= 0.0 ? processMs : _avgFrameProcessMs * 0.95 + processMs * 0.05;
    }
}
