// Stand-in for the game's assembly (Assembly-CSharp): more challenge modifiers and environment pieces (the past's
// tunnel, the rat's reward room, the Breach gun shrine, mine cart factories, spot lights, breakable chunks).
// Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

public class BestForLastChallengeModifier : ChallengeModifier
{
    private GameObject m_instanceVFX;
}

public class BossStatuesChallengeModifier : ChallengeModifier { }

public class DarknessChallengeModifier : ChallengeModifier { }

public class DemonWallChallengeModifier : ChallengeModifier
{
    private AIActor m_sniper1;
    private AIActor m_sniper2;
}

public class DragunRageChallengeModifier : ChallengeModifier
{
    private void HandleProjectiles(Brave.BulletScript.Bullet bullet, Projectile projectile) { }
}

public class EnemyDeathBurstChallengeModifier : ChallengeModifier
{
    private void OnEnemyDamaged(float damage, bool fatal, HealthHaver target) { }
}

public class ExplodingEnemiesChallengeModifier : ChallengeModifier
{
    private void OnEnemyDamaged(float damage, bool fatal, HealthHaver target) { }
}

public class GunQueueChallengeModifier : ChallengeModifier
{
    public bool IsValid(RoomHandler room) { return true; }
}

public class HauntedChallengeModifier : ChallengeModifier
{
    private void OnEnemyDamaged(float damage, bool fatal, HealthHaver target) { }
}

public class HighStressChallengeModifier : ChallengeModifier { }

public class TunnelThatCanKillThePast : BraveBehaviour
{
    public Kvant.Tunnel targetTunnel;
}

public class ResourcefulRatRewardRoomController : DungeonPlaceableBehaviour { }

public class FoyerAlternateGunShrineController : BraveBehaviour { }

public class MineCartFactory : DungeonPlaceableBehaviour { }

public class SpotLightHelper : BraveBehaviour
{
    public float rotationSpeed;
}

public class BreakableChunk : BraveBehaviour
{
    public void Trigger(bool destroyAfterTrigger, Vector3 sourcePosition) { }
}
