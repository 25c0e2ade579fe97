/*
 * Declares the record types and shared tables that a MoonSharp-based Lua host node keeps for its
 * emulated object tree, scripts, coroutines, events and timed work. Objects are registered both by
 * path and by numeric id, and events have their own id map, so a task can refer to an event by a
 * single number. Coroutine tasks sit in one list and become runnable through IsTaskDue, which
 * compares them against the node's clock. Object, event and CFrame ids come from separate counters
 * that start at 1, while IsTaskDue reads a WaitingEvent of 0 as waiting on nothing.
 */
using Godot;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using Environment = System.Environment;
using Script = MoonSharp.Interpreter.Script;

public partial class ZoetropeLuaVM : Node
{
    /// <summary>
    /// Per-script state: the MoonSharp engine with its environment table, plus metatables for
    /// vector, CFrame, UDim2 and color values, so each script holds its own set rather than sharing
    /// one.
    /// </summary>
    private sealed class ScriptContext
    {
        public Script Engine;
        public Table Environment;
        public RbxObject ScriptObject;
        public string InstancePath = "";
        public string SourcePath = "";
        /// <summary>
        /// Lua tables for this script's view of objects, keyed by a long id; the dictionary is
        /// readonly so the reference stays fixed while entries change.
        /// </summary>
        public readonly Dictionary<long, Table> ObjectTables = new();
        public double NextCoroutineStartAt;
        public Table VectorMetatable;
        public Table Vector2Metatable;
        public Table CFrameMetatable;
        public Table UDim2Metatable;
        public Table ColorMetatable;
    }

    /// <summary>
    /// A scheduled Lua coroutine bound to the script context it runs in.
    /// </summary>
    private sealed class VmTask
    {
        public Coroutine Coroutine;
        public ScriptContext Context;
        public double WakeAt;
        /// <summary>
        /// Id of the event this task is blocked on; any nonzero value keeps the task from being
        /// due, whatever WakeAt holds.
        /// </summary>
        public long WaitingEvent;
        public int BusyYieldStreak;
        public EventHandler EventHandler;
        public string Label = "";
        /// <summary>
        /// Values handed to the coroutine on its next resume; starts as an empty array, not null.
        /// </summary>
        public DynValue[] ResumeValues = Array.Empty<DynValue>();
    }

    /// <summary>
    /// Links a Lua function to an event by name; Connected starts true, and pending values are held
    /// with a separate HasPendingValues flag.
    /// </summary>
    private sealed class EventHandler
    {
        public ScriptContext Context;
        public DynValue Function = DynValue.Nil;
        public string EventName = "";
        public bool Connected = true;
        public bool Running;
        public double NextFireAt;
        public int FailureCount;
        public bool HasPendingValues;
        public DynValue[] PendingValues = Array.Empty<DynValue>();
    }

    /// <summary>
    /// A named event owned by one object; the Id is the number a task stores in WaitingEvent.
    /// </summary>
    private sealed class RbxEvent
    {
        public long Id;
        public RbxObject Owner;
        public string Name = "";
        public readonly List<EventHandler> Handlers = new();
    }

    private sealed class RbxCallback
    {
        public ScriptContext Context;
        public DynValue Function = DynValue.Nil;
    }

    private sealed class TimedAction
    {
        public double WakeAt;
        public Action Action;
    }

    private sealed class CameraTween
    {
        public RbxObject CameraObject;
        public Camera3D Camera;
        public Transform3D Start = Transform3D.Identity;
        public Transform3D Goal = Transform3D.Identity;
        public double StartAt;
        public double EndAt;
    }

    /// <summary>
    /// A job entry with its team color number, spawn position and whether it counts as at home;
    /// atHome defaults to false.
    /// </summary>
    private readonly struct PizzaJobChoice
    {
        public readonly string Name;
        public readonly int TeamColor;
        public readonly Vector3 Spawn;
        public readonly bool AtHome;

        public PizzaJobChoice(string name, int teamColor, Vector3 spawn, bool atHome = false)
        {
            Name = name;
            TeamColor = teamColor;
            Spawn = spawn;
            AtHome = atHome;
        }
    }
    /// <summary>
    /// Node of the emulated instance tree; Values, Events and Callbacks use case-insensitive keys,
    /// so "Name" and "name" reach the same entry.
    /// </summary>
    private sealed class RbxObject
    {
        public long Id;
        public string Name = "Instance";
        public string ClassName = "Instance";
        public RbxObject Parent;
        public readonly List<RbxObject> Children = new();
        public Node Node;
        public string Path = "";
        public bool ScriptStarted;
        public string ScriptKind = "";
        public string ScriptSourcePath = "";
        public Godot.Collections.Dictionary ScriptPlan = new();
        public string OriginalScriptPath = "";
        public bool Destroyed;
        public readonly Dictionary<string, DynValue> Values = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, RbxEvent> Events = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, RbxCallback> Callbacks = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Links an object to a target with transforms and motion vectors; Power starts at 1200 and
    /// Damping at 100.
    /// </summary>
    private sealed class Actuator
    {
        public RbxObject Object;
        public RbxObject Target;
        public string Kind = "";
        public Transform3D LastTransform = Transform3D.Identity;
        public Transform3D Goal = Transform3D.Identity;
        public Transform3D Rest = Transform3D.Identity;
        public Vector3 Velocity;
        public Vector3 Force;
        public Vector3 AngularVelocity;
        public float Power = 1200f;
        public float Damping = 100f;
    }

    /// <summary>
    /// A two-axis layout value where each axis is a scale and an offset pair.
    /// </summary>
    private readonly struct UDim2Value
    {
        public readonly float XScale;
        public readonly float XOffset;
        public readonly float YScale;
        public readonly float YOffset;

        public UDim2Value(float xScale, float xOffset, float yScale, float yOffset)
        {
            XScale = xScale;
            XOffset = xOffset;
            YScale = yScale;
            YOffset = yOffset;
        }
    }
    /// <summary>
    /// Path lookups use ordinal, case-sensitive keys, unlike the case-insensitive per-object
    /// dictionaries.
    /// </summary>
    private readonly Dictionary<string, RbxObject> _objectsByPath = new(StringComparer.Ordinal);
    private readonly Dictionary<long, RbxObject> _objectsById = new();
    private readonly Dictionary<long, RbxEvent> _eventsById = new();
    private readonly Dictionary<string, DynValue> _globals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Script> _globalOwners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DynValue> _dataStoreValues = new(StringComparer.Ordinal);
    private readonly Dictionary<long, double> _pointBalances = new();
    private readonly List<VmTask> _tasks = new();
    private readonly List<TimedAction> _timedActions = new();
    private readonly List<Actuator> _actuators = new();
    private readonly Dictionary<long, Transform3D> _cframes = new();
    private readonly List<Godot.Collections.Dictionary> _scriptResults = new();
    private readonly Dictionary<string, Godot.Collections.Dictionary> _scriptResultIndex = new(StringComparer.Ordinal);
    private readonly List<Godot.Collections.Dictionary> _chatMessages = new();
    private long _nextObjectId = 1;
    private long _nextEventId = 1;
    private long _nextCFrameId = 1;
    private readonly List<string> _chatLines = new();
    private readonly List<Godot.Collections.Dictionary> _interactionLog = new();
    /// <summary>
    /// One static script built with CoreModules.None, so no standard Lua modules are loaded, and
    /// shared by every instance of this node.
    /// </summary>
    private static readonly Script StoredValueScript = new(CoreModules.None);
    /// <summary>
    /// Service names are matched case-insensitively, so "workspace" also counts as a member.
    /// </summary>
    private static readonly HashSet<string> DataModelServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "Workspace", "Players", "Lighting", "ReplicatedStorage", "ReplicatedFirst",
        "ServerScriptService", "ServerStorage", "StarterGui", "StarterPack",
        "StarterPlayer", "Teams", "Debris", "RunService", "TweenService",
        "ContentProvider", "TeleportService", "MarketplaceService",
        "GamePassService", "BadgeService", "DataStoreService", "PointsService",
        "InsertService", "HttpService", "Chat", "ChatService", "ScriptContext",
        "SoundService", "UserInputService"
    };
    private readonly Dictionary<long, Area3D> _conveyorAreas = new();

    /// <summary>
    /// Six fixed job entries; only the last passes atHome: true, the others keep the default of
    /// false.
    /// </summary>
    private static readonly PizzaJobChoice[] PizzaJobChoices = new[]
    {
        new PizzaJobChoice("Cashier", 21, new Vector3(43.899933f, 5f, 89.49977f)),
        new PizzaJobChoice("Cook", 24, new Vector3(63.50021f, 5f, 72.99988f)),
        new PizzaJobChoice("Pizza Boxer", 106, new Vector3(52.099995f, 5f, 29.199993f)),
        new PizzaJobChoice("Delivery", 23, new Vector3(64.90001f, 5f, -18.199993f)),
        new PizzaJobChoice("Supplier", 1, new Vector3(7.2987475f, 14.2f, -687.49146f)),
        new PizzaJobChoice("House", 194, new Vector3(50.63999f, 5f, 184.99988f), atHome: true)
    };

    /// <summary>
    /// Due when no event is awaited and the wake time has arrived; e.g. WaitingEvent 0 and WakeAt
    /// 5.0 is not due at clock 4.9 but is due at 5.0, and WaitingEvent 3 is never due at any clock.
    /// </summary>
    private bool IsTaskDue(VmTask task)
    {
        return task.WaitingEvent == 0 && task.WakeAt <= _clock;
    }
}
