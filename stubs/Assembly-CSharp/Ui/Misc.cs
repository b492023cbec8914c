// Stand-in for the game's assembly (Assembly-CSharp): trail and after-image renderers, visibility helpers, directional
// animation data, behaviour results and the platform layer. Plain state; nothing renders.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

/// <summary>
/// Plain state stands in for game types here, and most methods have empty bodies or return a fixed
/// value. OverridableBool reads true while at least one distinct key is held.
/// AfterImageTrailController pools shadows in two linked lists: with spawnShadows set, each
/// LateUpdate moves one shadow (reused from the inactive list, or new) to the active list, then
/// sends every active shadow back to the inactive list. StickyFrictionManager.Instance makes its
/// own object on first use.
/// </summary>
public enum BehaviorResult { Continue, RunContinuous }

public enum ContinuousBehaviorResult { Continue }

public class OverridableBool
{
    private readonly List<string> m_overrides = new List<string>();

    public bool Value { get { return m_overrides.Count > 0; } }

    public bool HasOverride(string key) { return m_overrides.Contains(key); }

    public void AddOverride(string key)
    {
        if (!m_overrides.Contains(key)) m_overrides.Add(key);
    }

    public void RemoveOverride(string key) { m_overrides.Remove(key); }

    public bool UpdateTimers(float deltaTime) { return false; }
}

public class AfterImageTrailController : BraveBehaviour
{
    private class Shadow
    {
        public tk2dSprite sprite;
        public float timer;
    }

    public bool spawnShadows = true;
    public float shadowTimeDelay = 0.1f;
    public float shadowLifetime = 0.6f;
    public float minTranslation;
    public float maxEmission;
    public float minEmission;
    public float targetHeight;
    public Color dashColor = Color.white;
    public bool UseTargetLayer;
    public string TargetLayer;
    public Shader OptionalImageShader;
    public Shader OverrideImageShader;

    private LinkedList<Shadow> m_activeShadows = new LinkedList<Shadow>();
    private LinkedList<Shadow> m_inactiveShadows = new LinkedList<Shadow>();

    private void SpawnNewShadow()
    {
        Shadow shadow = m_inactiveShadows.Count > 0 ? m_inactiveShadows.First.Value : new Shadow();
        if (m_inactiveShadows.Count > 0) m_inactiveShadows.RemoveFirst();
        m_activeShadows.AddLast(shadow);
    }

    private void LateUpdate()
    {
        if (spawnShadows) SpawnNewShadow();
        while (m_activeShadows.Count > 0)
        {
            m_inactiveShadows.AddLast(m_activeShadows.First.Value);
            m_activeShadows.RemoveFirst();
        }
    }

    private void OnDestroy()
    {
        m_activeShadows.Clear();
        m_inactiveShadows.Clear();
    }
}

public class CustomTrailRenderer : BraveBehaviour
{
    public Material material;
    public float lifeTime = 1f;
    public bool emit = true;

    public void Clear() { }
}

public class TrailController : BraveBehaviour
{
    private void Start() { }
}

public class ObjectVisibilityManager : MonoBehaviour
{
    public RoomHandler parentRoom;

    private List<Component> m_renderers = new List<Component>();
    private GameObject m_owner;

    public void ChangeToVisibility(RoomHandler.VisibilityStatus status, bool useFade = true) { }

    private void ToggleRenderers(bool simpleEnabled, bool allowEngagement = true) { }
}

public class DirectionalAnimation
{
    public enum DirectionType { None }
    public enum FlipType { None }

    public class Info
    {
        public string name;
    }

    public DirectionType Type;
    public string Prefix;

    public Info GetInfo(float angleDegrees, bool frameUpdate = false) { return new Info { name = Prefix }; }

    public string GetAnimationForVector(Vector2 dir) { return Prefix; }
}

public class SerializedPathNode
{
    public IntVector2 position;
}

public class SerializedPath
{
    public List<SerializedPathNode> nodes = new List<SerializedPathNode>();
}

public class StickyFrictionManager : MonoBehaviour
{
    private static StickyFrictionManager m_instance;

    public static StickyFrictionManager Instance
    {
        get
        {
            if (m_instance == null) m_instance = new GameObject("StickyFrictionManager").AddComponent<StickyFrictionManager>();
            return m_instance;
        }
    }

    public void RegisterCustomStickyFriction(float length, float magnitude, bool falloff, bool ignoreFrictReduction = false) { }
}

public class TileSpriteClipper : MonoBehaviour
{
    public void DoClip() { }
}

public class UVScrollTriggerableInitializer : MonoBehaviour
{
    public int NumberFrames;
    public float TimePerFrame;

    public void TriggerAnimation() { }

    public void ResetAnimation() { }
}

public class BulletScriptSource : MonoBehaviour
{
    public AIBulletBank BulletManager;

    public void Initialize() { }

    private void OnDestroy() { }
}

public class PlatformInterface
{
    public void AchievementUnlock(Achievement achievement, int playerIndex = 0) { }
}

public class PortraitSlideSettings
{
    public string bossNameString;
    public string bossSubtitleString;
}
