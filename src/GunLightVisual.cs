/*
 * Mirrors a gun's light onto a given anchor transform from decoded GunLightWire frames. Apply
 * creates the Light lazily, copying cookie, flare and shadow tuning from the gun's database entry,
 * then overwrites the per-frame properties and the local transform on every call. A change of
 * anchor, gun id or equipment revision destroys the old light first, so those copied settings
 * always come from the current gun. Clear destroys the light object and forgets the anchor.
 */
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class GunLightVisual
    {
        internal Light Light;
        private Transform anchor;
        private ushort gunId;
        private ushort equipmentRevision;

        internal void Apply(GunLightWire.Frame frame, Transform finalAnchor)
        {
            // Any identity change tears the light down so the copied cookie and shadow settings
            // are taken again from the new gun rather than kept from the old one.
            if (anchor != finalAnchor || gunId != frame.GunId || equipmentRevision != frame.EquipmentRevision)
                Clear();
            if (Light == null)
            {
                var source = PickupObjectDatabase.GetById(frame.GunId) as Gun;
                // An id that is not a Gun, or a gun without a light, returns before anything is
                // created; Light stays null, so the next Apply repeats the lookup.
                if (source == null || source.light == null)
                    return;
                var gameObject = new GameObject("EtgmGunLight_" + frame.Slot + "_" + ((frame.Flags & GunLightWire.Secondary) != 0 ? "secondary" : "primary"));
                Light = gameObject.AddComponent<Light>();
                // Starts disabled so nothing renders until the frame values below are applied; the
                // last line of Apply sets the real visibility.
                Light.enabled = false;
                Light.cookie = source.light.cookie;
                Light.cookieSize = source.light.cookieSize;
                Light.flare = source.light.flare;
                Light.shadowBias = source.light.shadowBias;
                Light.shadowNormalBias = source.light.shadowNormalBias;
                Light.shadowNearPlane = source.light.shadowNearPlane;
                Light.shadowStrength = source.light.shadowStrength;
                Light.shadowResolution = source.light.shadowResolution;
                // The identity is recorded only when the light is built, and the check at the top
                // of Apply compares against it.
                anchor = finalAnchor;
                gunId = frame.GunId;
                equipmentRevision = frame.EquipmentRevision;
                gameObject.transform.SetParent(finalAnchor, false);
            }
            Light.gameObject.layer = frame.Layer;
            Light.type = frame.Type;
            Light.shadows = frame.Shadows;
            Light.renderMode = frame.RenderMode;
            Light.cullingMask = frame.CullingMask;
            Light.color = frame.Color;
            Light.intensity = frame.Intensity;
            Light.range = frame.Range;
            Light.spotAngle = frame.SpotAngle;
            Light.bounceIntensity = frame.BounceIntensity;
            var transform = Light.transform;
            transform.localPosition = frame.Position;
            transform.localRotation = frame.Rotation;
            transform.localScale = frame.Scale;
            // Runs after the local transform is set because it reads the resulting world position;
            // z becomes world y plus Depth, e.g. y 3 and Depth -0.5 give z 2.5.
            var position = transform.position;
            position.z = position.y + frame.Depth;
            transform.position = position;
            Light.enabled = (frame.Flags & GunLightWire.Visible) != 0;
        }

        internal void Clear()
        {
            if (Light != null)
            {
                Light.enabled = false;
                UnityEngine.Object.Destroy(Light.gameObject);
            }
            // Resetting anchor to null makes the next Apply's identity check fail, so a fresh
            // light is built even for the same gun.
            Light = null;
            anchor = null;
        }
    }
}
