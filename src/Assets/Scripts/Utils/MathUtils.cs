/*
 * Float extensions for linear range mapping and power easing, plus a 2D intersection of two
 * infinite lines using the cross product.
 */
using UnityEngine;

public static class MathUtils
{
    public static float Map(this float val, float in_min, float in_max, float out_min, float out_max)
    {
        // Example: Map(5, 0, 10, 0, 100) = 50. Values outside the input range are not clamped, and
        // in_min == in_max divides by zero.
        return (val - in_min) * (out_max - out_min) / (in_max - in_min) + out_min;
    }
    public static float MapZero(this float val, float in_max, float out_max)
    {
        return Map(val, 0f, in_max, 0f, out_max);
    }
    public static float EaseInPow(this float val, int exponent)
    {
        // Example: 0.5 with exponent 2 gives 0.25.
        return val = Mathf.Pow(val, exponent);
    }
    public static Vector2 GetPointOnIntersection(Vector2 aStart, Vector2 aDir, Vector2 bStart, Vector2 bDir)
    {
        // Parallel lines have a zero cross product and return a point at positive infinity.
        var c = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        float x = bStart.x - aStart.x;
        float y = bStart.y - aStart.y;
        float temp = CrossProduct(bDir, aDir);
        if (temp == 0)
            return c;

        // t is the distance along line a in units of aDir. Example: a from (0,0) along (1,0) and b
        // from (2,-1) along (0,1) give temp = -1 and t = 2, so c = (2,0).
        float t = (y * bDir.x - x * bDir.y) / temp;

        c = aStart + aDir * t;
        return c;
    }
    public static float CrossProduct(Vector2 a, Vector2 b)
    {
        return a.x * b.y - a.y * b.x;
    }
}
