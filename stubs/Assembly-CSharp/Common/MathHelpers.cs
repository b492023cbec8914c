// Stand-in for the game's assembly (Assembly-CSharp): the game's math helpers and its extension methods on
// Unity's vectors. Plain arithmetic: angles are in degrees, counter-clockwise from +x.
using Dungeonator;
using UnityEngine;

/// <summary>
/// Angle, bounds and rounding helpers in which BraveMathCollege does the arithmetic and the
/// extension classes on Vector2, Vector3 and float mostly forward to it, while the room lookups go
/// through GameManager.Instance and give null when no dungeon data exists.
/// </summary>
public enum VectorConversions
{
    Round,
    Floor,
    Ceil,
}

public static class BraveMathCollege
{
    public static float Atan2Degrees(Vector2 v)
    {
        return Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
    }

    public static Vector2 DegreesToVector(float angle, float magnitude = 1f)
    {
        float radians = angle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radians) * magnitude, Mathf.Sin(radians) * magnitude);
    }

    // The angle in [0, 360).
    public static float ClampAngle360(float angle)
    {
        angle %= 360f;
        return angle < 0f ? angle + 360f : angle;
    }

    // The angle in (-180, 180].
    public static float ClampAngle180(float angle)
    {
        angle = ClampAngle360(angle);
        return angle > 180f ? angle - 360f : angle;
    }

    // The unsigned difference between two angles, in [0, 180].
    public static float AbsAngleBetween(float a, float b)
    {
        return Mathf.Abs(ClampAngle180(a - b));
    }

    public static bool AABBContains(Vector2 min, Vector2 max, Vector2 point)
    {
        return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y;
    }

    // Distance from a point to the rectangle at origin with the given size; zero inside it.
    public static float DistToRectangle(Vector2 point, Vector2 origin, Vector2 dimensions)
    {
        float dx = Mathf.Max(origin.x - point.x, 0f, point.x - (origin.x + dimensions.x));
        float dy = Mathf.Max(origin.y - point.y, 0f, point.y - (origin.y + dimensions.y));
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    public static Vector2 ClampToBounds(Vector2 value, Vector2 min, Vector2 max)
    {
        return new Vector2(Mathf.Clamp(value.x, min.x, max.x), Mathf.Clamp(value.y, min.y, max.y));
    }

    public static float UnboundedLerp(float from, float to, float t)
    {
        return from + (to - from) * t;
    }

    public static float LinearToSmoothStepInterpolate(float from, float to, float t)
    {
        t = Mathf.Clamp01(t);
        return UnboundedLerp(from, to, t * t * (3f - 2f * t));
    }

    public static float QuantizeFloat(float value, float increment)
    {
        return increment > 0f ? Mathf.Round(value / increment) * increment : value;
    }

    // The index of the vector's main direction in IntVector2.Cardinals (up, right, down, left).
    public static int VectorToQuadrant(Vector2 v)
    {
        if (Mathf.Abs(v.x) > Mathf.Abs(v.y)) return v.x > 0f ? 1 : 3;
        return v.y >= 0f ? 0 : 2;
    }

    // The point at the given angle on the ellipse around center with semi-axes a (x) and b (y).
    public static Vector2 GetEllipsePoint(Vector2 center, float a, float b, float angle)
    {
        float radians = angle * Mathf.Deg2Rad;
        return center + new Vector2(a * Mathf.Cos(radians), b * Mathf.Sin(radians));
    }
}

public static class Vector2Extensions
{
    public static IntVector2 ToIntVector2(this Vector2 v, VectorConversions conversion = VectorConversions.Floor)
    {
        switch (conversion)
        {
            case VectorConversions.Round: return new IntVector2(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y));
            case VectorConversions.Ceil: return new IntVector2(Mathf.CeilToInt(v.x), Mathf.CeilToInt(v.y));
            default: return new IntVector2(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y));
        }
    }

    public static float ToAngle(this Vector2 v)
    {
        return BraveMathCollege.Atan2Degrees(v);
    }

    public static Vector3 ToVector3ZUp(this Vector2 v, float z = 0f)
    {
        return new Vector3(v.x, v.y, z);
    }

    // The z is the y plus the offset (depth sorts by height).
    public static Vector3 ToVector3ZisY(this Vector2 v, float zOffset = 0f)
    {
        return new Vector3(v.x, v.y, v.y + zOffset);
    }

    public static Vector2 WithX(this Vector2 v, float x)
    {
        return new Vector2(x, v.y);
    }

    public static Vector2 Quantize(this Vector2 v, float increment)
    {
        return new Vector2(v.x.Quantize(increment), v.y.Quantize(increment));
    }

    public static bool IsWithin(this Vector2 v, Vector2 min, Vector2 max)
    {
        return BraveMathCollege.AABBContains(min, max, v);
    }

    public static RoomHandler GetAbsoluteRoom(this Vector2 v)
    {
        GameManager manager = GameManager.Instance;
        if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return null;
        return manager.Dungeon.data.GetAbsoluteRoomFromPosition(v.ToIntVector2(VectorConversions.Floor));
    }
}

public static class Vector3Extensions
{
    public static Vector2 XY(this Vector3 v)
    {
        return new Vector2(v.x, v.y);
    }

    public static IntVector2 IntXY(this Vector3 v, VectorConversions conversion = VectorConversions.Floor)
    {
        return v.XY().ToIntVector2(conversion);
    }

    public static Vector3 WithY(this Vector3 v, float y)
    {
        return new Vector3(v.x, y, v.z);
    }

    public static Vector3 WithZ(this Vector3 v, float z)
    {
        return new Vector3(v.x, v.y, z);
    }

    public static Vector3 QuantizeFloor(this Vector3 v, float increment)
    {
        if (increment <= 0f) return v;
        return new Vector3(Mathf.Floor(v.x / increment) * increment, Mathf.Floor(v.y / increment) * increment,
            Mathf.Floor(v.z / increment) * increment);
    }

    public static RoomHandler GetAbsoluteRoom(this Vector3 v)
    {
        return v.XY().GetAbsoluteRoom();
    }
}

public static class FloatExtensions
{
    public static float Quantize(this float value, float increment)
    {
        return BraveMathCollege.QuantizeFloat(value, increment);
    }
}
