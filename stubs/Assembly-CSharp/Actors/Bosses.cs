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
    public void TriggerSequence(PlayerController targetPlayer) { }

    public PortraitSlideSettings portraitSlideSettings;
    public TriggerType triggerType;
    public enum TriggerType
    {
        BossTriggerZone,
    }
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
    public float numFeathersToSpawn;
    public void TriggerSequence(PlayerController primaryPlayer) { }

    public AIAnimator gullAnimator;
    public GameObject feathersVFX;
    public GameObject feathersDebris;





    public ScreenShakeSettings landingShakeSettings;
    public ScreenShakeSettings featherShakeSettings;
}

public class HighPriestIntroDoer : SpecificIntroDoer
{


    public AIActor head;
}

public class MegalichIntroDoer : SpecificIntroDoer
{
}

public class MetalGearRatIntroDoer : SpecificIntroDoer
{
}

public class GatlingGullOutroDoer : BraveBehaviour
{


    public GameObject CrowVFX;
}

public class PotFairyEngageDoer : BraveBehaviour
{
}

public class BabyDragunController : BraveBehaviour
{
    public DraGunController Parent;

    public List<Transform> Segments = new List<Transform>();
    public AIActor HeadAnimator;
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
}

public class BashelliskHeadController : BashelliskSegment
{
    public List<BashelliskSegment> Body;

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
}

public class BigShotgunController : BraveBehaviour
{
    public Array TargetEnemies;
    public bool SuckRadius;
}

public class BossFinalRogueLaserGun : BraveBehaviour
{


    public BasicBeamController m_laserBeam;
    public AIActor ship;
}

public class BulletKingDeathController : BraveBehaviour
{


    public GameObject thronePrefab;
}

public class BulletKingToadieController : BraveBehaviour
{
    public tk2dSpriteAnimator scepterAnimator;
    public bool ShouldCry;
}

public class BulletKingWallOpenDoer : BraveBehaviour
{
}

public class DemonFaceController : BraveBehaviour
{
    public float RequiredCurse;

    public int RequiredCurrency;
}

public class DemonWallController : BraveBehaviour
{
}

public class DemonWallDeathController : BraveBehaviour
{
    public GameObject deathEyes;
    public GameObject deathOil;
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
    public GameObject AdvancedDraGunPrefab;
    public Transform headShootPoint;

    public bool HasDoneIntro;
}

public class GatlingGullCrowController : BraveBehaviour
{
}

public class GripMasterController : BraveBehaviour
{
    public void OnAttack() { }
    public int Grip_OverrideRoomsToSendBackward;
}

public class HelicopterDeathController : BraveBehaviour
{
    public GameObject explosionVfx;
    public GameObject bigExplosionVfx;
}

public class HelicopterSnowController : BraveBehaviour
{
}

public class MeduziDeathController : BraveBehaviour
{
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
}

public class ReverseBeamController : BasicBeamController
{
}

public class RaidenBeamController : BeamController
{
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
}

public class AdvancedDraGunDeathController : BraveBehaviour
{

    public GameObject fingerDebris;
    public GameObject neckDebris;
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
}

public class TBulonController : BraveBehaviour
{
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
}

public class InfinilichIntroDoer : SpecificIntroDoer
{
}

public class BossStatuesController : BraveBehaviour
{
}

public class AdvancedDraGunIntroDoer : SpecificIntroDoer
{
}

public class GunonDeathController : BraveBehaviour
{
}

public class DraGunThirdEyeController : BraveBehaviour
{
    public List<ParticleSystem> particleSystems;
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
}

public class BossFinalRobotDeathController : BraveBehaviour
{
}

public class BossFinalConvictDeathController : BraveBehaviour
{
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
}

public class PreloadBossBar : BraveBehaviour
{
}
