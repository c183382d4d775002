// Stand-in for the Unity engine's value types and math (UnityEngine): vectors, rotations,
// bounds, layer masks, simulated time and a seeded random source.
using System;
using System.Collections.Generic;
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 right => new(1, 0, 0);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        internal N.Vector3 N => new(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new(v.X, v.Y, v.Z);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        internal N.Quaternion Q;
        private Quaternion(N.Quaternion q) { Q = q; }

        public static Quaternion identity => new(N.Quaternion.Identity);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(N.Quaternion.Concatenate(b.Q, a.Q));
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.N, q.Q));

        public static Quaternion Inverse(Quaternion q) => new(N.Quaternion.Inverse(q.Q));

        /// <summary>Rotation whose forward (+z) points along the direction; y stays up.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            Vector3 f = forward.normalized;
            float yaw = MathF.Atan2(f.x, f.z);
            float pitch = -MathF.Asin(Math.Clamp(f.y, -1f, 1f));
            return new(N.Quaternion.CreateFromYawPitchRoll(yaw, pitch, 0f));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            new(N.Quaternion.Slerp(a.Q, b.Q, Mathf.Clamp01(t)));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    }

    public struct LayerMask
    {
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Player", "NPC", "NPCTrigger", "Vehicle" };

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    }

    /// <summary>Simulated time, advanced by the engine's frame loop.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// This stub has no timeScale, so unscaledTime always advances by the same delta as time.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run; Unity seeds its generator with a
        /// different value at startup.
        /// </summary>
        private static readonly System.Random _rng = new(9);
        /// <summary>
        /// NextDouble is below 1, so max itself is never returned; Unity's float Range can return
        /// max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
    }
}
