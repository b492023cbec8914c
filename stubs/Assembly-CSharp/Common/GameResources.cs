// Stand-in for the game's assembly (Assembly-CSharp): the game's resource loaders and caches, its global item
// ids and the character prefab paths. Plain: the stand-in ships no resources; a load finds only what the host
// program has put among them (Add), and nothing else.
using System.Collections.Generic;
using UnityEngine;

public static class BraveResources
{
    private static readonly Dictionary<string, Object> s_resources = new Dictionary<string, Object>();

    public static Object Load(string path, string extension = ".prefab")
    {
        Object resource;
        return s_resources.TryGetValue(path + extension, out resource) ? resource : null;
    }

    public static T Load<T>(string path, string extension = ".prefab") where T : Object
    {
        return Load(path, extension) as T;
    }

    // The host program's resources, by path and extension.
    public static void Add(string path, string extension, Object resource)
    {
        s_resources[path + extension] = resource;
    }
}

public static class ResourceCache
{
    public static Object Acquire(string resourceName)
    {
        return BraveResources.Load(resourceName);
    }
}

public static class ShaderCache
{
    private static readonly Dictionary<string, Shader> s_cache = new Dictionary<string, Shader>();

    public static Shader Acquire(string shaderName)
    {
        if (shaderName == null) return null;
        Shader shader;
        if (!s_cache.TryGetValue(shaderName, out shader) || shader == null)
        {
            shader = Shader.Find(shaderName);
            s_cache[shaderName] = shader;
        }
        return shader;
    }
}

// The ids of items the code singles out. The stand-in's values lie outside the ids the host's item database
// hands out unless the host sets them.
public static class GlobalItemIds
{
    public static int RobotArm = 10001;
    public static int RobotBalloons = 10002;
    public static int Spice = 10003;
    public static int CathedralCrest = 10004;
    public static int UnfinishedGun = 10005;
    public static int FinishedGun = 10006;
    public static int RatKey = 10007;
}

public class CharacterSelectController : MonoBehaviour
{
    // The resource path of the character's player prefab.
    public static string GetCharacterPathFromIdentity(PlayableCharacters character)
    {
        return "Player" + character;
    }
}
