// Stand-in for the game's assembly (Assembly-CSharp): the game's general helpers (BraveUtility, the generation
// random, GameObject extensions). Plain: each does what its name says; no game logic.
using System.Collections.Generic;
using UnityEngine;

public enum ViewportType
{
    Gameplay,
    Camera,
    Game,
}

public static class BraveUtility
{
    public static bool isLoadingLevel;

    // A viewport point (0..1 on each axis) in world units, through the main camera.
    public static Vector2 ViewportToWorldpoint(Vector2 viewportPos, ViewportType viewportType)
    {
        Camera camera = Camera.main;
        if (camera == null) return Vector2.zero;
        Vector3 world = camera.ScreenToWorldPoint(new Vector3(viewportPos.x * Screen.width, viewportPos.y * Screen.height, 0f));
        return new Vector2(world.x, world.y);
    }

    // The screen position as a fraction of the screen (0..1 on each axis).
    public static Vector2 GetMinimapViewportPosition(Vector2 screenPosition)
    {
        return new Vector2(screenPosition.x / Screen.width, screenPosition.y / Screen.height);
    }

    // Snaps each axis to the nearest 1/unitsPerStep.
    public static Vector3 QuantizeVector(Vector3 vector, float unitsPerStep)
    {
        return new Vector3(Mathf.Round(vector.x * unitsPerStep) / unitsPerStep,
            Mathf.Round(vector.y * unitsPerStep) / unitsPerStep, Mathf.Round(vector.z * unitsPerStep) / unitsPerStep);
    }

    // The vector's larger axis alone (x on a tie).
    public static Vector2 GetMajorAxis(Vector2 vector)
    {
        return Mathf.Abs(vector.x) >= Mathf.Abs(vector.y) ? new Vector2(vector.x, 0f) : new Vector2(0f, vector.y);
    }

    public static void Swap<T>(ref T a, ref T b)
    {
        T temp = a;
        a = b;
        b = temp;
    }

    // Shuffles the list in place and returns it.
    public static List<T> Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            T temp = list[i];
            list[i] = list[j];
            list[j] = temp;
        }
        return list;
    }

    public static T RandomElement<T>(List<T> list)
    {
        return list.Count > 0 ? list[Random.Range(0, list.Count)] : default(T);
    }

    // A new jagged array of the new size holding the old cells that fit.
    public static T[][] MultidimensionalArrayResize<T>(T[][] array, int oldWidth, int oldHeight, int newWidth, int newHeight)
    {
        T[][] result = new T[newWidth][];
        for (int x = 0; x < newWidth; x++)
        {
            result[x] = new T[newHeight];
            if (array == null || x >= oldWidth || x >= array.Length || array[x] == null) continue;
            int rows = Mathf.Min(Mathf.Min(oldHeight, newHeight), array[x].Length);
            for (int y = 0; y < rows; y++) result[x][y] = array[x][y];
        }
        return result;
    }

    public static void EnableEmission(ParticleSystem particleSystem, bool enabled)
    {
        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.enabled = enabled;
    }
}

public static class BraveRandom
{
    private static System.Random m_generationRandom = new System.Random();

    public static bool IgnoreGenerationDifferentiator;
}

public static class GameObjectExtensions
{
    public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
    {
        T component = gameObject.GetComponent<T>();
        return component != null ? component : gameObject.AddComponent<T>();
    }

    public static T[] GetInterfacesInChildren<T>(this GameObject gameObject)
    {
        List<T> result = new List<T>();
        foreach (Component component in gameObject.GetComponentsInChildren<Component>(true))
        {
            if (component is T) result.Add((T)(object)component);
        }
        return result.ToArray();
    }

    public static void SetLayerRecursively(this GameObject gameObject, int layer)
    {
        gameObject.layer = layer;
        Transform transform = gameObject.transform;
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetLayerRecursively(layer);
    }
}

// The game's own pair type (fields First and Second), used in its lists of paired objects.
public class Tuple<T1, T2>
{
    public T1 First;
    public T2 Second;

    public Tuple(T1 first, T2 second)
    {
        First = first;
        Second = second;
    }
}
