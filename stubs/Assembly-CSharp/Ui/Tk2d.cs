// Stand-in for the game's assembly (Assembly-CSharp): the tk2d sprite and animation types, sprite outlines and depth
// sorting. Plain state; draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

public class tk2dSpriteDefinition
{
    public enum ColliderType { Unset, None, Box, Mesh }
    public enum PhysicsEngine { Physics3D, Physics2D, Physics }
    public enum FlipMode { None, Tk2d, TPackerCW }

    public class AttachPoint
    {
        public string name = string.Empty;
        public Vector3 position;
        public float angle;
    }

    public string name = string.Empty;
    public int materialId;
    public Material material;
    public Material materialInst;
    public Vector2[] uvs = new Vector2[0];
    public Vector3 position0;
    public Vector3 position1;
    public Vector3 position2;
    public Vector3 position3;
    public Vector3 boundsDataCenter;
    public Vector3 boundsDataExtents;
    public Vector3 untrimmedBoundsDataCenter;
    public Vector3 untrimmedBoundsDataExtents;
    public ColliderType colliderType;
    public PhysicsEngine physicsEngine;
    public FlipMode flipped;
    public bool extractRegion;
    public int regionX;
    public int regionY;
    public int regionW;
    public int regionH;
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public string spriteCollectionName = string.Empty;
    public string spriteCollectionGUID = string.Empty;
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public Material[] materials = new Material[0];
    public Material[] materialInsts = new Material[0];
    public Texture[] textures = new Texture[0];

    public tk2dSpriteCollectionData inst { get { return this; } }

    public tk2dSpriteDefinition.AttachPoint[] GetAttachPoints(int spriteId) { return null; }

    public int GetSpriteIdByName(string name)
    {
        if (spriteDefinitions == null) return -1;
        for (int i = 0; i < spriteDefinitions.Length; i++)
            if (spriteDefinitions[i] != null && spriteDefinitions[i].name == name) return i;
        return -1;
    }

    public bool CheckInBoundsAndValid(int spriteId)
    {
        return spriteDefinitions != null && spriteId >= 0 && spriteId < spriteDefinitions.Length && spriteDefinitions[spriteId] != null;
    }


    /// <summary>
    /// Only the names are kept: the size, regions and anchors are ignored, so every definition has
    /// zero bounds, no uvs and no material. The tk2d library instead builds each sprite's geometry,
    /// uvs and material from its region of the texture.
    /// </summary>
    public static tk2dSpriteCollectionData CreateFromTexture(Texture texture, tk2dSpriteCollectionSize size, string[] names, Rect[] regions, Vector2[] anchors)
    {
        var go = new GameObject("SpriteCollection");
        var data = go.AddComponent<tk2dSpriteCollectionData>();
        data.textures = new[] { texture };
        int n = names == null ? 0 : names.Length;
        data.spriteDefinitions = new tk2dSpriteDefinition[n];
        for (int i = 0; i < n; i++) data.spriteDefinitions[i] = new tk2dSpriteDefinition { name = names[i] };
        return data;
    }
}

public class tk2dSpriteCollectionSize
{
    /// <summary>
    /// The argument is ignored and nothing is stored, unlike tk2d, where the size carries the
    /// pixels-per-meter scale used to build sprite geometry.
    /// </summary>
    public static tk2dSpriteCollectionSize PixelsPerMeter(float pixelsPerMeter) { return new tk2dSpriteCollectionSize(); }
}

public class tk2dBaseSprite : BraveBehaviour
{
    public enum Anchor { LowerLeft, LowerCenter, LowerRight, MiddleLeft, MiddleCenter, MiddleRight, UpperLeft, UpperCenter, UpperRight }
    public enum SpriteMaterialOverrideMode { NONE, OVERRIDE_MATERIAL_SIMPLE, OVERRIDE_MATERIAL_COMPLEX, SHARED_MATERIAL_PER_FRAME }

    protected tk2dSpriteCollectionData collection;
    protected int _spriteId;
    protected Color _color = Color.white;
    protected Vector3 _scale = Vector3.one;

    // The sprite is drawn by the mesh renderer it requires on its object.
    private void Awake() { if (GetComponent<Renderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
    public float HeightOffGround;
    public bool usesOverrideMaterial;
    public SpriteMaterialOverrideMode OverrideMaterialMode;
    public bool IsPerpendicular;
    public bool ignoresTiltworldDepth;
    public bool depthUsesTrimmedBounds;
    public bool independentOrientation;
    public bool automaticallyManagesDepth = true;
    public bool IsOutlineSprite;
    public bool GenerateUV2;
    public bool IsZDepthDirty;
    public bool hasOffScreenCachedUpdate;
    public int offScreenCachedID;
    public float AdditionalFlatForwardPercentage;
    public float AdditionalPerpForwardPercentage;
    public int SortingOrder;
    public tk2dBaseSprite attachParent;
    private List<tk2dBaseSprite> attachedRenderers = new List<tk2dBaseSprite>();

    public tk2dSpriteCollectionData Collection
    {
        get { return collection; }
        set { collection = value; }
    }

    public int spriteId
    {
        get { return _spriteId; }
        set { _spriteId = value; }
    }

    public Color color
    {
        get { return _color; }
        set { _color = value; }
    }

    public Vector3 scale
    {
        get { return _scale; }
        set { _scale = value; }
    }

    public bool FlipX
    {
        get { return _scale.x < 0f; }
        set { _scale.x = value ? -Mathf.Abs(_scale.x) : Mathf.Abs(_scale.x); }
    }

    public bool FlipY
    {
        get { return _scale.y < 0f; }
        set { _scale.y = value ? -Mathf.Abs(_scale.y) : Mathf.Abs(_scale.y); }
    }

    public tk2dSpriteDefinition CurrentSprite
    {
        get { return collection != null && collection.CheckInBoundsAndValid(_spriteId) ? collection.spriteDefinitions[_spriteId] : null; }
    }

    private Vector2 Corner(float fx, float fy)
    {
        Bounds b = GetBounds();
        Vector3 p = transform != null ? transform.position : Vector3.zero;
        return new Vector2(p.x + b.min.x + b.size.x * fx, p.y + b.min.y + b.size.y * fy);
    }

    public Vector2 WorldCenter { get { return Corner(0.5f, 0.5f); } }
    public Vector2 WorldBottomLeft { get { return Corner(0f, 0f); } }
    public Vector2 WorldBottomCenter { get { return Corner(0.5f, 0f); } }
    public Vector2 WorldTopCenter { get { return Corner(0.5f, 1f); } }
    public Vector2 WorldTopRight { get { return Corner(1f, 1f); } }

    public void SetSprite(int newSpriteId) { spriteId = newSpriteId; }

    /// <summary>
    /// A name that is not in the collection sets spriteId to -1 here; tk2d instead logs an error,
    /// keeps the current sprite and returns false.
    /// </summary>
    public void SetSprite(string spriteName)
    {
        if (collection != null) spriteId = collection.GetSpriteIdByName(spriteName);
    }

    public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
    {
        collection = newCollection;
        spriteId = newSpriteId;
    }


    public Bounds GetBounds()
    {
        tk2dSpriteDefinition def = CurrentSprite;
        return def == null ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds(def.boundsDataCenter, def.boundsDataExtents * 2f);
    }

    public Bounds GetUntrimmedBounds()
    {
        tk2dSpriteDefinition def = CurrentSprite;
        return def == null ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds(def.untrimmedBoundsDataCenter, def.untrimmedBoundsDataExtents * 2f);
    }

    /// <summary>
    /// The anchor is ignored and the transform moves straight to the position; the real method
    /// offsets the sprite so that the chosen anchor point of its bounds lands on the position.
    /// </summary>
    public void PlaceAtPositionByAnchor(Vector3 position, Anchor anchor)
    {
        if (transform != null) transform.position = position;
    }

    public void PlaceAtLocalPositionByAnchor(Vector3 position, Anchor anchor)
    {
        if (transform != null) transform.localPosition = position;
    }

    public void AttachRenderer(tk2dBaseSprite attachment)
    {
        if (attachment == null || attachedRenderers.Contains(attachment)) return;
        attachedRenderers.Add(attachment);
        attachment.attachParent = this;
    }

    public void DetachRenderer(tk2dBaseSprite attachment)
    {
        attachedRenderers.Remove(attachment);
        if (attachment != null && attachment.attachParent == this) attachment.attachParent = null;
    }

    public void UpdateZDepth() { IsZDepthDirty = false; }

    public void UpdateZDepthAttached(float parentDepth, float parentWorldY, bool parentPerpendicular) { IsZDepthDirty = false; }

    public void ForceUpdateMaterial() { UpdateMaterial(); }

    protected virtual void UpdateMaterial() { }

    public void ForceRotationRebuild() { }

    /// <summary>
    /// Build and ForceBuild do nothing, so no mesh is made and changes to the sprite, color or
    /// scale never reach a renderer; tk2d rebuilds the mesh from the current sprite definition.
    /// </summary>
    public void ForceBuild() { }

    public virtual void Build() { }

    protected virtual void Update() { }

    public static T AddComponent<T>(GameObject go, tk2dSpriteCollectionData spriteCollection, int spriteId) where T : tk2dBaseSprite
    {
        T sprite = go.AddComponent<T>();
        sprite.SetSprite(spriteCollection, spriteId);
        return sprite;
    }

}

public class tk2dSprite : tk2dBaseSprite
{
    public override void Build() { base.Build(); }

    protected override void Update() { base.Update(); }

    public static tk2dSprite AddComponent(GameObject go, tk2dSpriteCollectionData spriteCollection, int spriteId)
    {
        return AddComponent<tk2dSprite>(go, spriteCollection, spriteId);
    }

}

public class tk2dSlicedSprite : tk2dBaseSprite
{
    public Vector2 dimensions = new Vector2(50f, 50f);
    public Anchor anchor;
    public Vector2 anchorOffset;
    public bool BorderOnly;
    public bool TileStretchedSprites;
    public bool CreateBoxCollider;
    public float borderTop;
    public float borderBottom;
    public float borderLeft;
    public float borderRight;
    public float borderCornerBottom;
}

public class tk2dTiledSprite : tk2dBaseSprite
{
    public Vector2 dimensions = new Vector2(50f, 50f);
    public Anchor anchor;
    public bool CreateBoxCollider;
}

public class tk2dSpriteAnimationFrame
{
    public tk2dSpriteCollectionData spriteCollection;
    public int spriteId;
    public bool triggerEvent;
    public string eventInfo = string.Empty;
    public string eventAudio = string.Empty;
    public string eventVfx = string.Empty;
    public string eventStopVfx = string.Empty;
    public tk2dSpriteAnimationFrame.OutlineModifier eventOutline;
    public bool invulnerableFrame;
    public bool groundedFrame = true;

    public enum OutlineModifier { Unspecified, TurnOn, TurnOff }
}

public class tk2dSpriteAnimationClip
{
    public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomFrame, RandomLoop, Single, LoopFidget }

    public string name = string.Empty;
    public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
    public float fps = 30f;
    public int loopStart;
    public WrapMode wrapMode;

    public float BaseClipLength { get { return fps <= 0f || frames == null ? 0f : frames.Length / fps; } }

    public tk2dSpriteAnimationFrame GetFrame(int frame) { return frames[frame]; }
}

public class tk2dSpriteAnimation : MonoBehaviour
{
    public tk2dSpriteAnimationClip[] clips = new tk2dSpriteAnimationClip[0];

    public tk2dSpriteAnimationClip GetClipByName(string name)
    {
        int id = GetClipIdByName(name);
        return id < 0 ? null : clips[id];
    }

    public int GetClipIdByName(string name)
    {
        if (clips == null) return -1;
        for (int i = 0; i < clips.Length; i++)
            if (clips[i] != null && clips[i].name == name) return i;
        return -1;
    }

    public int GetClipIdByName(tk2dSpriteAnimationClip clip) { return clips == null ? -1 : Array.IndexOf(clips, clip); }

    public tk2dSpriteAnimationClip GetClipById(int id)
    {
        return clips == null || id < 0 || id >= clips.Length ? null : clips[id];
    }
}

public class tk2dSpriteAnimator : BraveBehaviour
{
    public static bool g_Paused;

    private tk2dSpriteAnimation library;
    private int defaultClipId;
    public bool playAutomatically;
    public bool MuteAudio;
    public bool alwaysUpdateOffscreen;
    public bool ignoreTimeScale;
    public float OverrideTimeScale = -1f;
    public bool maximumDeltaOneFrame;
    public bool deferNextStartClip;
    public tk2dSpriteAnimator ChildAnimator;

    private tk2dSpriteAnimationClip currentClip;
    public float clipTime;
    private float clipFps = -1f;
    private bool playing;
    private bool paused;
    private Action m_onComplete;

    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> AnimationEventTriggered;
    public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> OnPlayAnimationCalled;

    public tk2dSpriteAnimation Library
    {
        get { return library; }
        set { library = value; }
    }

    public int DefaultClipId
    {
        get { return defaultClipId; }
        set { defaultClipId = value; }
    }

    public tk2dSpriteAnimationClip DefaultClip { get { return library == null ? null : library.GetClipById(defaultClipId); } }

    public tk2dSpriteAnimationClip CurrentClip { get { return currentClip; } }

    public bool Playing { get { return playing && !paused; } }

    public bool Paused
    {
        get { return paused; }
        set { paused = value; }
    }

    public float ClipFps
    {
        get { return clipFps; }
        set { clipFps = value; }
    }

    public float ClipTimeSeconds { get { return clipFps > 0f ? clipTime / clipFps : 0f; } }

    public int CurrentFrame
    {
        get
        {
            if (currentClip == null || currentClip.frames == null || currentClip.frames.Length == 0) return 0;
            return Mathf.Clamp((int)clipTime, 0, currentClip.frames.Length - 1);
        }
    }

    public tk2dBaseSprite Sprite { get { return GetComponent<tk2dBaseSprite>(); } }

    public bool IsPlaying(string name) { return Playing && currentClip != null && currentClip.name == name; }

    public bool IsPlaying(tk2dSpriteAnimationClip clip) { return Playing && currentClip == clip; }

    public tk2dSpriteAnimationClip GetClipByName(string name) { return library == null ? null : library.GetClipByName(name); }

    public int GetClipIdByName(string name) { return library == null ? -1 : library.GetClipIdByName(name); }

    public tk2dSpriteAnimationClip GetClipById(int id) { return library == null ? null : library.GetClipById(id); }

    public void Play() { Play(currentClip ?? DefaultClip); }

    public void Play(string name) { Play(GetClipByName(name)); }

    public void Play(tk2dSpriteAnimationClip clip) { Play(clip, 0f, -1f); }

    public void Play(tk2dSpriteAnimationClip clip, float clipStartTime, float overrideFps, bool skipEvents = false)
    {
        m_onComplete = null;
        OnPlayAnimationCalled?.Invoke(this, clip);
        currentClip = clip;
        clipFps = overrideFps > 0f ? overrideFps : (clip != null ? clip.fps : -1f);
        clipTime = clipStartTime * (clipFps > 0f ? clipFps : 0f);
        playing = clip != null;
        paused = false;
        if (clip != null && clip.frames != null && clip.frames.Length > 0) SetSpriteFromFrame(CurrentFrame);
    }

    public void PlayFromFrame(int frame) { PlayFromFrame(currentClip ?? DefaultClip, frame); }


    public void PlayFromFrame(string name, int frame) { PlayFromFrame(GetClipByName(name), frame); }

    public void PlayFromFrame(tk2dSpriteAnimationClip clip, int frame)
    {
        Play(clip);
        clipTime = frame;
        if (clip != null && clip.frames != null && clip.frames.Length > 0) SetSpriteFromFrame(CurrentFrame);
    }

    public void PlayForDuration(string name, float duration, string backToAnimation = "", bool returnToIdle = false) { Play(name); }

    public void PlayAndDestroyObject(string name = "", Action overrideDestroyAction = null)
    {
        Play(string.IsNullOrEmpty(name) ? DefaultClip : GetClipByName(name));
        m_onComplete = overrideDestroyAction ?? (() => Destroy(gameObject));
    }

    public void PlayAndDisableRenderer(string name = "") { Play(name); }


    public void SetFrame(int frame) { SetFrame(frame, true); }

    public void SetFrame(int frame, bool triggerEvent)
    {
        clipTime = frame;
        if (currentClip != null && currentClip.frames != null && currentClip.frames.Length > 0) SetSpriteFromFrame(CurrentFrame);
    }

    private void SetSpriteFromFrame(int frame)
    {
        tk2dSpriteAnimationFrame f = currentClip.frames[frame];
        tk2dBaseSprite sprite = Sprite;
        if (f != null && sprite != null) sprite.SetSprite(f.spriteCollection ?? sprite.Collection, f.spriteId);
    }

    public void Stop()
    {
        playing = false;
        currentClip = null;
    }

    public void StopAndResetFrame()
    {
        clipTime = 0f;
        Stop();
    }

    /// <summary>
    /// This is the same as StopAndResetFrame here; tk2d also puts the default clip's first frame
    /// back on the sprite.
    /// </summary>
    public void StopAndResetFrameToDefault()
    {
        clipTime = 0f;
        Stop();
    }

    public void Pause() { paused = true; }

    public void Resume() { paused = false; }

    public void ForceClearCurrentClip() { currentClip = null; }

    public bool QueryInvulnerabilityFrame()
    {
        if (currentClip == null || currentClip.frames == null || currentClip.frames.Length == 0) return false;
        return currentClip.frames[CurrentFrame].invulnerableFrame;
    }

    public bool QueryGroundedFrame()
    {
        if (currentClip == null || currentClip.frames == null || currentClip.frames.Length == 0) return true;
        return currentClip.frames[CurrentFrame].groundedFrame;
    }

    /// <summary>
    /// Only Once and Single stop at the end. Every other wrap mode, including LoopSection, PingPong
    /// and the random modes, wraps modulo the frame count and never uses loopStart. No sprite
    /// changes or frame events happen while a clip plays. The tk2d library follows each wrap mode,
    /// swaps the displayed sprite and fires frame events as frames pass.
    /// </summary>
    public void UpdateAnimation(float deltaTime)
    {
        if (!Playing || currentClip == null || clipFps <= 0f) return;
        clipTime += deltaTime * clipFps;
        int count = currentClip.frames == null ? 0 : currentClip.frames.Length;
        bool once = currentClip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once || currentClip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Single;
        if (once && clipTime >= count)
        {
            tk2dSpriteAnimationClip finished = currentClip;
            clipTime = Mathf.Max(0, count - 1);
            playing = false;
            if (AnimationCompleted != null) AnimationCompleted(this, finished);
            Action onComplete = m_onComplete;
            m_onComplete = null;
            if (onComplete != null) onComplete();
        }
        else if (count > 0 && clipTime >= count)
        {
            clipTime %= count;
        }
    }

    public static tk2dSpriteAnimator AddComponent(GameObject go, tk2dSpriteAnimation anim, int clipId)
    {
        var animator = go.AddComponent<tk2dSpriteAnimator>();
        animator.library = anim;
        animator.defaultClipId = clipId;
        return animator;
    }

    protected float GetDeltaTime() { return ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime; }

    // Fires the events of the frames from start to last: one audio post, one effect start and one
    // effect stop call site, as the plug-in's rewrites expect.
    protected void ProcessEvents(int start, int last, int direction)
    {
        if (currentClip == null || currentClip.frames == null || direction == 0) return;
        int count = currentClip.frames.Length;
        for (int i = start; i != last + direction; i += direction)
        {
            if (i < 0 || i >= count) break;
            tk2dSpriteAnimationFrame frame = currentClip.frames[i];
            if (frame == null || !frame.triggerEvent) continue;
            if (!MuteAudio && !string.IsNullOrEmpty(frame.eventAudio)) AkSoundEngine.PostEvent(frame.eventAudio, gameObject);
            AIAnimator vfxAnimator = aiAnimator;
            if (vfxAnimator != null && !string.IsNullOrEmpty(frame.eventVfx)) vfxAnimator.PlayVfx(frame.eventVfx, null, null, null);
            if (vfxAnimator != null && !string.IsNullOrEmpty(frame.eventStopVfx)) vfxAnimator.StopVfx(frame.eventStopVfx);
            if (AnimationEventTriggered != null) AnimationEventTriggered(this, currentClip, i);
        }
    }

    // Jumps the clip to a local time and fires the landing frame's event: the same three call sites.
    protected void WarpClipToLocalTime(tk2dSpriteAnimationClip clip, float time, bool skipEvents)
    {
        currentClip = clip;
        clipTime = time;
        if (skipEvents || clip == null || clip.frames == null || clip.frames.Length == 0) return;
        int index = CurrentFrame;
        tk2dSpriteAnimationFrame frame = clip.frames[index];
        if (frame == null || !frame.triggerEvent) return;
        if (!MuteAudio && !string.IsNullOrEmpty(frame.eventAudio)) AkSoundEngine.PostEvent(frame.eventAudio, gameObject);
        AIAnimator vfxAnimator = aiAnimator;
        if (vfxAnimator != null && !string.IsNullOrEmpty(frame.eventVfx)) vfxAnimator.PlayVfx(frame.eventVfx, null, null, null);
        if (vfxAnimator != null && !string.IsNullOrEmpty(frame.eventStopVfx)) vfxAnimator.StopVfx(frame.eventStopVfx);
        if (AnimationEventTriggered != null) AnimationEventTriggered(this, clip, index);
    }

    public void LateUpdate() { UpdateAnimation(GetDeltaTime()); }
}

public class tk2dClippedSprite : tk2dBaseSprite
{
    public Vector2 clipBottomLeft = Vector2.zero;
    public Vector2 clipTopRight = Vector2.one;
    public bool CreateBoxCollider;
}

public class tk2dSpriteAttachPoint : MonoBehaviour
{
}

public class tk2dSpriteFromTexture : MonoBehaviour
{
}

public class tk2dTileMap : MonoBehaviour
{
    private readonly Dictionary<long, int> m_tiles = new Dictionary<long, int>();

    public void SetTile(int x, int y, int layer, int tile)
    {
        m_tiles[((long)layer << 40) ^ ((long)x << 20) ^ (uint)y] = tile;
    }
}

// Outlines are child sprites that copy the parent's sprite; the stand-in keeps them as children.
public static class SpriteOutlineManager
{
    public enum OutlineType { NORMAL, EEVEE }

    private const string OutlineName = "BraveOutlineSprite";

    public static tk2dSprite[] GetOutlineSprites(tk2dBaseSprite sprite)
    {
        if (sprite == null) return new tk2dSprite[0];
        var found = new List<tk2dSprite>();
        foreach (tk2dSprite child in sprite.GetComponentsInChildren<tk2dSprite>(true))
            if (child != sprite && child.name == OutlineName) found.Add(child);
        return found.ToArray();
    }

    public static bool HasOutline(tk2dBaseSprite sprite) { return GetOutlineSprites(sprite).Length > 0; }

    public static void AddOutlineToSprite(tk2dBaseSprite sprite, Color outlineColor, float zOffset = 0.4f, float luminanceCutoff = 0f, OutlineType outlineType = OutlineType.NORMAL)
    {
        AddScaledOutlineToSprite<tk2dSprite>(sprite, outlineColor, zOffset, luminanceCutoff);
    }

    public static void AddScaledOutlineToSprite<T>(tk2dBaseSprite sprite, Color outlineColor, float zOffset, float luminanceCutoff) where T : tk2dBaseSprite
    {
        if (sprite == null || HasOutline(sprite)) return;
        var go = new GameObject(OutlineName);
        go.transform.SetParent(sprite.transform);
        T outline = go.AddComponent<T>();
        outline.SetSprite(sprite.Collection, sprite.spriteId);
        outline.IsOutlineSprite = true;
        outline.color = outlineColor;
    }

    public static void RemoveOutlineFromSprite(tk2dBaseSprite sprite, bool deparent = false)
    {
        foreach (tk2dSprite outline in GetOutlineSprites(sprite)) UnityEngine.Object.Destroy(outline.gameObject);
    }

    public static void ToggleOutlineRenderers(tk2dBaseSprite sprite, bool value)
    {
        foreach (tk2dSprite outline in GetOutlineSprites(sprite)) outline.enabled = value;
    }

    public static int ChangeOutlineLayer(tk2dBaseSprite sprite, int targetLayer)
    {
        tk2dSprite[] outlines = GetOutlineSprites(sprite);
        int previous = outlines.Length == 0 ? targetLayer : outlines[0].gameObject.layer;
        foreach (tk2dSprite outline in outlines) outline.gameObject.layer = targetLayer;
        return previous;
    }

    public static Material GetOutlineMaterial(tk2dBaseSprite sprite)
    {
        tk2dSprite[] outlines = GetOutlineSprites(sprite);
        return outlines.Length == 0 || outlines[0].renderer == null ? null : outlines[0].renderer.sharedMaterial;
    }
}

public static class DepthLookupManager
{
    public enum GungeonSortingLayer { BACKGROUND, PLAYFIELD }

    public static void ProcessRenderer(Renderer r) { }

    public static void ProcessRenderer(Renderer r, GungeonSortingLayer l) { }

    public static void AssignRendererToSortingLayer(Renderer r, GungeonSortingLayer targetLayer) { }
}
