// Stand-in for the game's assembly (Assembly-CSharp): companions and orbitals.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class PlayerOrbitalItem : PassiveItem
{
}

public class IounStoneOrbitalItem : PlayerOrbitalItem
{
}

public class CompanionFollowPlayerBehavior : BehaviorBase
{
}

public class PlayerOrbital : BraveBehaviour, IPlayerOrbital
{
}

public class PlayerOrbitalFollower : BraveBehaviour, IPlayerOrbital
{
}

public class MultiTemporaryOrbitalLayer
{
}
public interface IPlayerOrbital
{
}
