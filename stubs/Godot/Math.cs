// Stand-in for the Godot 4 engine's C# API: vectors, Basis, Quaternion, Transform3D, Color, Mathf,
// Rect2 and Rid, with real results. A Basis is held as its three columns, as Godot's X, Y and Z.
using System;
using System.Globalization;

namespace Godot
{
    public enum EulerOrder
    {
        Xyz = 0,
        Yxz = 2
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero => new(0, 0);

        public float Dot(Vector2 with) => X * with.X + Y * with.Y;
        public float LengthSquared() => Dot(this);
        public float Length() => MathF.Sqrt(LengthSquared());
        public Vector2 Normalized() => LengthSquared() == 0 ? Zero : this / Length();

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
        public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);

        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => FormattableString.Invariant($"({X}, {Y})");
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new(0, 0, 0);
        public static Vector3 One => new(1, 1, 1);
        public static Vector3 Up => new(0, 1, 0);
        public static Vector3 Forward => new(0, 0, -1);

        public float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
        public Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
        public float LengthSquared() => Dot(this);
        public float Length() => MathF.Sqrt(LengthSquared());
        public Vector3 Normalized() => LengthSquared() == 0 ? Zero : this / Length();
        public float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
        public bool IsEqualApprox(Vector3 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);

        internal float this[int axis] => axis == 0 ? X : axis == 1 ? Y : Z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }

    public struct Quaternion
    {
        internal float X;
        internal float Y;
        internal float Z;
        internal float W;

        internal Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Quaternion Slerp(Quaternion to, float weight)
        {
            var cos = X * to.X + Y * to.Y + Z * to.Z + W * to.W;
            var sign = cos < 0 ? -1f : 1f;
            cos *= sign;
            float from = 1 - weight, toWeight = weight * sign;
            if (cos < 0.9999f)
            {
                var omega = MathF.Acos(cos);
                var sin = MathF.Sin(omega);
                from = MathF.Sin((1 - weight) * omega) / sin;
                toWeight = MathF.Sin(weight * omega) / sin * sign;
            }
            return new Quaternion(from * X + toWeight * to.X, from * Y + toWeight * to.Y, from * Z + toWeight * to.Z, from * W + toWeight * to.W);
        }
    }

    public struct Basis
    {
        private Vector3 _x;
        private Vector3 _y;
        private Vector3 _z;

        public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
        {
            _x = column0;
            _y = column1;
            _z = column2;
        }

        /// <summary>A rotation of angle radians about the axis (right-handed).</summary>
        public Basis(Vector3 axis, float angle)
        {
            // Nothing here checks that axis is normalized, so a longer axis gives a skewed, scaled
            // matrix. Godot reports an error for a non-normalized axis when math checks are on.
            float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
            float x = axis.X, y = axis.Y, z = axis.Z;
            _x = new Vector3(t * x * x + c, t * x * y + s * z, t * x * z - s * y);
            _y = new Vector3(t * x * y - s * z, t * y * y + c, t * y * z + s * x);
            _z = new Vector3(t * x * z + s * y, t * y * z - s * x, t * z * z + c);
        }

        public Basis(Quaternion q)
        {
            float x = q.X, y = q.Y, z = q.Z, w = q.W;
            _x = new Vector3(1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y));
            _y = new Vector3(2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x));
            _z = new Vector3(2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y));
        }

        public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

        public Vector3 X { readonly get => _x; set => _x = value; }
        public Vector3 Y { readonly get => _y; set => _y = value; }
        public Vector3 Z { readonly get => _z; set => _z = value; }

        /// <summary>Xyz composes Rx * Ry * Rz; Yxz composes Ry * Rx * Rz.</summary>
        public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
        {
            var x = new Basis(new Vector3(1, 0, 0), euler.X);
            var y = new Basis(new Vector3(0, 1, 0), euler.Y);
            var z = new Basis(new Vector3(0, 0, 1), euler.Z);
            return order == EulerOrder.Xyz ? x * (y * z) : y * (x * z);
        }

        /// <summary>A basis whose -Z looks toward target, with X = up x Z.</summary>
        public static Basis LookingAt(Vector3 target, Vector3 up)
        {
            // A zero target, or an up parallel to target, leaves a zero X column here with no
            // error. Godot reports an error for both cases.
            var z = -target.Normalized();
            var x = up.Cross(z).Normalized();
            return new Basis(x, z.Cross(x), z);
        }

        public readonly Basis Inverse()
        {
            var r0 = _y.Cross(_z);
            var r1 = _z.Cross(_x);
            var r2 = _x.Cross(_y);
            // A zero determinant makes scale infinite here and the inverse fills with infinities
            // or NaN. Godot reports a singular basis instead.
            var scale = 1 / _x.Dot(r0);
            // The rows of the inverse are the cofactor vectors over the determinant.
            return new Basis(new Vector3(r0.X, r1.X, r2.X) * scale, new Vector3(r0.Y, r1.Y, r2.Y) * scale, new Vector3(r0.Z, r1.Z, r2.Z) * scale);
        }

        public readonly Quaternion GetRotationQuaternion()
        {
            // Because Orthonormalized rebuilds Z as X x Y, a mirrored basis (negative determinant)
            // is read here as a rotation with its Z flipped. Godot first negates the whole matrix
            // for a negative determinant, so its quaternion differs for such bases.
            var m = Orthonormalized();
            float trace = m._x.X + m._y.Y + m._z.Z;
            if (trace > 0)
            {
                var s = MathF.Sqrt(trace + 1) * 2;
                return new Quaternion((m._y.Z - m._z.Y) / s, (m._z.X - m._x.Z) / s, (m._x.Y - m._y.X) / s, s / 4);
            }
            if (m._x.X > m._y.Y && m._x.X > m._z.Z)
            {
                var s = MathF.Sqrt(1 + m._x.X - m._y.Y - m._z.Z) * 2;
                return new Quaternion(s / 4, (m._y.X + m._x.Y) / s, (m._z.X + m._x.Z) / s, (m._y.Z - m._z.Y) / s);
            }
            if (m._y.Y > m._z.Z)
            {
                var s = MathF.Sqrt(1 + m._y.Y - m._x.X - m._z.Z) * 2;
                return new Quaternion((m._y.X + m._x.Y) / s, s / 4, (m._z.Y + m._y.Z) / s, (m._z.X - m._x.Z) / s);
            }
            var t = MathF.Sqrt(1 + m._z.Z - m._x.X - m._y.Y) * 2;
            return new Quaternion((m._z.X + m._x.Z) / t, (m._z.Y + m._y.Z) / t, t / 4, (m._x.Y - m._y.X) / t);
        }

        /// <summary>
        /// Plain column lengths, never negative. Godot's GetScale gives the scale the determinant's
        /// sign, so InterpolateWith differs from Godot for mirrored bases.
        /// </summary>
        internal readonly Vector3 Scale => new(_x.Length(), _y.Length(), _z.Length());

        /// <summary>The YXZ Euler angles of the rotation, as Node3D.Rotation reads them.</summary>
        internal readonly Vector3 GetEuler()
        {
            var m = Orthonormalized();
            var m12 = m._z.Y;
            if (m12 >= 1 - 1e-6f) return new Vector3(-MathF.PI / 2, -MathF.Atan2(m._y.X, m._x.X), 0);
            if (m12 <= -(1 - 1e-6f)) return new Vector3(MathF.PI / 2, MathF.Atan2(m._y.X, m._x.X), 0);
            return new Vector3(MathF.Asin(-m12), MathF.Atan2(m._z.X, m._z.Z), MathF.Atan2(m._x.Y, m._y.Y));
        }

        internal readonly Basis Orthonormalized()
        {
            // The original Z column is dropped and Z is rebuilt as X x Y, so the result is always
            // right-handed. Godot's Orthonormalized instead projects the original Z against X and
            // Y, which keeps a mirrored basis left-handed.
            var x = _x.Normalized();
            var y = (_y - x * x.Dot(_y)).Normalized();
            return new Basis(x, y, x.Cross(y));
        }

        public static Basis operator *(Basis a, Basis b) => new(a * b._x, a * b._y, a * b._z);
        public static Vector3 operator *(Basis a, Vector3 v) => a._x * v.X + a._y * v.Y + a._z * v.Z;
    }

    public struct Transform3D
    {
        public Basis Basis;
        public Vector3 Origin;

        public Transform3D(Basis basis, Vector3 origin)
        {
            Basis = basis;
            Origin = origin;
        }

        public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

        public readonly Transform3D AffineInverse()
        {
            var inverse = Basis.Inverse();
            return new Transform3D(inverse, inverse * -Origin);
        }

        /// <summary>Slerps the rotation and lerps the scale and origin.</summary>
        public readonly Transform3D InterpolateWith(Transform3D transform, float weight)
        {
            // The slerped quaternion is not normalized here, unlike Godot's InterpolateWith. When
            // Slerp takes its linear branch, the rotation columns can come out slightly shorter
            // than unit length.
            var rotation = new Basis(Basis.GetRotationQuaternion().Slerp(transform.Basis.GetRotationQuaternion(), weight));
            var scale = Basis.Scale + (transform.Basis.Scale - Basis.Scale) * weight;
            var basis = new Basis(rotation.X * scale.X, rotation.Y * scale.Y, rotation.Z * scale.Z);
            return new Transform3D(basis, Origin + (transform.Origin - Origin) * weight);
        }

        public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
        public static Vector3 operator *(Transform3D a, Vector3 v) => a.Basis * v + a.Origin;
    }

    public struct Color
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>An HTML colour: "rrggbb" or "rrggbbaa", with or without '#'.</summary>
        public Color(string code)
        {
            // Only the six- and eight-digit forms parse here. A three- or four-digit code makes
            // Substring throw, and any other short or invalid text fails to parse. Godot also
            // accepts the short "rgb" and "rgba" forms and named colours such as "red".
            code = code.TrimStart('#');
            float Channel(int index) => int.Parse(code.Substring(index * 2, 2), NumberStyles.HexNumber) / 255f;
            R = Channel(0);
            G = Channel(1);
            B = Channel(2);
            A = code.Length >= 8 ? Channel(3) : 1f;
        }

        public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
        public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);

        public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
        {
            var h = (hue % 1f + 1f) % 1f * 6f;
            var sector = (int)h;
            var f = h - sector;
            float p = value * (1 - saturation), q = value * (1 - saturation * f), t = value * (1 - saturation * (1 - f));
            return sector switch
            {
                0 => new Color(value, t, p, alpha),
                1 => new Color(q, value, p, alpha),
                2 => new Color(p, value, t, alpha),
                3 => new Color(p, q, value, alpha),
                4 => new Color(t, p, value, alpha),
                _ => new Color(value, p, q, alpha)
            };
        }

        public override readonly string ToString() => FormattableString.Invariant($"({R}, {G}, {B}, {A})");
    }

    public static class Colors
    {
        public static Color Black => new(0, 0, 0);
        public static Color White => new(1, 1, 1);
    }

    public static class Mathf
    {
        public const float Pi = MathF.PI;

        public static float Abs(float s) => MathF.Abs(s);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static int RoundToInt(float s) => (int)MathF.Round(s, MidpointRounding.AwayFromZero);

        public static float PosMod(float a, float b)
        {
            var value = a % b;
            return value < 0 != b < 0 && value != 0 ? value + b : value;
        }

        internal static bool IsEqualApprox(float a, float b) => a == b || MathF.Abs(a - b) < MathF.Max(1e-5f * MathF.Abs(a), 1e-5f);
    }

    public struct Rect2
    {
        public Vector2 Size { readonly get; set; }
    }

    public readonly struct Rid : IEquatable<Rid>
    {
        private readonly ulong _id;

        internal Rid(ulong id)
        {
            _id = id;
        }

        public bool Equals(Rid other) => _id == other._id;
        public override bool Equals(object obj) => obj is Rid other && Equals(other);
        public override int GetHashCode() => _id.GetHashCode();
        public override string ToString() => "RID(" + _id + ")";
    }
}
