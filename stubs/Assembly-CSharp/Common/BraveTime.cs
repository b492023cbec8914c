// Stand-in for the game's assembly (Assembly-CSharp): the game clock. The time-scale multipliers that objects
// register are multiplied together into Time.timeScale; the scaled delta is then Unity's Time.deltaTime.
using System.Collections.Generic;
using UnityEngine;

public static class BraveTime
{
    private static readonly Dictionary<GameObject, float> s_multipliers = new Dictionary<GameObject, float>();

    public static float DeltaTime { get { return Time.deltaTime; } }
    public static float ScaledTimeSinceStartup { get { return Time.time; } }

    // A source that registers again multiplies its factor in.
    public static void RegisterTimeScaleMultiplier(float multiplier, GameObject source)
    {
        if ((object)source == null) return;
        float current;
        s_multipliers[source] = s_multipliers.TryGetValue(source, out current) ? current * multiplier : multiplier;
        UpdateTimeScale();
    }

    public static void SetTimeScaleMultiplier(float multiplier, GameObject source)
    {
        if ((object)source == null) return;
        s_multipliers[source] = multiplier;
        UpdateTimeScale();
    }

    public static void ClearMultiplier(GameObject source)
    {
        if ((object)source == null || !s_multipliers.Remove(source)) return;
        UpdateTimeScale();
    }

    private static void UpdateTimeScale()
    {
        float scale = 1f;
        foreach (float multiplier in s_multipliers.Values) scale *= multiplier;
        Time.timeScale = scale;
    }
}
