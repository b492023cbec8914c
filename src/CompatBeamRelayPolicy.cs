using UnityEngine;

namespace EtgMultiplayer
{
    // Beam mesh frame: header plus vertex buffer.
    internal sealed class CompatBeamMeshFrame
    {
        public CompatBeamMeshHeader Header;
        public CompatBeamVertex[] Vertices;
        public int VertexCount;
    }

    // Pure rules for guarded beam wire-id resolution and shadow beam physical drive.
    internal static class CompatBeamRelayPolicy
    {
        internal static bool ShouldRelayLocalBeamVia0x79(bool shadowPlayerGunsEnabled,
                                                         bool isSpaceship,
                                                         bool isPrimaryOwner,
                                                         bool isShadowSafeGun,
                                                         bool isDuctTapeOrExternalModule)
        {
            // Only primary owners relay. With shadow player guns enabled outside
            // the spaceship, shadow-safe guns skip relay unless they are
            // duct-tape or external module guns.
            if (!isPrimaryOwner) {
                return false;
            }
            if (shadowPlayerGunsEnabled && !isSpaceship) {
                if (isShadowSafeGun && !isDuctTapeOrExternalModule) {
                    return false;
                }
            }
            // With shadow guns disabled, or inside the spaceship, every primary-owner beam is
            // relayed.
            return true;
        }

        // Resolves the wire id for relay; unresolved ids map to the absent sentinel.
        internal static ushort ResolveStableWireGunId(CompatPickupWireMap map, int localGunId)
        {
            // A null map and a negative local id both yield the absent sentinel instead of
            // failing.
            if (map == null || localGunId < 0) {
                return ushort.MaxValue;
            }
            int wire = map.ToWirePickupId(localGunId, true);
            // A mapped wire id of 65535 is refused too, so a real id never collides with the
            // absent sentinel.
            if (wire < 0 || wire >= ushort.MaxValue) {
                return ushort.MaxValue;
            }
            return (ushort)wire;
        }

        // Validates an incoming 0x04 GunId field. Absent sentinel is always
        // accepted. A present id must resolve through the same guarded map used
        // by relay.
        internal static bool IsValidReceivedWireGunId(CompatPickupWireMap map, int wireGunId)
        {
            if (wireGunId == ushort.MaxValue) {
                return true;
            }
            if (map == null || wireGunId < 0 || wireGunId > ushort.MaxValue) {
                return false;
            }
            return map.FromWirePickupId(wireGunId, true) >= 0;
        }

        // Whether the active or secondary gun has a registered shadow gun.
        internal static bool CanDriveShadowPostMovement(CompatPickupWireMap map,
                                                        bool hasActiveGun,
                                                        int activeGunId,
                                                        bool hasSecondaryGun,
                                                        int secondaryGunId)
        {
            if (map == null) {
                return false;
            }
            // The active gun is checked first. A negative id skips the map lookup.
            if (hasActiveGun && activeGunId >= 0 &&
                map.ShadowGun(activeGunId) != null) {
                return true;
            }
            if (hasSecondaryGun && secondaryGunId >= 0 &&
                map.ShadowGun(secondaryGunId) != null) {
                return true;
            }
            return false;
        }

        // Non-shadow beam frames always pass; shadow beam frames require a
        // registered shadow gun for the beam's local gun id.
        internal static bool AllowShadowBeamFrameUpdate(CompatPickupWireMap map,
                                                         bool isShadowBeamOrOwner,
                                                         int beamGunLocalId)
        {
            if (!isShadowBeamOrOwner) {
                return true;
            }
            return map != null && beamGunLocalId >= 0 &&
                   map.ShadowGun(beamGunLocalId) != null;
        }
    }
}
