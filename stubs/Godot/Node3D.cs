// Stand-in for the Godot 4 engine's C# API: Node3D and the 3D nodes and resources the VM uses.
// Transforms go through the parent chain; bodies move by their velocities each physics frame
// (no gravity, no collisions); areas and ray queries test box shapes. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot
{
    public class Node3D : Node
    {
        private Transform3D _transform = Transform3D.Identity;

        public bool Visible { get; set; } = true;

        public Vector3 Position
        {
            get => _transform.Origin;
            set => _transform.Origin = value;
        }

        /// <summary>YXZ Euler angles in radians; setting them keeps the scale.</summary>
        public Vector3 Rotation
        {
            get => _transform.Basis.GetEuler();
            set
            {
                var scale = _transform.Basis.Scale;
                var rotation = Basis.FromEuler(value);
                _transform.Basis = new Basis(rotation.X * scale.X, rotation.Y * scale.Y, rotation.Z * scale.Z);
            }
        }

        public Transform3D GlobalTransform
        {
            get => GetParent() is Node3D parent ? parent.GlobalTransform * _transform : _transform;
            set => _transform = GetParent() is Node3D parent ? parent.GlobalTransform.AffineInverse() * value : value;
        }

        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set => GlobalTransform = new Transform3D(GlobalTransform.Basis, value);
        }

        public Basis GlobalBasis
        {
            get => GlobalTransform.Basis;
            set => GlobalTransform = new Transform3D(value, GlobalTransform.Origin);
        }

        public void RotateObjectLocal(Vector3 axis, float angle) => _transform.Basis = _transform.Basis * new Basis(axis, angle);

        public World3D GetWorld3D() => GetViewport()?.World;

        /// <summary>
        /// Only the transform and Visible carry over to the copy. Subclass state such as a
        /// MeshInstance3D's Mesh, a CollisionShape3D's Shape or a body's velocities stays at its
        /// default. Godot's Duplicate copies those node properties as well.
        /// </summary>
        internal override void CopyStateTo(Node copy)
        {
            ((Node3D)copy)._transform = _transform;
            ((Node3D)copy).Visible = Visible;
        }
    }

    public class Camera3D : Node3D
    {
        private const float VerticalFov = 75f * MathF.PI / 180f;

        public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalPosition;

        /// <summary>The perspective ray through a viewport point, for a 75 degree vertical field of view.</summary>
        public Vector3 ProjectRayNormal(Vector2 screenPoint)
        {
            var size = GetViewport().GetVisibleRect().Size;
            var half = MathF.Tan(VerticalFov / 2);
            var x = (screenPoint.X / size.X * 2 - 1) * half * size.X / size.Y;
            var y = (1 - screenPoint.Y / size.Y * 2) * half;
            return (GlobalBasis * new Vector3(x, y, -1)).Normalized();
        }
    }

    public class CollisionObject3D : Node3D
    {
        private static ulong _nextRid;
        private readonly Rid _rid = new(++_nextRid);

        public uint CollisionLayer { get; set; } = 1;
        public uint CollisionMask { get; set; } = 1;

        public Rid GetRid() => _rid;

        /// <summary>Each CollisionShape3D child is one shape owner, numbered in child order.</summary>
        public uint ShapeFindOwner(int shapeIndex) => (uint)shapeIndex;
        public GodotObject ShapeOwnerGetOwner(uint ownerId) => Shapes().ElementAtOrDefault((int)ownerId);

        internal IEnumerable<CollisionShape3D> Shapes() => GetChildren().OfType<CollisionShape3D>();

        /// <summary>Whether the point lies inside the shape, when it is an enabled box.</summary>
        internal static bool InsideBox(CollisionShape3D shape, Vector3 point)
        {
            // Only an enabled BoxShape3D can contain a point here. Sphere, capsule and cylinder
            // shapes never do, unlike Godot, which tests every shape type.
            if (shape.Disabled || shape.Shape is not BoxShape3D box) return false;
            var local = shape.GlobalTransform.AffineInverse() * point;
            return MathF.Abs(local.X) <= box.Size.X / 2 && MathF.Abs(local.Y) <= box.Size.Y / 2 && MathF.Abs(local.Z) <= box.Size.Z / 2;
        }
    }

    public class Area3D : CollisionObject3D
    {
        public delegate void BodyEnteredEventHandler(Node3D body);

        /// <summary>
        /// The stub raises this event only when the host calls EmitSignalBodyEntered, never when a
        /// body moves into the area. Godot emits it from the physics step.
        /// </summary>
        public event BodyEnteredEventHandler BodyEntered;

        public bool Monitoring { get; set; } = true;
        public bool Monitorable { get; set; } = true;

        /// <summary>Host side: a body entered the area.</summary>
        public void EmitSignalBodyEntered(Node3D body) => BodyEntered?.Invoke(body);

        /// <summary>The bodies in the tree whose global origin lies inside one of the area's box shapes.</summary>
        public Array<Node3D> GetOverlappingBodies()
        {
            var bodies = new Array<Node3D>();
            if (!Monitoring || GetTree() == null) return bodies;
            // Only the body's origin is tested, and neither the area's CollisionMask nor the
            // body's CollisionLayer is checked. Godot overlaps the body's shapes with the area's
            // shapes and filters them by layer and mask.
            foreach (var body in GetTree().Root.SelfAndDescendants().Where(node => node is RigidBody3D or CharacterBody3D).Cast<Node3D>())
                if (Shapes().Any(shape => InsideBox(shape, body.GlobalPosition))) bodies.Add(body);
            return bodies;
        }
    }

    public class RigidBody3D : CollisionObject3D
    {
        private Vector3 _force;

        public Vector3 LinearVelocity { get; set; }
        public Vector3 AngularVelocity { get; set; }
        public float Mass { get; set; } = 1f;
        /// <summary>
        /// Integrate never reads this flag, so it changes nothing here. In Godot it turns on
        /// continuous collision detection for the body.
        /// </summary>
        public bool ContinuousCd { get; set; }

        public void ApplyCentralForce(Vector3 force) => _force += force;

        /// <summary>One physics step: the force of this step changes the velocity, then the body moves and turns.</summary>
        internal void Integrate(float delta)
        {
            LinearVelocity += _force / Mass * delta;
            _force = Vector3.Zero;
            var basis = GlobalBasis;
            var spin = AngularVelocity.Length();
            if (spin > 0) basis = new Basis(AngularVelocity / spin, spin * delta) * basis;
            GlobalTransform = new Transform3D(basis, GlobalPosition + LinearVelocity * delta);
        }
    }

    public class CharacterBody3D : CollisionObject3D
    {
        public Vector3 Velocity { get; set; }
    }

    public class CollisionShape3D : Node3D
    {
        public Shape3D Shape { get; set; }
        public bool Disabled { get; set; }
    }

    public class Shape3D : Resource
    {
    }

    public class BoxShape3D : Shape3D
    {
        public Vector3 Size { get; set; } = Vector3.One;
    }

    public class SphereShape3D : Shape3D
    {
        public float Radius { get; set; } = 0.5f;
    }

    public class CapsuleShape3D : Shape3D
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 2f;
    }

    public class CylinderShape3D : Shape3D
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 2f;
    }

    public class Mesh : Resource
    {
    }

    public class BoxMesh : Mesh
    {
        public Vector3 Size { get; set; } = Vector3.One;
    }

    public class SphereMesh : Mesh
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 1f;
    }

    public class CapsuleMesh : Mesh
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 2f;
    }

    public class CylinderMesh : Mesh
    {
        public float TopRadius { get; set; } = 0.5f;
        public float BottomRadius { get; set; } = 0.5f;
        public float Height { get; set; } = 2f;
    }

    public class Material : Resource
    {
    }

    public class BaseMaterial3D : Material
    {
        public enum TransparencyEnum
        {
            Disabled = 0,
            Alpha = 1
        }

        public enum BillboardModeEnum
        {
            Enabled = 1
        }

        public Color AlbedoColor { get; set; } = Colors.White;
        public TransparencyEnum Transparency { get; set; }
    }

    public class StandardMaterial3D : BaseMaterial3D
    {
    }

    public class GeometryInstance3D : Node3D
    {
        public Material MaterialOverride { get; set; }
    }

    public class MeshInstance3D : GeometryInstance3D
    {
        public Mesh Mesh { get; set; }
    }

    public class Label3D : GeometryInstance3D
    {
        public string Text { get; set; } = "";
    }

    public class SpriteBase3D : GeometryInstance3D
    {
        public bool Centered { get; set; } = true;
        public bool DoubleSided { get; set; } = true;
        public Color Modulate { get; set; } = Colors.White;
        public float PixelSize { get; set; } = 0.01f;
    }

    public class Sprite3D : SpriteBase3D
    {
        public Texture2D Texture { get; set; }
    }

    public class World3D : Resource
    {
        internal Viewport Viewport;

        public PhysicsDirectSpaceState3D DirectSpaceState => new() { World = this };
    }

    public class PhysicsRayQueryParameters3D : GodotObject
    {
        internal Vector3 From;
        internal Vector3 To;
        internal uint CollisionMask;

        public Array<Rid> Exclude { get; set; } = new();

        public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = uint.MaxValue, Array<Rid> exclude = null) =>
            new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new Array<Rid>() };
    }

    public class PhysicsDirectSpaceState3D : GodotObject
    {
        internal World3D World;

        /// <summary>The nearest hit of the ray against the box shapes of the bodies in the tree whose layer
        /// meets the mask, less those excluded; empty when nothing is hit. Areas are not hit.</summary>
        public Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters)
        {
            var best = new Dictionary();
            var bestDistance = float.MaxValue;
            var length = (parameters.To - parameters.From).Length();
            var direction = (parameters.To - parameters.From).Normalized();
            var excluded = parameters.Exclude.ToHashSet();
            foreach (var body in World.Viewport.SelfAndDescendants().OfType<CollisionObject3D>())
            {
                if (body is Area3D || body.Tree == null || (body.CollisionLayer & parameters.CollisionMask) == 0 || excluded.Contains(body.GetRid())) continue;
                var shapes = body.Shapes().ToArray();
                for (var index = 0; index < shapes.Length; index++)
                {
                    // Sphere, capsule and cylinder shapes are skipped, so a ray passes through
                    // them. In Godot such a ray hits them.
                    if (shapes[index].Disabled || shapes[index].Shape is not BoxShape3D box) continue;
                    if (!RayHitsBox(shapes[index].GlobalTransform, box.Size / 2, parameters.From, direction, out var distance, out var normal)) continue;
                    if (distance > length || distance >= bestDistance) continue;
                    bestDistance = distance;
                    best = new Dictionary
                    {
                        ["position"] = parameters.From + direction * distance,
                        ["normal"] = normal,
                        ["collider"] = body,
                        ["shape"] = index,
                        ["rid"] = body.GetRid()
                    };
                }
            }
            return best;
        }

        /// <summary>Slab test in the box's local space; the distance is along the world ray.</summary>
        private static bool RayHitsBox(Transform3D box, Vector3 half, Vector3 from, Vector3 direction, out float distance, out Vector3 normal)
        {
            var inverse = box.AffineInverse();
            var origin = inverse * from;
            var localDirection = inverse.Basis * direction;
            float near = float.MinValue, far = float.MaxValue;
            var nearAxis = 0;
            distance = 0;
            normal = Vector3.Zero;
            for (var axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(localDirection[axis]) < 1e-9f)
                {
                    if (MathF.Abs(origin[axis]) > half[axis]) return false;
                    continue;
                }
                var t1 = (-half[axis] - origin[axis]) / localDirection[axis];
                var t2 = (half[axis] - origin[axis]) / localDirection[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near)
                {
                    near = t1;
                    nearAxis = axis;
                }
                far = MathF.Min(far, t2);
            }
            if (near > far || near < 0) return false;
            distance = near;
            var local = new Vector3(nearAxis == 0 ? 1 : 0, nearAxis == 1 ? 1 : 0, nearAxis == 2 ? 1 : 0) * (localDirection[nearAxis] > 0 ? -1 : 1);
            normal = (box.Basis * local).Normalized();
            return true;
        }
    }
}
