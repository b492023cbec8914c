// Stand-in for the game's assembly (Assembly-CSharp): synergies and their processors.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class AdvancedSynergyEntry
{
}

public class AdvancedSynergyDatabase
{
}

public class AmbientProjectileSynergyProcessor : BraveBehaviour
{
}

public class AuraSynergyProcessor : BraveBehaviour
{
}

public class BarrageSynergyProcessor : BraveBehaviour
{
}

public class CompanionSynergyProcessor : BraveBehaviour
{
}

public class DodgeRollSynergyProcessor : BraveBehaviour
{
}

public class DualWieldSynergyProcessor : BraveBehaviour
{
}

public class GooperSynergyProcessor : BraveBehaviour
{
}

public class HoveringGunSynergyProcessor : BraveBehaviour
{
}

public class ModifyBeamSynergyProcessor : BraveBehaviour
{
}

public class ModifyProjectileSynergyProcessor : BraveBehaviour
{
}

public class OnActiveItemUsedSynergyProcessor : BraveBehaviour
{
}

public class OnKilledEnemySynergyProcessor : BraveBehaviour
{
}

public class OrbitalSynergyProcessor : BraveBehaviour
{
}

public class ShootVolleyFromObjectSynergyProcessor : BraveBehaviour
{
}
public enum CustomSynergyType
{
    PSIONIC_DECOY,
    NANOMACHINES,
    EXALTATION,
    DOUBLE_TELEPORTER,
}
