// A plain stand-in for the engine's API, written from OrbitalManager.cs's calls: not the engine.
// Vector and matrix maths with the engine's conventions (column vectors, [row, column]).
using System;
using N = System.Numerics;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float sqrMagnitude => x * x + y * y;

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => Mathf.Sqrt((a - b).sqrMagnitude);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    [Serializable]
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        // A vector too short to have a direction normalizes to zero.
        public Vector3 normalized { get { float m = magnitude; return m > 1E-05f ? this / m : zero; } }
        public void Normalize() { this = normalized; }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 ClampMagnitude(Vector3 v, float maxLength) => v.sqrMagnitude > maxLength * maxLength ? v.normalized * maxLength : v;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Equal when closer than 1e-5, as the engine compares vectors.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1E-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        internal N.Vector3 ToNumerics() => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    [Serializable]
    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    }

    [Serializable]
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);

        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    }

    /// <summary>
    /// The engine's Quaternion has public x, y, z and w fields that JsonUtility writes. This one
    /// keeps its value in an internal System.Numerics quaternion and has no Serializable mark, so
    /// the stub JsonUtility drops any Quaternion field.
    /// </summary>
    public struct Quaternion
    {
        internal N.Quaternion q;

        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };

        // The angle is in degrees.
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            return new Quaternion { q = N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.ToNumerics()), angle * Mathf.Deg2Rad) };
        }

        // lhs * rhs applies rhs first.
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => new Quaternion { q = lhs.q * rhs.q };

        internal Quaternion Inverse() => new Quaternion { q = N.Quaternion.Inverse(q) };
        internal Vector3 Rotate(Vector3 v) => Vector3.From(N.Vector3.Transform(v.ToNumerics(), q));
    }

    // Column vectors, indexed [row, column]; held as the transposed System.Numerics matrix, which
    // multiplies row vectors, so both describe the same transform.
    public struct Matrix4x4
    {
        internal N.Matrix4x4 m;

        public static Matrix4x4 identity => new Matrix4x4 { m = N.Matrix4x4.Identity };
        public static Matrix4x4 zero => new Matrix4x4();

        public float this[int row, int column]
        {
            get { return m[column, row]; }
            set { m[column, row] = value; }
        }

        // Translation * rotation * scale: scale applies first.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            return new Matrix4x4 { m = N.Matrix4x4.CreateScale(s.ToNumerics()) * N.Matrix4x4.CreateFromQuaternion(q.q) * N.Matrix4x4.CreateTranslation(pos.ToNumerics()) };
        }

        public Matrix4x4 inverse { get { N.Matrix4x4 result; N.Matrix4x4.Invert(m, out result); return new Matrix4x4 { m = result }; } }
        public float determinant => m.GetDeterminant();

        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.ToNumerics(), m));
        public Vector3 MultiplyVector(Vector3 vector) => Vector3.From(N.Vector3.TransformNormal(vector.ToNumerics(), m));

        internal static Matrix4x4 Multiply(Matrix4x4 lhs, Matrix4x4 rhs) => new Matrix4x4 { m = rhs.m * lhs.m };
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public static class Random
    {
        static readonly System.Random _random = new System.Random();

        // A uniform point inside the sphere of radius 1.
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    // Numbers come from an unseeded System.Random, so results change from run to
                    // run; the engine's Random can be seeded with Random.InitState, which this
                    // stub does not have.
                    var v = new Vector3((float)_random.NextDouble() * 2f - 1f, (float)_random.NextDouble() * 2f - 1f, (float)_random.NextDouble() * 2f - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
