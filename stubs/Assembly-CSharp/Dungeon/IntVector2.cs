// Stand-in for the game's assembly (Assembly-CSharp): the integer grid vector and its helpers. Plain; no game logic.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct IntVector2 : IEquatable<IntVector2>, IComparable<IntVector2>
{
    public int x;
    public int y;

    public IntVector2(int x, int y) { this.x = x; this.y = y; }

    public static IntVector2 Zero { get { return new IntVector2(0, 0); } }
    public static IntVector2 One { get { return new IntVector2(1, 1); } }
    public static IntVector2 NegOne { get { return new IntVector2(-1, -1); } }
    public static IntVector2 Up { get { return new IntVector2(0, 1); } }
    public static IntVector2 Down { get { return new IntVector2(0, -1); } }
    public static IntVector2 Left { get { return new IntVector2(-1, 0); } }
    public static IntVector2 Right { get { return new IntVector2(1, 0); } }
    public static readonly IntVector2[] Cardinals = { new IntVector2(0, 1), new IntVector2(1, 0), new IntVector2(0, -1), new IntVector2(-1, 0) };
    public static readonly IntVector2[] CardinalsAndOrdinals =
    {
        new IntVector2(0, 1), new IntVector2(1, 1), new IntVector2(1, 0), new IntVector2(1, -1),
        new IntVector2(0, -1), new IntVector2(-1, -1), new IntVector2(-1, 0), new IntVector2(-1, 1)
    };

    public Vector2 ToVector2() { return new Vector2(x, y); }
    public Vector3 ToVector3() { return new Vector3(x, y, 0f); }
    public Vector2 ToCenterVector2() { return new Vector2(x + 0.5f, y + 0.5f); }
    public Vector3 ToCenterVector3(float z) { return new Vector3(x + 0.5f, y + 0.5f, z); }

    public static float Distance(IntVector2 a, int bx, int by)
    {
        float dx = a.x - bx, dy = a.y - by;
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    public static explicit operator Vector2(IntVector2 v) { return new Vector2(v.x, v.y); }
    public static IntVector2 operator +(IntVector2 a, IntVector2 b) { return new IntVector2(a.x + b.x, a.y + b.y); }
    public static IntVector2 operator -(IntVector2 a, IntVector2 b) { return new IntVector2(a.x - b.x, a.y - b.y); }
    public static IntVector2 operator -(IntVector2 a) { return new IntVector2(-a.x, -a.y); }
    public static IntVector2 operator *(IntVector2 a, int b) { return new IntVector2(a.x * b, a.y * b); }
    public static IntVector2 operator *(int b, IntVector2 a) { return new IntVector2(a.x * b, a.y * b); }
    public static IntVector2 operator /(IntVector2 a, int b) { return new IntVector2(a.x / b, a.y / b); }
    public static bool operator ==(IntVector2 a, IntVector2 b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(IntVector2 a, IntVector2 b) { return !(a == b); }

    public bool Equals(IntVector2 other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is IntVector2 && Equals((IntVector2)obj); }
    public override int GetHashCode() { return x * 100003 + y; }
    public int CompareTo(IntVector2 other) { return x != other.x ? x.CompareTo(other.x) : y.CompareTo(other.y); }

    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class IntVector2EqualityComparer : IEqualityComparer<IntVector2>
{
    public bool Equals(IntVector2 a, IntVector2 b) { return a.x == b.x && a.y == b.y; }
    public int GetHashCode(IntVector2 v) { return v.GetHashCode(); }
}
