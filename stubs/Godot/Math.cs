// Stand-in for the Godot engine's C# API (GodotSharp 4.4): vector, colour and transform math, with only the members this mod, the game stand-in and the example host call; no renderer.
using System;

namespace Godot
{
    public enum EulerOrder : long { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

    public static class Mathf
    {
        public const float Pi = MathF.PI, Tau = MathF.PI * 2f, Epsilon = 1e-06f;
        public static int Abs(int s) => Math.Abs(s);
        public static float Abs(float s) => Math.Abs(s);
        public static double Abs(double s) => Math.Abs(s);
        public static float Acos(float s) => MathF.Acos(s);
        public static double Acos(double s) => Math.Acos(s);
        public static float Asin(float s) => MathF.Asin(s);
        public static double Asin(double s) => Math.Asin(s);
        public static float Atan(float s) => MathF.Atan(s);
        public static double Atan(double s) => Math.Atan(s);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static double Atan2(double y, double x) => Math.Atan2(y, x);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static float Cos(float s) => MathF.Cos(s);
        public static double Cos(double s) => Math.Cos(s);
        public static float Sin(float s) => MathF.Sin(s);
        public static double Sin(double s) => Math.Sin(s);
        public static float DegToRad(float deg) => deg * (Pi / 180f);
        public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
        public static float RadToDeg(float rad) => rad * (180f / Pi);
        public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
        public static float Exp(float s) => MathF.Exp(s);
        public static double Exp(double s) => Math.Exp(s);
        public static float Log(float s) => MathF.Log(s);
        public static double Log(double s) => Math.Log(s);
        public static float Floor(float s) => MathF.Floor(s);
        public static double Floor(double s) => Math.Floor(s);
        public static int FloorToInt(float s) => (int)MathF.Floor(s);
        public static int FloorToInt(double s) => (int)Math.Floor(s);
        public static int RoundToInt(float s) => (int)MathF.Round(s);
        public static int RoundToInt(double s) => (int)Math.Round(s);
        public static bool IsEqualApprox(float a, float b) => a == b || Math.Abs(a - b) < Math.Max(Epsilon * Math.Abs(a), Epsilon);
        public static bool IsEqualApprox(double a, double b) => a == b || Math.Abs(a - b) < Math.Max(1e-14 * Math.Abs(a), 1e-14);
        public static bool IsEqualApprox(float a, float b, float tolerance) => a == b || Math.Abs(a - b) < tolerance;
        public static bool IsEqualApprox(double a, double b, double tolerance) => a == b || Math.Abs(a - b) < tolerance;
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
        public static float LerpAngle(float from, float to, float weight)
        {
            float d = (to - from) % Tau;
            return from + ((2f * d) % Tau - d) * weight;
        }
        public static double LerpAngle(double from, double to, double weight)
        {
            double tau = Math.PI * 2, d = (to - from) % tau;
            return from + ((2 * d) % tau - d) * weight;
        }
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static double Max(double a, double b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static double Min(double a, double b) => a < b ? a : b;
        public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static double PosMod(double a, double b) { double c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static float Pow(float x, float y) => MathF.Pow(x, y);
        public static double Pow(double x, double y) => Math.Pow(x, y);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static double Sqrt(double s) => Math.Sqrt(s);
        public static float SmoothStep(float from, float to, float weight)
        {
            if (IsEqualApprox(from, to)) return from;
            float x = Clamp((weight - from) / (to - from), 0f, 1f);
            return x * x * (3f - 2f * x);
        }
        public static double SmoothStep(double from, double to, double weight)
        {
            if (IsEqualApprox(from, to)) return from;
            double x = Clamp((weight - from) / (to - from), 0.0, 1.0);
            return x * x * (3.0 - 2.0 * x);
        }
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => new Vector2(0, 0);
        public static Vector2 One => new Vector2(1, 1);
        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public Vector2 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
        public static Vector2 operator +(Vector2 left, Vector2 right) => new Vector2(left.X + right.X, left.Y + right.Y);
        public static Vector2 operator -(Vector2 left, Vector2 right) => new Vector2(left.X - right.X, left.Y - right.Y);
        public static Vector2 operator -(Vector2 vec) => new Vector2(-vec.X, -vec.Y);
        public static Vector2 operator *(Vector2 vec, float scale) => new Vector2(vec.X * scale, vec.Y * scale);
        public static Vector2 operator *(float scale, Vector2 vec) => vec * scale;
        public static Vector2 operator *(Vector2 left, Vector2 right) => new Vector2(left.X * right.X, left.Y * right.Y);
        public static Vector2 operator /(Vector2 vec, float divisor) => new Vector2(vec.X / divisor, vec.Y / divisor);
        public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new Vector2(vec.X / divisorv.X, vec.Y / divisorv.Y);
        public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
        public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);
        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
        public string ToString(string format) => $"({X.ToString(format)}, {Y.ToString(format)})";
    }

    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X, Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public static explicit operator Vector2I(Vector2 value) => new Vector2I((int)value.X, (int)value.Y);
        public static implicit operator Vector2(Vector2I value) => new Vector2(value.X, value.Y);
        public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
        public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
        public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2I v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new Vector3(0, 0, 0);
        public static Vector3 One => new Vector3(1, 1, 1);
        public static Vector3 Up => new Vector3(0, 1, 0);
        public static Vector3 Down => new Vector3(0, -1, 0);
        public static Vector3 Right => new Vector3(1, 0, 0);
        public static Vector3 Left => new Vector3(-1, 0, 0);
        public static Vector3 Forward => new Vector3(0, 0, -1);
        public static Vector3 Back => new Vector3(0, 0, 1);
        public readonly Vector3 Cross(Vector3 with) => new Vector3(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
        public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
        public readonly float DistanceTo(Vector3 to) => (to - this).Length();
        public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
        public readonly Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
        public readonly Vector3 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
        public readonly bool IsEqualApprox(Vector3 to) => Mathf.IsEqualApprox(X, to.X) && Mathf.IsEqualApprox(Y, to.Y) && Mathf.IsEqualApprox(Z, to.Z);
        public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static Vector3 operator -(Vector3 vec) => new Vector3(-vec.X, -vec.Y, -vec.Z);
        public static Vector3 operator *(Vector3 vec, float scale) => new Vector3(vec.X * scale, vec.Y * scale, vec.Z * scale);
        public static Vector3 operator *(float scale, Vector3 vec) => vec * scale;
        public static Vector3 operator *(Vector3 left, Vector3 right) => new Vector3(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
        public static Vector3 operator /(Vector3 vec, float divisor) => new Vector3(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
        public static Vector3 operator /(Vector3 vec, Vector3 divisorv) => new Vector3(vec.X / divisorv.X, vec.Y / divisorv.Y, vec.Z / divisorv.Z);
        public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
        public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);
        public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override readonly bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override readonly string ToString() => $"({X}, {Y}, {Z})";
        public readonly string ToString(string format) => $"({X.ToString(format)}, {Y.ToString(format)}, {Z.ToString(format)})";
    }

    public struct Vector4 : IEquatable<Vector4>
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static bool operator ==(Vector4 left, Vector4 right) => left.Equals(right);
        public static bool operator !=(Vector4 left, Vector4 right) => !left.Equals(right);
        public bool Equals(Vector4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
        public override bool Equals(object obj) => obj is Vector4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override string ToString() => $"({X}, {Y}, {Z}, {W})";
    }

    public struct Color : IEquatable<Color>
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }
        public readonly Color Darkened(float amount) => new Color(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);
        public readonly Color Lightened(float amount) => new Color(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);
        public readonly Color Lerp(Color to, float weight) =>
            new Color(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
        public static Color operator *(Color color, float scale) => new Color(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
        public static Color operator *(float scale, Color color) => color * scale;
        public static Color operator *(Color left, Color right) => new Color(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
        public static bool operator ==(Color left, Color right) => left.Equals(right);
        public static bool operator !=(Color left, Color right) => !left.Equals(right);
        public readonly string ToHtml(bool includeAlpha = true)
        {
            static string H(float c) => ((int)MathF.Round(Math.Clamp(c, 0f, 1f) * 255f)).ToString("x2");
            return H(R) + H(G) + H(B) + (includeAlpha ? H(A) : "");
        }
        public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
        public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
    }

    public static class Colors
    {
        public static Color White => new Color(1, 1, 1);
        public static Color Black => new Color(0, 0, 0);
    }

    /// <summary>A 3×3 matrix stored as its three columns: the X, Y and Z axes.</summary>
    public struct Basis : IEquatable<Basis>
    {
        private Vector3 _x, _y, _z;
        public Vector3 X { readonly get => _x; set => _x = value; }
        public Vector3 Y { readonly get => _y; set => _y = value; }
        public Vector3 Z { readonly get => _z; set => _z = value; }
        public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { _x = column0; _y = column1; _z = column2; }
        public Basis(Vector3 axis, float angle)
        {
            // The axis is normalized here, so an axis of any nonzero length works. GodotSharp's
            // constructor uses the axis as given and expects it to be normalized, and its
            // Vector3.Rotated throws for an axis that is not normalized.
            Vector3 a = axis.Normalized();
            float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
            _x = new Vector3(t * a.X * a.X + c, t * a.X * a.Y + s * a.Z, t * a.X * a.Z - s * a.Y);
            _y = new Vector3(t * a.X * a.Y - s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z + s * a.X);
            _z = new Vector3(t * a.X * a.Z + s * a.Y, t * a.Y * a.Z - s * a.X, t * a.Z * a.Z + c);
        }
        public static Basis Identity => new Basis(Vector3.Right, Vector3.Up, Vector3.Back);
        public static Basis FromScale(Vector3 scale) => new Basis(new Vector3(scale.X, 0, 0), new Vector3(0, scale.Y, 0), new Vector3(0, 0, scale.Z));

        /// <summary>Rotations about the axes applied in the named order, e.g. Yxz = Ry * Rx * Rz.</summary>
        public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
        {
            Basis rx = new Basis(Vector3.Right, euler.X), ry = new Basis(Vector3.Up, euler.Y), rz = new Basis(Vector3.Back, euler.Z);
            Basis R(char c) => c == 'X' ? rx : c == 'Y' ? ry : rz;
            string o = order.ToString().ToUpperInvariant();
            return R(o[0]) * R(o[1]) * R(o[2]);
        }

        /// <summary>Euler angles; only the Yxz order (Godot's default) is computed.</summary>
        public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
        {
            // Godot computes Euler angles for all six orders. This stub throws for any order other
            // than Yxz.
            if (order != EulerOrder.Yxz) throw new NotSupportedException("Stand-in computes Yxz Euler angles only.");
            Basis m = Orthonormalized();
            float m12 = m._z.Y;
            if (m12 < 0.9999999f && m12 > -0.9999999f)
                return new Vector3(MathF.Asin(-m12), MathF.Atan2(m._z.X, m._z.Z), MathF.Atan2(m._x.Y, m._y.Y));
            return new Vector3(m12 < 0 ? Mathf.Pi / 2 : -Mathf.Pi / 2, MathF.Atan2(-m._x.Z, m._x.X), 0);
        }

        public readonly Vector3 Scale
        {
            get
            {
                float s = Determinant() < 0 ? -1f : 1f;
                return new Vector3(_x.Length(), _y.Length(), _z.Length()) * s;
            }
        }

        public readonly float Determinant() => _x.Dot(_y.Cross(_z));

        public readonly Basis Transposed() =>
            new Basis(new Vector3(_x.X, _y.X, _z.X), new Vector3(_x.Y, _y.Y, _z.Y), new Vector3(_x.Z, _y.Z, _z.Z));

        public readonly Basis Inverse()
        {
            // Godot reports an error for a basis whose determinant is 0. Here the division by zero
            // leaves infinite or NaN entries, and AffineInverse inherits them.
            float det = Determinant();
            Vector3 r0 = _y.Cross(_z) / det, r1 = _z.Cross(_x) / det, r2 = _x.Cross(_y) / det;
            return new Basis(r0, r1, r2).Transposed();
        }

        public readonly Basis Orthonormalized()
        {
            Vector3 x = _x.Normalized();
            Vector3 y = (_y - x * x.Dot(_y)).Normalized();
            Vector3 z = (_z - x * x.Dot(_z) - y * y.Dot(_z)).Normalized();
            return new Basis(x, y, z);
        }

        /// <summary>Scales the rows, i.e. FromScale(scale) * this.</summary>
        public readonly Basis Scaled(Vector3 scale) => new Basis(_x * scale, _y * scale, _z * scale);

        /// <summary>A basis whose -Z (or +Z with useModelFront) points at target.</summary>
        public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            // Godot rejects a zero target, a zero up, and a target parallel to up. Here each of
            // these yields a degenerate basis whose X and Y axes are zero.
            Vector3 z = -target.Normalized();
            if (useModelFront) z = -z;
            Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
            return new Basis(x, z.Cross(x), z);
        }

        public static Basis operator *(Basis left, Basis right) => new Basis(left * right._x, left * right._y, left * right._z);
        public static Vector3 operator *(Basis basis, Vector3 vector) => basis._x * vector.X + basis._y * vector.Y + basis._z * vector.Z;
        public static Vector3 operator *(Vector3 vector, Basis basis) => new Vector3(basis._x.Dot(vector), basis._y.Dot(vector), basis._z.Dot(vector));
        public static bool operator ==(Basis left, Basis right) => left.Equals(right);
        public static bool operator !=(Basis left, Basis right) => !left.Equals(right);
        public readonly bool Equals(Basis other) => _x == other._x && _y == other._y && _z == other._z;
        public override readonly bool Equals(object obj) => obj is Basis b && Equals(b);
        public override readonly int GetHashCode() => HashCode.Combine(_x, _y, _z);
        public override readonly string ToString() => $"[X: {_x}, Y: {_y}, Z: {_z}]";
    }

    public struct Transform3D : IEquatable<Transform3D>
    {
        public Basis Basis;
        public Vector3 Origin;
        public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
        public Transform3D(Vector3 column0, Vector3 column1, Vector3 column2, Vector3 origin) { Basis = new Basis(column0, column1, column2); Origin = origin; }
        public static Transform3D Identity => new Transform3D(Basis.Identity, Vector3.Zero);
        public readonly Transform3D AffineInverse() { Basis b = Basis.Inverse(); return new Transform3D(b, b * -Origin); }
        public readonly Transform3D Inverse() { Basis b = Basis.Transposed(); return new Transform3D(b, b * -Origin); }
        public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false) =>
            new Transform3D(Basis.LookingAt(target - Origin, up, useModelFront), Origin);
        public static Transform3D operator *(Transform3D left, Transform3D right) => new Transform3D(left.Basis * right.Basis, left * right.Origin);
        public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;
        public static Aabb operator *(Transform3D transform, Aabb aabb)
        {
            Aabb r = new Aabb(transform * aabb.GetEndpoint(0), Vector3.Zero);
            for (int i = 1; i < 8; i++) r = r.Expand(transform * aabb.GetEndpoint(i));
            return r;
        }
        public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
        public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);
        public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
        public override readonly bool Equals(object obj) => obj is Transform3D t && Equals(t);
        public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
        public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
    }

    public struct Aabb : IEquatable<Aabb>
    {
        public Vector3 Position { readonly get; set; }
        public Vector3 Size { readonly get; set; }
        public Vector3 End { readonly get => Position + Size; set => Size = value - Position; }
        public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
        public readonly Aabb Expand(Vector3 point)
        {
            Vector3 a = Position, b = End;
            a = new Vector3(Math.Min(a.X, point.X), Math.Min(a.Y, point.Y), Math.Min(a.Z, point.Z));
            b = new Vector3(Math.Max(b.X, point.X), Math.Max(b.Y, point.Y), Math.Max(b.Z, point.Z));
            return new Aabb(a, b - a);
        }
        public readonly Aabb Merge(Aabb with) => Expand(with.Position).Expand(with.End);
        /// <summary>Corner idx: bit 2 picks the far X, bit 1 the far Y, bit 0 the far Z.</summary>
        public readonly Vector3 GetEndpoint(int idx)
        {
            if (idx < 0 || idx > 7) throw new ArgumentOutOfRangeException(nameof(idx));
            Vector3 p = Position, s = Size;
            return new Vector3((idx & 4) != 0 ? p.X + s.X : p.X, (idx & 2) != 0 ? p.Y + s.Y : p.Y, (idx & 1) != 0 ? p.Z + s.Z : p.Z);
        }
        public static bool operator ==(Aabb left, Aabb right) => left.Equals(right);
        public static bool operator !=(Aabb left, Aabb right) => !left.Equals(right);
        public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
        public override readonly bool Equals(object obj) => obj is Aabb a && Equals(a);
        public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
        public override readonly string ToString() => $"{Position}, {Size}";
    }

    public struct Rect2 : IEquatable<Rect2>
    {
        public Vector2 Position { readonly get; set; }
        public Vector2 Size { readonly get; set; }
        public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
        public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
        public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
        public override readonly bool Equals(object obj) => obj is Rect2 r && Equals(r);
        public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
        public override readonly string ToString() => $"{Position}, {Size}";
    }

    public struct Rect2I : IEquatable<Rect2I>
    {
        public Vector2I Position { readonly get; set; }
        public Vector2I Size { readonly get; set; }
        public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
        public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }
        public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
        public override readonly bool Equals(object obj) => obj is Rect2I r && Equals(r);
        public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
        public override readonly string ToString() => $"{Position}, {Size}";
    }

    /// <summary>A handle to a server-side resource; the stand-in only numbers them.</summary>
    public readonly struct Rid : IEquatable<Rid>
    {
        private static ulong _next;
        private readonly ulong _id;
        internal Rid(ulong id) { _id = id; }
        internal static Rid Make() => new Rid(System.Threading.Interlocked.Increment(ref _next));
        public ulong Id => _id;
        public bool IsValid => _id != 0;
        public bool Equals(Rid other) => _id == other._id;
        public override bool Equals(object obj) => obj is Rid r && Equals(r);
        public override int GetHashCode() => _id.GetHashCode();
        public override string ToString() => $"RID({_id})";
    }
}
