using UnityEngine;

public enum InterpollationCurve
{
    FastIncrease
}

public static class Easing
{
    /// <summary>
    /// Eases value from 0 to total onto 0 to 1 along the curve. FastIncrease rises fast at first
    /// and flattens toward total: 1 - (1 - t)^2.
    /// </summary>
    public static float Interpolate(float value, float total, InterpollationCurve curve)
    {
        float t = Mathf.Clamp01(value / total);

        return 1f - (1f - t) * (1f - t);
    }
}
