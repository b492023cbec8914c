/*
 * A MonoBehaviour that leaves a fading trail behind a source sprite. It copies the sprite's
 * current frame into pooled shadow sprites, fades each one out, and destroys itself once the
 * source is gone and no shadow is still visible. Create takes its settings from a template's
 * AfterImageTrailController and counts against a global cap of 24 trails, with at most 6 shadows
 * per trail. CreateHollow builds an uncounted trail with fixed settings on its own disabled
 * controller. Callers end a trail with Stop or pause it through emitting. All fading, reuse and
 * spawning happen in LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class PlayerShotAfterImage : MonoBehaviour
    {
        internal const int MaxActiveShotTrails = 24;
        internal const int MaxShadowsPerTrail = 6;
        /// <summary>
        /// Shared by every instance. Only Create increments it, and OnDestroy decrements it only
        /// for trails made by Create.
        /// </summary>
        private static int activeShotTrails;
        internal static int ActiveShotTrailCount { get { return activeShotTrails; } }

        internal tk2dBaseSprite source;
        internal bool emitting = true;
        /// <summary>
        /// Holds last frame's emitting value so a false-to-true change restarts the spawn delay.
        /// </summary>
        private bool previouslyEmitting = true;
        private bool countedAsShotTrail;
        private AfterImageTrailController settings;
        private Shader imageShader;
        private readonly List<Shadow> shadows = new List<Shadow>();
        private Vector2 lastSpawnPosition;
        private float spawnTimer;

        internal static PlayerShotAfterImage Create(tk2dBaseSprite template, tk2dSprite visual)
        {
            var settings = template.GetComponent<AfterImageTrailController>();
            // Returns null if the template has no enabled controller with spawnShadows set, or if
            // 24 counted trails are already alive.
            if (settings == null || !settings.enabled || !settings.spawnShadows)
                return null;
            if (activeShotTrails >= MaxActiveShotTrails) return null;
            var holder = new GameObject("EtgmPlayerShotAfterImage");
            holder.transform.parent = SpawnManager.Instance.VFX;
            var created = holder.AddComponent<PlayerShotAfterImage>();
            created.countedAsShotTrail = true;
            activeShotTrails++;
            created.source = visual;
            created.settings = settings;
            // The shader comes from the optional shader, then the override shader, then a cached
            // fallback.
            created.imageShader = settings.OptionalImageShader ?? settings.OverrideImageShader ??
                ShaderCache.Acquire("Brave/Internal/HighPriestAfterImage");
            created.lastSpawnPosition = visual.transform.position;
            // Starting the timer at one full delay makes the first shadow wait one interval.
            created.spawnTimer = settings.shadowTimeDelay;
            return created;
        }

        /// <summary>
        /// This trail is not counted, so neither the global cap nor the per-trail shadow cap
        /// applies. It also has no parent, unlike Create.
        /// </summary>
        internal static PlayerShotAfterImage CreateHollow(tk2dBaseSprite visual)
        {
            var holder = new GameObject("EtgmHollowAfterImage");
            var created = holder.AddComponent<PlayerShotAfterImage>();
            created.source = visual;
            created.settings = holder.AddComponent<AfterImageTrailController>();
            created.settings.enabled = false;
            created.settings.spawnShadows = false;
            created.settings.shadowTimeDelay = 0.05f;
            created.settings.shadowLifetime = 0.3f;
            created.settings.minTranslation = 0.05f;
            created.settings.maxEmission = 0;
            created.settings.minEmission = 0;
            created.settings.targetHeight = -2;
            created.settings.dashColor = new Color(0, 0.44140625f, 0.55859375f, 1);
            created.imageShader = ShaderCache.Acquire("Brave/Internal/DownwellAfterImage");
            created.lastSpawnPosition = visual.transform.position;
            created.spawnTimer = created.settings.shadowTimeDelay;
            return created;
        }

        /// <summary>
        /// Clearing source stops spawning. LateUpdate then destroys the object once every shadow
        /// has faded.
        /// </summary>
        internal void Stop()
        {
            source = null;
        }

        private void LateUpdate()
        {
            var delta = BraveTime.DeltaTime;
            Shadow available = null;
            var active = 0;
            // amount = remaining / lifetime falls from 1 to 0, so opacity fades out while emission
            // moves from minEmission toward maxEmission. Example: lifetime 0.3 and remaining 0.15
            // give opacity 0.5.
            foreach (var shadow in shadows)
            {
                if (shadow.remaining > 0f)
                {
                    shadow.remaining -= delta;
                    if (shadow.remaining <= 0f) shadow.sprite.renderer.enabled = false;
                    else
                    {
                        var amount = shadow.remaining / settings.shadowLifetime;
                        shadow.material.SetFloat("_EmissivePower", Mathf.Lerp(settings.maxEmission, settings.minEmission, amount));
                        shadow.material.SetFloat("_Opacity", amount);
                        active++;
                    }
                }
                // The first expired shadow is kept for reuse, so the pool grows only when every
                // shadow is still fading.
                if (shadow.remaining <= 0f && available == null) available = shadow;
            }

            if (emitting && !previouslyEmitting)
                spawnTimer = settings.shadowTimeDelay;
            previouslyEmitting = emitting;

            // While stopped or paused, shadows keep fading. Destruction waits for both a null
            // source and zero active shadows.
            if (source == null || !emitting)
            {
                if (source == null && active == 0) Destroy(gameObject);
                return;
            }

            if (spawnTimer > 0f) spawnTimer -= delta;
            // A new shadow needs both the timer to have elapsed and the source to have moved more
            // than minTranslation since the last spawn.
            if (spawnTimer > 0f || Vector2.Distance(lastSpawnPosition, source.transform.position) <= settings.minTranslation) return;

            if (available == null)
            {
                // At the per-trail cap the spawn is skipped, but the timer and position still
                // advance. The next attempt then waits one more delay and for further movement.
                if (countedAsShotTrail && shadows.Count >= MaxShadowsPerTrail)
                {
                    spawnTimer += settings.shadowTimeDelay;
                    lastSpawnPosition = source.transform.position;
                    return;
                }
                var child = new GameObject("after image");
                child.transform.parent = transform;
                if (settings.UseTargetLayer)
                    child.layer = LayerMask.NameToLayer(settings.TargetLayer);
                var sprite = tk2dSprite.AddComponent(child, source.Collection, source.spriteId);
                // Each shadow gets its own material copy so per-shadow opacity and emission leave
                // the shared material untouched. OnDestroy releases these copies.
                var material = new Material(sprite.renderer.sharedMaterial);
                material.shader = imageShader;
                available = new Shadow { sprite = sprite, material = material, collection = source.Collection, spriteId = source.spriteId };
                shadows.Add(available);
            }

            available.remaining = settings.shadowLifetime;
            var usable = available.sprite;
            // SetSprite is called only when the source's collection or sprite id differs from what
            // this shadow last showed.
            if (!available.primed || !object.ReferenceEquals(available.collection, source.Collection)
                || available.spriteId != source.spriteId)
            {
                usable.SetSprite(source.Collection, source.spriteId);
                available.collection = source.Collection;
                available.spriteId = source.spriteId;
            }
            usable.transform.position = source.transform.position;
            usable.transform.rotation = source.transform.rotation;
            usable.scale = source.scale;
            // One-time setup per pooled shadow: override material, perpendicular mode, dash colour
            // and height.
            if (!available.primed)
            {
                usable.usesOverrideMaterial = true;
                usable.IsPerpendicular = true;
                usable.renderer.sharedMaterial = available.material;
                available.material.SetColor("_DashColor", settings.dashColor);
                usable.HeightOffGround = settings.targetHeight;
                available.primed = true;
            }
            usable.renderer.enabled = true;
            available.material.SetFloat("_EmissivePower", settings.minEmission);
            available.material.SetFloat("_Opacity", 1f);
            usable.UpdateZDepth();
            // Adding to the timer instead of assigning keeps the cadence. Example: a timer at
            // -0.01 plus a 0.05 delay gives 0.04.
            spawnTimer += settings.shadowTimeDelay;
            lastSpawnPosition = source.transform.position;
        }

        private void OnDestroy()
        {
            // The flag is cleared first and the count is never taken below zero, so a trail is
            // released only once.
            if (countedAsShotTrail)
            {
                countedAsShotTrail = false;
                if (activeShotTrails > 0) activeShotTrails--;
            }
            for (var i = 0; i < shadows.Count; i++) Destroy(shadows[i].material);
        }

        /// <summary>
        /// A pooled shadow. A spriteId of -1 together with primed false forces the first reuse to
        /// set the sprite and material.
        /// </summary>
        private sealed class Shadow
        {
            public tk2dSprite sprite;
            public Material material;
            public float remaining;
            public tk2dSpriteCollectionData collection;
            public int spriteId = -1;
            public bool primed;
        }
    }
}
