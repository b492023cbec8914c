// Stand-in for the game's assembly (Assembly-CSharp): bosses' controllers and intros. Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GenericIntroDoer : BraveBehaviour
{
    public Dungeonator.RoomHandler m_room;
    public bool m_hasTriggeredWalkIn;
    public bool m_isRunning;
    public bool SkipBossCard;
    public void SkipWalkIn() { }
    /// <summary>
    /// TriggerSequence and SkipWalkIn are empty here, so no intro ever starts from them; in the
    /// game this intro doer runs the boss intro sequence. HandlePlayerWalkIn only sets the walk-in
    /// flag.
    /// </summary>
    public void TriggerSequence(PlayerController targetPlayer) { }
    public void HandlePlayerWalkIn(PlayerController player) { m_hasTriggeredWalkIn = true; }

    public PortraitSlideSettings portraitSlideSettings;
    public TriggerType triggerType;
    public enum TriggerType
    {
        BossTriggerZone,
    }

    public void EndSequence() { }
    public int m_currentPhase;
    public void InvariantUpdate()
    {
        // The game's version steps through the intro phases. This stub never changes
        // m_currentPhase, and while it is 0 it posts the intro sound on every call.
        if (m_currentPhase == 0) AkSoundEngine.PostEvent("Play_BOSS_intro_01", gameObject);
    }

    private SpecificIntroDoer m_specificIntroDoer;
}

public class SpecificIntroDoer : BraveBehaviour
{
    public bool IsIntroFinished;
}

public class AgunimIntroDoer : SpecificIntroDoer
{
    public GameObject cameraPoint;
}

public class BlobulordIntroDoer : SpecificIntroDoer
{
}

public class GatlingGullIntroDoer : SpecificIntroDoer
{
    public PortraitSlideSettings portraitSlideSettings;
    public int numFeathersToSpawn;
    public void TriggerSequence(PlayerController primaryPlayer) { }
    public void HandlePlayerWalkIn(PlayerController player) { }

    public AIAnimator gullAnimator;
    public GameObject feathersVFX;
    public GameObject feathersDebris;





    public ScreenShakeSettings landingShakeSettings;
    public ScreenShakeSettings featherShakeSettings;

    public void InvariantUpdate()
    {
        switch (m_currentPhase)
        {
            case 0:
                m_isRunning = true;
                break;
            case 1:
                m_currentPhase = 2;
                break;
            case 2:
                m_currentPhase = 3;
                break;
            case 3:
                m_isRunning = false;
                break;
        }
    }
    public bool m_isRunning;
    public int m_currentPhase;
    public GameObject gunObject;
}

public class HighPriestIntroDoer : SpecificIntroDoer
{


    public AIActor head;
}

public class MegalichIntroDoer : SpecificIntroDoer
{
    public void BlockPitTiles(bool value) { }
    private bool m_isFinished;
    public void EndIntro() { m_isFinished = true; }
}

public class MetalGearRatIntroDoer : SpecificIntroDoer
{
    public void ModifyCamera(bool arg0) { }
    private bool m_isFinished;
    public void EndIntro() { m_isFinished = true; }
}

public class GatlingGullOutroDoer : BraveBehaviour
{


    public GameObject CrowVFX;

    private List<GatlingGullCrowController> m_extantCrows = new List<GatlingGullCrowController>();
}

public class PotFairyEngageDoer : BraveBehaviour
{
    public bool m_hasDonePotCheck;
    public virtual void Update() { }
}

public class BabyDragunController : BraveBehaviour
{
    public DraGunController Parent;

    public List<Transform> Segments = new List<Transform>();
    public AIActor HeadAnimator;

    public void BecomeEnemy(DraGunController arg0) { }
}

public class BabyDragunJailController : BraveBehaviour
{
    public Dungeonator.RoomHandler m_room;
    public int m_itemsEaten;
    public int RequiredItems;
    public void AttemptSellItem(PickupObject pickup) { }
    public bool m_currentlySellingAnItem;
    public IEnumerator EatCorpse(TalkDoerLite npc) { yield break; }

    public AIActor CagedBabyDragun;
}

public class BashelliskDeathController : BraveBehaviour
{
    public VFXPool HeadVfx;

    public IEnumerator OnDeathCR() { yield break; }
}

public class BashelliskHeadController : BashelliskSegment
{
    public List<BashelliskSegment> Body = new List<BashelliskSegment>();

    public List<BashelliskBodyController> segmentPrefabs = new List<BashelliskBodyController>();
}

public class BashelliskSegment : BraveBehaviour
{
}

public class BeholsterController : BraveBehaviour
{
    public Component LaserBeam;
    public VFXPool chargeUpVfx;
    public VFXPool chargeDownVfx;
    public tk2dBaseSprite eyeSprite;
    public tk2dBaseSprite pupilSprite;

    public ProjectileModule beamModule;

    public virtual void LateUpdate() { }
    public void ChargeFiringLaser() { }
}

public class BigShotgunController : BraveBehaviour
{
    public Array TargetEnemies;
    public bool SuckRadius;

    public virtual void LateUpdate()
    {
        PlayerController owner = m_gun != null ? m_gun.CurrentOwner as PlayerController : null;
        if (owner != null && owner.CurrentRoom != null) owner.CurrentRoom.ApplyActionToNearbyEnemies(transform.position, 5f, (enemy, distance) => ProcessEnemy(enemy));
    }
    public void ProcessEnemy(AIActor target)
    {
        if (target != null) target.EraseFromExistence(true);
    }
    public Gun m_gun;
    public Transform CreateEmptySprite(AIActor target) { return default(Transform); }
    public void HandleEnemySuck() { }
}

public class BossFinalRogueLaserGun : BraveBehaviour
{


    public BasicBeamController m_laserBeam;
    public AIActor ship;

    public virtual void LateUpdate() { }
}

public class BulletKingDeathController : BraveBehaviour
{


    public GameObject thronePrefab;

    public void OnBossDeath(Vector2 arg0) { }
}

public class BulletKingToadieController : BraveBehaviour
{
    public tk2dSpriteAnimator scepterAnimator;
    public bool ShouldCry;

    public void DropScepter() { }
    public void LoseHat(Vector2? arg0) { }
}

public class BulletKingWallOpenDoer : BraveBehaviour
{
    public void OnBossKill() { }
    public virtual void Start() { }
}

public class DemonFaceController : BraveBehaviour
{
    public float RequiredCurse;

    public int RequiredCurrency;

    public void HitWithWater() { }
    public bool m_hasDrunkDeeplyFromTheSweetSweetWaters;
    public List<PlayerController> m_containedPlayers = new List<PlayerController>();
    public void HandleEjection(PlayerController arg0, bool arg1) { }
    public virtual void Start() { }
    public void HandleTrigger(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
    {
        if (specRigidbody != null && specRigidbody.projectile != null) HitWithWater();
    }
    public void HandleBeam(BasicBeamController arg0) { }
}

public class DemonWallController : BraveBehaviour
{
    public virtual void Update() { }
    public void PlayerEnteredRoom() { }
}

public class DemonWallDeathController : BraveBehaviour
{
    public GameObject deathEyes;
    public GameObject deathOil;

    public void OnBossDeath() { }
}

public class DraGunController : BraveBehaviour
{
    public bool isAdvanced;
    public bool HasConvertedBaby;
    public bool SpotlightEnabled;
    public GameObject SpotlightSprite;
    public Material SpotlightMaterial;
    public bool IsNearDeath;
    public bool IsTransitioning;
    public float SpotlightRadius;

    public Vector2 SpotlightPos;
    public float SpotlightShrink;
    public AIActor AdvancedDraGunPrefab;
    public Transform headShootPoint;

    public bool HasDoneIntro;

    public void PlayerMovementRestrictor(SpeculativeRigidbody arg0) { }
    public void BlockPitTiles(bool value) { }
    private AdditionalBraveLight m_spotlight;
}

public class GatlingGullCrowController : BraveBehaviour
{
}

public class GripMasterController : BraveBehaviour
{
    public void OnAttack() { }
    public int Grip_OverrideRoomsToSendBackward;

    public virtual void Update() { }

    private bool m_isEnemy;
}

public class HelicopterDeathController : BraveBehaviour
{
    public GameObject explosionVfx;
    public GameObject bigExplosionVfx;

    public void OnBossDeath(Vector2 arg0) { }
    public IEnumerator HandleBossDeath() { yield break; }
    public IEnumerator HandleLittleExplosionsCR() { yield break; }
    public IEnumerator HandleBigExplosionsCR() { yield break; }
    public IEnumerator SinkCR() { yield break; }
}

public class HelicopterSnowController : BraveBehaviour
{
    public AIActor m_helicopter;
    public virtual void OnEnable() { }
}

public class MeduziDeathController : BraveBehaviour
{
    public void OnBossDeath() { }
    public void Shatter() { }
}

public class SackKnightController : BraveBehaviour
{


    public SackKnightPhase CurrentForm;
    public enum SackKnightPhase
    {
        PEASANT,
        PIG,
        HOLY_KNIGHT,
        KNIGHT_COMMANDER,
        ANGELIC_KNIGHT,
        SQUIRE,
        HEDGE_KNIGHT,
        KNIGHT,
        KNIGHT_LIEUTENANT,
        MECHAJUNKAN,
    }
}

public class TankTreaderController : BraveBehaviour
{
    public VFXPool hatchPopVfx;
    public GameObject hatchPopObject;

    public AIActor hatch;
    public AIActor guy;

    public ParticleSystem[] m_exhaustParticleSystems;
    public IEnumerator PopHatchCR() { yield break; }
}

public class ReverseBeamController : BasicBeamController
{
    public void HandleBeamFrame(Vector2 barrelPosition, Vector2 direction, bool hitsEnemies) { }
}

public class RaidenBeamController : BeamController
{
    public void HandleBeamFrame(Vector2 arg0, Vector2 arg1, bool arg2) { }
}

public class FreezeOnDeath : BraveBehaviour
{
    public bool IsDeathFrozen;
    public bool IsDisintegrating;

    public string deathFreezeAnim;
    public string deathShatterAnim;
    public string deathInstantShatterAnim;
    public GameObject shatterVfx;
}

public class DraGunDeathController : BraveBehaviour
{

    public GameObject fingerDebris;
    public GameObject neckDebris;
    public GameObject skullDebris;

    public void SpawnBones() { }
    private IEnumerator OnDeathExplosionsCR()
    {
        yield return null;
        // Each flag write in these stubs uses GungeonFlags.NONE, including the ones on the Lich,
        // boss statue and Bullet Bro deaths. The game records a beaten boss under that boss's own
        // flag.
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
    }
}

public class AdvancedDraGunDeathController : BraveBehaviour
{

    public GameObject fingerDebris;
    public GameObject neckDebris;

    public void SpawnBones() { }
    private IEnumerator OnDeathExplosionsCR()
    {
        yield return null;
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
    }
}

public class MetalGearRatController : BraveBehaviour
{

    public BodyPart Tailgun;
    public BodyPart Radome;
    public class BodyPart
    {
        public AIAnimator AIAnimator;
    }
}

public class ResourcefulRatController : BraveBehaviour
{
    public GameObject ReticleQuad;

    public GameObject[] MouseTraps;
}

public class InfinilichDeathController : BraveBehaviour
{
    public IEnumerator OnDeathExplosionsCR()
    {
        yield return null;
        PlayerController player = GameManager.Instance.PrimaryPlayer;
        if (player != null && player.IsTemporaryEeveeForUnlock) GameStatsManager.Instance.SetCharacterSpecificFlag(CharacterSpecificGungeonFlags.KILLED_PAST, true);
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.ENEMIES_KILLED, 1f);
        GameManager.Instance.QuickRestart(new QuickRestartOptions());
    }
}

public class HelicopterIntroDoer : SpecificIntroDoer
{
    public bool m_isFinished;
}

public class DraGunIntroDoer : SpecificIntroDoer
{
}

public class BloodbulonController : BraveBehaviour
{
    private int m_state;
    private bool m_isTransitioning;
}

public class TBulonController : BraveBehaviour
{
    private int m_state;
}

public class SuperReaperController : BraveBehaviour
{
    public static SuperReaperController Instance;
}

public class MeduziIntroDoer : SpecificIntroDoer
{
}

public class LichIntroDoer : SpecificIntroDoer
{

    public Texture CosmicTex;
}

public class LichDeathController : BraveBehaviour
{

    public GameObject HellDragVFX;

    public IEnumerator HandleDoubleLichPostDeathCR()
    {
        yield return null;
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
    }
}

public class InfinilichIntroDoer : SpecificIntroDoer
{
    public void ModifyWorld(bool value) { }
    private bool m_isFinished;
    public void EndIntro() { m_isFinished = true; }
}

public class BossStatuesController : BraveBehaviour
{
    public void OnStatueDeath()
    {
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
    }
}

public class AdvancedDraGunIntroDoer : SpecificIntroDoer
{
}

public class GunonDeathController : BraveBehaviour
{
    public IEnumerator HandleBossDeath() { yield break; }
    public void OnBossDeath() { }
}

public class DraGunThirdEyeController : BraveBehaviour
{
    public List<ParticleSystem> particleSystems = new List<ParticleSystem>();
}

public class DraGunKnifeController : BraveBehaviour
{
    public GameObject ReticleQuad;
}

public class BulletBrosIntroDoer : SpecificIntroDoer
{
    public bool m_initialized;
}

public class BossFinalGuideDeathController : BraveBehaviour
{
    public void OnBossDeath() { }
}

public class BashelliskBodyController : BashelliskSegment
{
}

public class PlayParticleSystemDuringBossIntro : BraveBehaviour
{
}

public class MegalichDeathController : BraveBehaviour
{
}

public class GunonIntroDoer : SpecificIntroDoer
{
}

public class BulletKingIntroDoer : SpecificIntroDoer
{
}

public class BulletBroDeathController : BraveBehaviour
{
    public void OnDeath()
    {
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
    }
}

public class BossFinalRobotDeathController : BraveBehaviour
{
}

public class BossFinalConvictDeathController : BraveBehaviour
{
    public void OnBossDeath() { }
}

public class ResourcefulRatIntroDoer : SpecificIntroDoer
{
}

public class KeyBulletManController : BraveBehaviour
{
    public void ForceHandleRewards() { }
}

public class ShelletonRespawnController : BraveBehaviour
{
    public void Reposition() { Vector2 from = GameManager.Instance.BestActivePlayer.CenterPosition; }

    private int m_state;
}

public class HellDraggerArbitrary : BraveBehaviour
{

    public GameObject HellDragVFX;
}

public class DragunCracktonMap : BraveBehaviour
{
    public List<Texture> crackSprites = new List<Texture>();
}

public class CoalGuyController : BraveBehaviour
{
    public tk2dSpriteAnimator eyes;
}

public class LedgeGoblinHelmetController : BraveBehaviour
{
    public void Interact(PlayerController interactor) { }
}

public class DraGunKnifeDaggers1 : Brave.BulletScript.Script
{
    private List<GameObject> m_reticles = new List<GameObject>();
    public IEnumerator Top() { yield break; }
    private void CleanupReticles() { m_reticles.Clear(); }
}

public class ResourcefulRatDaggers1 : Brave.BulletScript.Script
{
    private List<GameObject> m_reticles = new List<GameObject>();
    public IEnumerator Top() { yield break; }
    private void CleanupReticles() { m_reticles.Clear(); }
}

public class ResourcefulRatQuickDaggers1 : Brave.BulletScript.Script
{
    private List<GameObject> m_reticles = new List<GameObject>();
    public IEnumerator Top() { yield break; }
    private void CleanupReticles() { m_reticles.Clear(); }
}
