// Stand-in for the Godot 4 engine's C# API: Node, SceneTree, its timers, Viewport and Window.
// The host drives it: ProcessFrame runs one frame, Viewport.PushInput hands an event to _Input.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot
{
    public class Node : GodotObject
    {
        public enum ProcessModeEnum
        {
            Inherit = 0,
            Always = 3,
            Disabled = 4
        }

        public enum InternalMode
        {
            Disabled = 0
        }

        private readonly List<Node> _children = new();
        private Node _parent;
        private bool _readyDone;
        internal SceneTree Tree;

        public StringName Name { get; set; } = "";
        public ProcessModeEnum ProcessMode { get; set; }

        public virtual void _Ready()
        {
        }

        public virtual void _Process(double delta)
        {
        }

        public virtual void _PhysicsProcess(double delta)
        {
        }

        public virtual void _Input(InputEvent @event)
        {
        }

        public SceneTree GetTree() => Tree;
        public Node GetParent() => _parent;

        public Viewport GetViewport()
        {
            for (var node = this; node != null; node = node._parent)
                if (node is Viewport viewport) return viewport;
            return null;
        }

        public Array<Node> GetChildren(bool includeInternal = false)
        {
            var children = new Array<Node>();
            foreach (var child in _children) children.Add(child);
            return children;
        }

        /// <summary>A node added under a node in the tree enters it: NodeAdded is raised for it and each
        /// descendant, then _Ready runs once per node, children first.</summary>
        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node._parent != null) throw new InvalidOperationException($"'{node.Name}' already has a parent.");
            if (node.Name.ToString() == "") node.Name = node.GetClass();
            node._parent = this;
            _children.Add(node);
            if (Tree == null) return;
            node.EnterTree(Tree);
            node.PropagateReady();
        }

        public void RemoveChild(Node node)
        {
            if (!_children.Remove(node)) return;
            node._parent = null;
            foreach (var item in node.SelfAndDescendants()) item.Tree = null;
        }

        public void QueueFree() => SceneTree.FreeQueue.Add(this);

        /// <summary>A new node of the same type with the name, metas, transform and children copied.</summary>
        public Node Duplicate(int flags = 15)
        {
            var copy = (Node)Activator.CreateInstance(GetType());
            copy.Name = Name;
            CopyMetasTo(copy);
            CopyStateTo(copy);
            foreach (var child in _children) copy.AddChild(child.Duplicate(flags));
            return copy;
        }

        internal virtual void CopyStateTo(Node copy)
        {
        }

        internal IEnumerable<Node> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in _children.ToArray())
                foreach (var node in child.SelfAndDescendants())
                    yield return node;
        }

        /// <summary>Inherit takes the parent's mode, so a Disabled node stops its subtree too.</summary>
        internal bool CanProcess()
        {
            for (var node = this; node != null; node = node._parent)
                if (node.ProcessMode != ProcessModeEnum.Inherit) return node.ProcessMode != ProcessModeEnum.Disabled;
            return true;
        }

        internal void Free()
        {
            _parent?.RemoveChild(this);
            foreach (var node in SelfAndDescendants()) node.Freed = true;
        }

        private void EnterTree(SceneTree tree)
        {
            Tree = tree;
            tree.RaiseNodeAdded(this);
            foreach (var child in _children.ToArray()) child.EnterTree(tree);
        }

        private void PropagateReady()
        {
            foreach (var child in _children.ToArray()) child.PropagateReady();
            if (_readyDone || Tree == null) return;
            _readyDone = true;
            _Ready();
        }
    }

    public class SceneTreeTimer : GodotObject
    {
        internal double TimeLeft;

        public event Action Timeout;

        internal void RaiseTimeout() => Timeout?.Invoke();
    }

    public class SceneTree : GodotObject
    {
        internal static readonly Queue<Action> Deferred = new();
        internal static readonly List<Node> FreeQueue = new();
        private readonly List<SceneTreeTimer> _timers = new();

        public delegate void NodeAddedEventHandler(Node node);

        public event NodeAddedEventHandler NodeAdded;

        public SceneTree()
        {
            Deferred.Clear();
            FreeQueue.Clear();
            Root = new Window { Name = "root" };
            Root.Tree = this;
        }

        public Window Root { get; }

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var timer = new SceneTreeTimer { TimeLeft = timeSec };
            _timers.Add(timer);
            return timer;
        }

        /// <summary>Host side: one frame. _PhysicsProcess, the bodies' motion, _Process, due timers,
        /// deferred calls, then the nodes given QueueFree leave the tree.</summary>
        public void ProcessFrame(double delta)
        {
            foreach (var node in ProcessingNodes()) node._PhysicsProcess(delta);
            foreach (var body in ProcessingNodes().OfType<RigidBody3D>()) body.Integrate((float)delta);
            foreach (var node in ProcessingNodes()) node._Process(delta);
            foreach (var timer in _timers.ToArray())
            {
                timer.TimeLeft -= delta;
                if (timer.TimeLeft > 0) continue;
                _timers.Remove(timer);
                timer.RaiseTimeout();
            }
            while (Deferred.Count > 0) Deferred.Dequeue()();
            foreach (var node in FreeQueue.ToArray()) node.Free();
            FreeQueue.Clear();
        }

        internal void RaiseNodeAdded(Node node) => NodeAdded?.Invoke(node);

        internal IEnumerable<Node> ProcessingNodes() => Root.SelfAndDescendants().ToArray().Where(node => node.Tree == this && !node.Freed && node.CanProcess());
    }

    public class Viewport : Node
    {
        private Vector2 _mouse;
        private World3D _world;

        /// <summary>The visible rect never changes size here, so nothing is raised.</summary>
        public event Action SizeChanged
        {
            add { }
            remove { }
        }

        public Rect2 GetVisibleRect() => new() { Size = new Vector2(1280, 720) };
        public Vector2 GetMousePosition() => _mouse;

        /// <summary>The current camera: the first Camera3D in the tree under this viewport.</summary>
        public Camera3D GetCamera3D() => SelfAndDescendants().OfType<Camera3D>().FirstOrDefault(camera => camera.Tree != null);

        /// <summary>Host side: moves the mouse.</summary>
        public void WarpMouse(Vector2 position) => _mouse = position;

        /// <summary>Host side: hands an input event to _Input of the nodes in the tree.</summary>
        public void PushInput(InputEvent @event, bool inLocalCoords = false)
        {
            foreach (var node in Tree.ProcessingNodes()) node._Input(@event);
        }

        internal World3D World => _world ??= new World3D { Viewport = this };
    }

    public class Window : Viewport
    {
    }
}
