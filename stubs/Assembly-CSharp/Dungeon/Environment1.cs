// Stand-in for the game's assembly (Assembly-CSharp): placeable environment pieces (lights, mushrooms, arcade room,
// traps, statues, braziers, columns). Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using HutongGames.PlayMaker;
using UnityEngine;

/// <summary>
/// Most members here have empty bodies or plain fields, and the few bodies only set flags or fall
/// back on defaults. DungeonPlaceableBehaviour is the shared base. PlacedPosition falls back to the
/// floored transform position until it is set. GetAbsoluteParentRoom looks the room up from that
/// position through GameManager once and then caches it, so PlacedPosition must be set before the
/// first lookup. The Artful Dodger reward coroutine, started by DoHandleReward, marks the room
/// completed at once. After a one-second wait it spawns a chest in that room only when every listed
/// target is broken. BasicTrapController's Update uses the same room lookup to advance its timer
/// while a player is near.
/// </summary>
public class DungeonPlaceableBehaviour : BraveBehaviour
{
    public int placeableWidth = 1;
    public int placeableHeight = 1;
    private RoomHandler m_parentRoom;

    private IntVector2? m_placedPosition;

    public IntVector2 PlacedPosition
    {
        get { return m_placedPosition ?? new IntVector2(Mathf.FloorToInt(transform.position.x), Mathf.FloorToInt(transform.position.y)); }
        set { m_placedPosition = value; }
    }

    public float GetOverrideMaxDistance() { return -1f; }

    public virtual float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public GameObject InstantiateObject(RoomHandler targetRoom, IntVector2 loc, bool deferConfiguration = false)
    {
        GameObject result = UnityEngine.Object.Instantiate(gameObject);
        result.transform.position = loc.ToVector3();
        return result;
    }

    public GameObject InstantiateObjectOnlyActors(RoomHandler targetRoom, IntVector2 loc, bool deferConfiguration = false)
    {
        return InstantiateObject(targetRoom, loc, deferConfiguration);
    }

    public RoomHandler GetAbsoluteParentRoom()
    {
        if (m_parentRoom == null && GameManager.HasInstance && GameManager.Instance.Dungeon != null && GameManager.Instance.Dungeon.data != null)
            m_parentRoom = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(PlacedPosition);
        return m_parentRoom;
    }
}

public class AdditionalBraveLight : BraveBehaviour
{
    public Color32 LightColor = new Color32(255, 255, 255, 255);
    public float LightIntensity = 1f;
    public float LightRadius = 1f;
    public bool UsesCustomMaterial;
    public Material CustomLightMaterial;

    public void Initialize() { }
}

public class AlarmMushroom : DungeonPlaceableBehaviour
{
    private void HandleTriggerCollision(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }
    public GameObject TriggerVFX;
    public bool m_triggered;

    public IEnumerator Trigger()
    {
        m_triggered = true;
        yield break;
    }

    public void DestroyMushroom() { }
}

public class AppliesGoopDoerModifier : BraveBehaviour
{
    public GoopDefinition goopDefinitionToUse;
    public float goopRadius = 1f;
    public bool IsSynergyContingent;
    public CustomSynergyType SynergyToCheck;

    private void HandleHitEnemy(Projectile obj, SpeculativeRigidbody enemy, bool killedEnemy) { }
}

public class ArkController : BraveBehaviour
{
    public static bool IsResettingPlayers;

    public GameObject GunPrefab;
    public tk2dSpriteAnimator LidAnimator;
    public List<Transform> ParallaxTransforms = new List<Transform>();
    public GameObject m_heldPastGun;

    public void Interact(PlayerController interactor) { }

    // The clock shot: the tunnel out and the past that follows differ for the cultist (character 7), whose
    // past is the co-op one (the two identity checks the plug-in's Ark rewrite finds).
    private IEnumerator HandleClockhair(PlayerController interactor)
    {
        yield return null;
        float tunnelTime = interactor.characterIdentity == PlayableCharacters.CoopCultist ? 2f : 1f;
        yield return null;
        string past = interactor.characterIdentity != PlayableCharacters.CoopCultist ? "character past" : "coop past";
        ResetPlayers(false);
    }

    public void OnEnteredRange(PlayerController interactor) { }

    private void ResetPlayers(bool isGunslingerPast = false) { }
}

public class ArtfulDodgerGunController : BraveBehaviour
{
    private Projectile m_lastProjectile;
    private RoomHandler m_startRoom;

    private void Start() { }

    private void Update() { }

    private IEnumerator HandleDelayedReward()
    {
        return new HandleDelayedRewardIterator();
    }
    // The old compiler's iterator of HandleDelayedReward (CompilerName.cs): waits a second, counted in
    // its elapsed local.
    [CompilerName("<HandleDelayedReward>c__Iterator0")]
    private sealed class HandleDelayedRewardIterator : IEnumerator, IDisposable
    {
        [CompilerName("<elapsed>__0")] internal float elapsed;
        [CompilerName("$current")] internal object current;
        [CompilerName("$PC")] internal int pc;

        public object Current { get { return current; } }

        public bool MoveNext()
        {
            if (pc != 0) return false;
            if (elapsed < 1f)
            {
                elapsed += Time.deltaTime;
                current = null;
                return true;
            }
            pc = -1;
            return false;
        }

        public void Dispose() { pc = -1; }

        public void Reset() { throw new NotSupportedException(); }
    }
}

public class ArtfulDodgerRoomController : DungeonPlaceableBehaviour
{
    public PlayerController gamePlayingPlayer;
    public int NumberShots = 3;
    public int NumberBounces = 1;
    private bool m_isActive;
    private bool m_hasGivenReward;
    private PlayMakerFSM m_fsm;
    private List<ArtfulDodgerTargetController> m_targets = new List<ArtfulDodgerTargetController>();
    private List<ArtfulDodgerCameraManipulator> m_cameraZones = new List<ArtfulDodgerCameraManipulator>();

    public bool Completed { get { return m_hasGivenReward; } }

    public void Activate(Fsm sourceFsm) { m_isActive = true; }

    public IEnumerator HandleReward()
    {
        return new HandleRewardIterator { owner = this };
    }
    // The old compiler's iterator of HandleReward (CompilerName.cs): counts the broken targets, waits a
    // second, then spawns a chest when every target was broken.
    [CompilerName("<HandleReward>c__Iterator0")]
    private sealed class HandleRewardIterator : IEnumerator, IDisposable
    {
        [CompilerName("<numBroken>__0")] internal int numBroken;
        [CompilerName("$this")] internal ArtfulDodgerRoomController owner;
        [CompilerName("$current")] internal object current;
        [CompilerName("$PC")] internal int pc;

        public object Current { get { return current; } }

        public bool MoveNext()
        {
            int state = pc;
            pc = -1;
            if (state == 0)
            {
                owner.m_hasGivenReward = true;
                numBroken = 0;
                foreach (ArtfulDodgerTargetController target in owner.m_targets)
                    if (target != null && target.IsBroken) numBroken++;
                current = new WaitForSeconds(1f);
                pc = 1;
                return true;
            }
            if (state == 1 && numBroken > 0 && numBroken == owner.m_targets.Count)
                Chest.Spawn(GameManager.Instance.RewardManager.D_Chest, owner.transform.position.IntXY(), owner.GetAbsoluteParentRoom(), true);
            return false;
        }

        public void Dispose() { pc = -1; }

        public void Reset() { throw new NotSupportedException(); }
    }

    public void DoHandleReward() { StartCoroutine(HandleReward()); }

    private void LateUpdate() { }

    private void HandleArcadeMusicEvents(PlayerController p) { }
}

public class ArtfulDodgerTargetController : DungeonPlaceableBehaviour
{
    public bool IsBroken;
    public Renderer ShadowRenderer;
    public GameObject Sparkles;
}

public class BasicTrapController : DungeonPlaceableBehaviour
{
    public enum TriggerMethod { SpecRigidbody, PlaceableFootprint, Timer, Script }
    public enum DamageMethod { SpecRigidbody, PlaceableFootprint, OnTrigger }
    public enum State { Ready, Triggered, Active, Resetting }

    public TriggerMethod triggerMethod;
    public DamageMethod damageMethod;
    public bool damagesFlyingPlayers;
    public State m_state;
    public float m_stateTimer;
    public float m_triggerTimer;
    public float m_disabledTimer;

    protected State state
    {
        get { return m_state; }
        set { m_state = value; }
    }

    private void Awake() { }

    private void Start() { }

    private void Update()
    {
        RoomHandler room = GetAbsoluteParentRoom();
        if (triggerMethod == TriggerMethod.Timer && room != null && GameManager.Instance.PlayerIsNearRoom(room)) m_triggerTimer += Time.deltaTime;
    }

    public void Trigger() { TriggerTrap(null); }

    public void TemporarilyDisableTrap(float duration) { m_disabledTimer = duration; }

    protected void TriggerTrap(SpeculativeRigidbody target) { state = State.Triggered; }

    protected SpeculativeRigidbody GetPlayerRigidbodyInFootprint() { return null; }

    protected void Damage(SpeculativeRigidbody rigidbody) { }
}

public class BossLightHelper : BraveBehaviour
{
    private HealthHaver m_bossHealth;
    private Light m_light;
    private AdditionalBraveLight m_lightHelper;
    private Quaternion m_startRotation;
    private float m_startIntensity;

    private void Start() { }
}

public class BossStatueController : DungeonPlaceableBehaviour
{
    public tk2dSpriteAnimator landVfx;
    public tk2dSpriteAnimator attackVfx;
}

public class BossStatueDeathController : BraveBehaviour
{
    private void OnDestroy()
    {
        if (transform.parent != null) UnityEngine.Object.Destroy(transform.parent.gameObject);
    }
}

public class BossStatuesIntroDoer : BraveBehaviour
{
    public VFXPool eyeVfx;
    public bool IsIntroFinished;
}

public class BossTriggerZone : BraveBehaviour
{
    public bool HasTriggered;
    public RoomHandler ParentRoom;
}

public class BrazierController : DungeonPlaceableBehaviour, IPlayerInteractable
{
    private void HandlePlayerCollision(PlayerController player) { }
    public void Interact(PlayerController interactor) { }
    public DirectionalAnimation directionalAnimationInfo;
    public DirectionalAnimation directionalBreakAnims;
    public string BreakAnimName;
    public GoopDefinition goop;
    public float goopLength = 5f;
    public float goopWidth = 2f;
    public float goopTime = 1f;
    public Vector2 m_cachedFlipVector;
    public float m_flipTime;
    public bool m_flipped;
}

public class BreakableColumn : DungeonPlaceableBehaviour
{
    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider) { }
    public enum State { Default, Damaged, Destroyed }

    public string damagedSprite;
    public string destroyedSprite;
    private State m_state;

    private void SpawnFlakes() { }
}

public class BreakableObject : BraveBehaviour
{
    private void Start() { }
    public void Break() { }
}

public class BlobulinAmmoChallengeModifier : ChallengeModifier
{
    public string SpawnTargetGuid;
    public float SafeRadius = 3f;
    public float CooldownBetweenSpawns = 1f;

    private void HandleProjectileDeath(Projectile obj) { }

    private void Update() { }
}

public class BooRoomChallengeModifier : ChallengeModifier
{
    public float ConeAngle = 45f;

    private void Update() { }
}

public class BreakableProjectileChallengeModifier : ChallengeModifier
{
    public bool AimAtPlayer;

    private void Start() { }

    private void OnDestroy() { }

    private void HandleBroken(MinorBreakable mb) { }

    private void FireBullet(Vector3 position, Vector2 direction) { }
}

public class BoomerangProjectile : Projectile
{
    public float StunDuration = 1f;
    private PlayerController throwerPlayer;

    private void GatherTargetEnemies() { }

    protected void HandleRigidbodyCollision(CollisionData rigidbodyCollision) { }
}
