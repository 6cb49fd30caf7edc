namespace VoidDrones.Content;

/// <summary>A plain 3D vector, so the parking logic runs without Unity.</summary>
internal readonly struct V3
{
    public readonly float X, Y, Z;

    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static V3 Zero => new V3(0f, 0f, 0f);

    /// <summary>The vector with its height dropped.</summary>
    public V3 Flat => new V3(X, 0f, Z);

    public float Length => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Length 1 the same way; a zero vector (under 1e-5 long) gives zero.</summary>
    public V3 Normalized => Length > 1e-5f ? this * (1f / Length) : Zero;

    /// <summary>The same way, cut to at most max long.</summary>
    public V3 ClampLength(float max) => Length > max ? this * (max / Length) : this;

    public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator *(V3 a, float k) => new V3(a.X * k, a.Y * k, a.Z * k);
}
