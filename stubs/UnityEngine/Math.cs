// Stand-in for the Unity engine's math types: only the members that WorldPortal and its host call.
// Not the engine. Quaternions hand on to System.Numerics.
using System;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector2(float x, float y)
{
  public float x = x;
  public float y = y;

  public float magnitude => MathF.Sqrt(x * x + y * y);
}

public struct Vector3(float x, float y, float z)
{
  public float x = x;
  public float y = y;
  public float z = z;

  public static Vector3 zero => new(0, 0, 0);
  public static Vector3 up => new(0, 1, 0);
  public static Vector3 forward => new(0, 0, 1);
  public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
  public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

  public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
  public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
  public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
  public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
  public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
  internal N.Vector3 Numerics => new(x, y, z);
}

public struct Quaternion
{
  private N.Quaternion q;

  public static Quaternion identity => new() { q = N.Quaternion.Identity };

  // The rotation that turns Vector3.forward into forward, keeping Vector3.up up.
  public static Quaternion LookRotation(Vector3 forward)
  {
    var f = N.Vector3.Normalize(forward.Numerics);
    // A forward straight up or down makes this cross product zero and the rotation NaN here,
    // unlike Unity, which still returns a rotation.
    var r = N.Vector3.Normalize(N.Vector3.Cross(N.Vector3.UnitY, f));
    var u = N.Vector3.Cross(f, r);
    // System.Numerics takes row vectors: each row is where one axis goes.
    var m = new N.Matrix4x4(r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0, f.X, f.Y, f.Z, 0, 0, 0, 0, 1);
    return new() { q = N.Quaternion.CreateFromRotationMatrix(m) };
  }

  public static Quaternion Inverse(Quaternion a) => new() { q = N.Quaternion.Inverse(a.q) };
  public static Quaternion operator *(Quaternion a, Quaternion b) => new() { q = a.q * b.q };

  public static Vector3 operator *(Quaternion a, Vector3 v)
  {
    var r = N.Vector3.Transform(v.Numerics, a.q);
    return new(r.X, r.Y, r.Z);
  }
}

public struct Bounds(Vector3 center, Vector3 size)
{
  public Vector3 center = center;
  public Vector3 size = size;
}

public static class Mathf
{
  public const float Rad2Deg = 180f / MathF.PI;
  public const float Deg2Rad = MathF.PI / 180f;

  public static float Abs(float f) => MathF.Abs(f);
  public static float Sin(float f) => MathF.Sin(f);
  public static float Cos(float f) => MathF.Cos(f);
  public static float Atan2(float y, float x) => MathF.Atan2(y, x);
  public static float Min(float a, float b) => MathF.Min(a, b);
  public static int Min(int a, int b) => Math.Min(a, b);
  public static float Max(float a, float b) => MathF.Max(a, b);
  public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
  public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
  public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}

public static class Random
{
  private static readonly System.Random Rng = new();

  public static int Range(int minInclusive, int maxExclusive) => Rng.Next(minInclusive, maxExclusive);
}

public static class LayerMask
{
  /// <summary>
  /// Layers are numbered by place in this list, so "piece" is 2; in Unity the numbers come from the
  /// project's layer settings.
  /// </summary>
  private static readonly string[] Layers = ["Default", "character", "piece", "piece_nonsolid"];

  public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
}

public enum KeyCode
{
  None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
}
