using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lazily filled by PilotPoseLibrary; if the pilot prefab or its animator cannot be found
        /// it stays null and the lookup is retried on the next access.
        /// </summary>
        private tk2dSpriteAnimation pilotPoseLibrary;

        // Ghost animation frame-sync counters and rate limit.
        private long ghostFrameNudges;
        /// <summary>
        /// Counts ticks where the ghost stayed on the same clip but was more than 2 frames away
        /// from the peer's reported frame, whether or not a nudge followed.
        /// </summary>
        private long ghostFrameWouldRestart;

        /// <summary>
        /// Keys whose ghosts take the ship branch of DriveGhostAnimation instead of character frame
        /// sync.
        /// </summary>
        private readonly HashSet<int> ghostShips = new HashSet<int>();
        /// <summary>
        /// Palette captured per slot by MakeGhost's ship path and written onto the ship sprite's
        /// shared material on every animation tick; an entry is only overwritten, never removed,
        /// when a later ship ghost yields no palette.
        /// </summary>
        private readonly Dictionary<int, Texture> shipPalettes = new Dictionary<int, Texture>();
        /// <summary>
        /// Shader captured per slot alongside the palette; the animation tick reassigns it only
        /// when the material's shader differs.
        /// </summary>
        private readonly Dictionary<int, Shader> shipShaders = new Dictionary<int, Shader>();

        // Remote appearance, one entry per network slot.
        private readonly Dictionary<int, GhostCostume> ghostCostumes = new Dictionary<int, GhostCostume>();
        /// <summary>
        /// One timestamp for all ghosts, so the 0.2 s nudge limit applies globally rather than per
        /// peer.
        /// </summary>
        private float ghostFrameNudgeAt;
        /// <summary>
        /// Once set, the local and ghost hierarchy dump in DriveGhostAnimation never runs again.
        /// </summary>
        private bool loggedPlayerStructure;

        /// <summary>
        /// Timestamps for the 5 s rate limits on the SHIP-ANIM and SHIP-POKE log lines; shared by
        /// all ship ghosts, so at most one of each is written per 5 s in total.
        /// </summary>
        private float ghostShipLogAt;
        private float ghostPokeLogAt;

        // ----------------------------------------------------------------
        // Ship-ghost diagnostic: dump a ship sprite's render state so a
        // ghost (same prefab) can be made to look the same.
        // ----------------------------------------------------------------
        private static void DescribeShipSprite(System.Text.StringBuilder sb, tk2dBaseSprite s)
        {
            // Output is comma-separated key=value pairs appended to sb, e.g.
            // "id=12,mode=1,mat=...,en=1,visible=0,sort=3"; a null sprite writes only "-".
            if (s == null) { sb.Append("-"); return; }
            sb.Append("id=").Append(s.spriteId);
            sb.Append(",mode=").Append((int)s.OverrideMaterialMode);
            Renderer r = s.renderer;
            // Without a renderer there is no material or visibility to report, so the description
            // ends after id and mode.
            if (r == null) { sb.Append(",noRenderer"); return; }
            Material m = r.sharedMaterial;
            sb.Append(",mat=").Append(m != null ? m.name : "-");
            // matId 0 stands for no material; instance ids tell a shared material apart from a
            // per-renderer copy with the same name.
            sb.Append(",matId=").Append(m != null ? m.GetInstanceID() : 0);
            if (m != null)
            {
                // HasProperty guards each read so materials whose shader lacks the property report
                // "-" instead of querying it.
                Texture mt = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                Texture pt = m.HasProperty("_PaletteTex") ? m.GetTexture("_PaletteTex") : null;
                sb.Append(",main=").Append(mt != null ? mt.name : "-");
                sb.Append(",pal=").Append(pt != null ? pt.name : "-");
                sb.Append(",shader=").Append(m.shader != null ? m.shader.name : "-");
                // Colours are written as four two-decimal channels, e.g. opaque white becomes
                // "1.00/1.00/1.00/1.00".
                if (m.HasProperty("_OverrideColor"))
                { Color c = m.GetColor("_OverrideColor"); sb.Append(",ov=").Append(c.r.ToString("F2")).Append("/").Append(c.g.ToString("F2")).Append("/").Append(c.b.ToString("F2")).Append("/").Append(c.a.ToString("F2")); }
                if (m.HasProperty("_FlatColor"))
                { Color c = m.GetColor("_FlatColor"); sb.Append(",flat=").Append(c.r.ToString("F2")).Append("/").Append(c.g.ToString("F2")).Append("/").Append(c.b.ToString("F2")).Append("/").Append(c.a.ToString("F2")); }
                if (m.HasProperty("_Perpendicular")) { sb.Append(",perp=").Append(m.GetFloat("_Perpendicular")); }
            }
            // Booleans are written as 1 or 0 so the line stays compact and numeric.
            sb.Append(",en=").Append(r.enabled ? 1 : 0);
            sb.Append(",visible=").Append(r.isVisible ? 1 : 0);
            sb.Append(",sort=").Append(r.sortingOrder);
        }

        /// <summary>
        /// Returns the configured ghost object, a fallback sprite, or null; any exception in setup
        /// is logged and yields null.
        /// </summary>
        private GameObject MakeGhost(Peer p)
        {
            try
            {
                // Identity 255 skips prefab loading entirely and uses the tinted copy of the local
                // sprite.
                if (p.charIdentity == 255)
                {
                    return MakeFallbackGhost(p);
                }

                // Custom shadow identities load the Pilot prefab as a base body and have their
                // sprite and animation swapped to the prototype's further down.
                bool isShadowCharacter = CompatShadowCharacter.IsCustomIdentity(p.charIdentity);
                // When a ship is wanted, every identity, including shadow ones, uses the same coop
                // ship prefab.
                bool wantsShip = GhostWantsShip();
                string path = wantsShip
                    ? "PlayerCoopShip"
                    : CharacterSelectController.GetCharacterPathFromIdentity(
                        isShadowCharacter ? PlayableCharacters.Pilot : (PlayableCharacters)p.charIdentity);
                GameObject prefab = BraveResources.Load(path, ".prefab") as GameObject;
                // A shadow character whose prefab fails to load returns null rather than a
                // fallback sprite.
                if (prefab == null) return isShadowCharacter ? null : MakeFallbackGhost(p);
                GameObject go = UnityEngine.Object.Instantiate(prefab);
                // The name carries the slot number so each peer's ghost can be told apart in the
                // scene.
                go.name = "EtgmGhost_slot" + p.assignedSlot;

                try
                {
                    // Read from the prefab, so these values do not depend on the instance, whose
                    // behaviours are destroyed further down.
                    PlayerController donor = prefab.GetComponent<PlayerController>();

                    // No gameplay controller components on the ghost, but its minimap icon is
                    // harmless cosmetic data. Keep it in a slot-indexed side table so one
                    // peer's icon cannot overwrite another's.
                    try
                    {
                        ghostMinimapIcons[p.assignedSlot] = donor != null ? donor.minimapIconPrefab : null;
                    }
                    catch (Exception) { /* cosmetic map icon only */ }

                    // Record the prefab's costume libraries for this slot.
                    GhostCostume costume;
                    // The costume record for a slot is reused across respawns; its fields are
                    // overwritten below on each call.
                    if (!ghostCostumes.TryGetValue(p.assignedSlot, out costume))
                    {
                        costume = new GhostCostume();
                        ghostCostumes[p.assignedSlot] = costume;
                    }
                    // The base library comes from the prefab's body animator and the alternate
                    // library from its controller; both stay null if either part is missing.
                    tk2dSpriteAnimator playerAnimator = PrefabBodyAnimator(prefab);
                    costume.baseLibrary = playerAnimator != null ? playerAnimator.Library : null;
                    costume.altLibrary = donor != null ? donor.AlternateCostumeLibrary : null;
                    // The prototype swap happens only for a non-ship body and only when the compat
                    // layer resolves a prototype for this identity.
                    if (isShadowCharacter && !wantsShip && CompatApi.TryGetShadowCharacterPrefab(p.charIdentity, out GameObject prototype))
                    {
                        PlayerController prototypeController = prototype.GetComponent<PlayerController>();
                        tk2dBaseSprite prototypeSprite = prototypeController.sprite ?? FindBodySprite(prototype);
                        if (prototypeSprite != null && prototypeSprite.Collection != null)
                        {
                            tk2dSpriteAnimator animator = PrefabBodyAnimator(go);
                            tk2dBaseSprite bodySprite = animator.GetComponent<tk2dBaseSprite>();
                            tk2dSpriteAnimator prototypeAnimator = prototypeSprite.GetComponent<tk2dSpriteAnimator>();
                            // Stopping and clearing the clip before the library changes means no
                            // pilot clip is still running against the new library; with
                            // playAutomatically off, DriveGhostAnimation alone picks clips.
                            animator.Stop();
                            animator.ForceClearCurrentClip();
                            animator.playAutomatically = false;
                            // Ghost bodies never play animation audio.
                            animator.MuteAudio = true;
                            // The chained assignment stores the prototype library in both the
                            // animator and the costume record, or null in both if the prototype
                            // has no animator.
                            animator.Library = costume.baseLibrary = prototypeAnimator != null ? prototypeAnimator.Library : null;
                            if (prototypeAnimator != null) animator.DefaultClipId = prototypeAnimator.DefaultClipId;
                            costume.altLibrary = prototypeController.AlternateCostumeLibrary;
                            // Cleared first so that, when the prototype has no override material,
                            // the ghost renders with the collection material that SetSprite
                            // brings.
                            bodySprite.usesOverrideMaterial = false;
                            bodySprite.SetSprite(prototypeSprite.Collection, prototypeSprite.spriteId);
                            Material prototypeMaterial = prototypeSprite.renderer.sharedMaterial;
                            if (prototypeMaterial != null && prototypeSprite.usesOverrideMaterial)
                            {
                                // renderer.material yields a per-renderer instance, so the shader
                                // and property copy do not alter the shared material used by other
                                // sprites.
                                Material ghostMaterial = bodySprite.renderer.material;
                                ghostMaterial.shader = prototypeMaterial.shader;
                                ghostMaterial.CopyPropertiesFromMaterial(prototypeMaterial);
                                bodySprite.OverrideMaterialMode = prototypeSprite.OverrideMaterialMode;
                                bodySprite.usesOverrideMaterial = true;
                            }
                            // Scale and local transform are copied so the body's size and offset
                            // match the prototype rather than the pilot base.
                            bodySprite.scale = prototypeSprite.scale;
                            bodySprite.transform.localScale = prototypeSprite.transform.localScale;
                            bodySprite.transform.localPosition = prototypeSprite.transform.localPosition;
                        }
                    }
                    // The corpse library is only present when the prefab's controller is a
                    // spaceship controller; otherwise it is cleared.
                    PlayerSpaceshipController shipDonor = donor as PlayerSpaceshipController;
                    costume.shipCorpseLibrary = shipDonor != null ? shipDonor.TimefallCorpseLibrary : null;
                    costume.altApplied = false;
                    costume.character = p.charIdentity;
                }
                catch (Exception ce) { LogBoth("costume libraries for character " + p.charIdentity + ": " + ce.Message); }

                // Find the body transform (pilot prefab names it "PlayerSprite").
                Transform body = null;
                // Inactive children are searched too and the first match wins; if none is found,
                // only shadow-named children survive the strip below.
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                    if (t.name == "PlayerSprite") { body = t; break; }

                // Strip all gameplay junk: child object trees (weapon, targets),
                // and disable behaviours that aren't our sprite/animator.
                // Keep the body, its parent and the shadow.
                for (int i = go.transform.childCount - 1; i >= 0; i--)
                {
                    Transform c = go.transform.GetChild(i);
                    // Kept children are PlayerSprite, a shadow in either case, and the body's
                    // parent when that parent is a direct child; everything else, including weapon
                    // trees, is destroyed.
                    if (c.name == "PlayerSprite" || c.name == "shadow" || c.name == "Shadow") continue;
                    if (body != null && c == body.parent) continue;
                    // Destroy is deferred to the end of the frame, so the objects are still
                    // present while the rest of this method runs.
                    UnityEngine.Object.Destroy(c.gameObject);
                }
                // Every behaviour, including the player controller, is removed except sprite and
                // animator components.
                foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb is tk2dBaseSprite || mb is tk2dSpriteAnimator) continue;
                    UnityEngine.Object.Destroy(mb);
                }
                // Colliders and rigidbodies go too, so the ghost takes part in no physics or
                // collision.
                foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                    UnityEngine.Object.Destroy(col);
                foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                    UnityEngine.Object.Destroy(rb);

                if (wantsShip)
                {
                    // The ship controller is read from the prefab only as a fallback source of the
                    // palette texture.
                    PlayerSpaceshipController ship = prefab.GetComponent<PlayerSpaceshipController>();
                    tk2dSprite shipSprite = body != null ? body.GetComponent<tk2dSprite>() : null;
                    // If the body has no tk2dSprite, the first one anywhere in the ghost, active
                    // or not, is patched instead.
                    if (shipSprite == null) shipSprite = go.GetComponentInChildren<tk2dSprite>(true);
                    LogBoth("SHIP-PATCH obj=" + (shipSprite != null ? shipSprite.gameObject.name : "-")
                        + " body=" + (body != null ? body.name : "-")
                        + " id=" + (shipSprite != null ? shipSprite.spriteId : -1)
                        + " mat=" + (shipSprite != null && shipSprite.renderer != null && shipSprite.renderer.sharedMaterial != null ? shipSprite.renderer.sharedMaterial.name : "-"));
                    // Use an override material instance; _Perpendicular keeps its
                    // current value.
                    if (shipSprite != null && shipSprite.renderer != null)
                    {
                        // Setting the override flag and then reading renderer.material gives this
                        // ghost its own material instance for the palette and shader capture.
                        shipSprite.usesOverrideMaterial = true;
                        Material m = shipSprite.renderer.material;
                        if (m.HasProperty("_Perpendicular"))
                        {
                            float perp = m.GetFloat("_Perpendicular");
                            m.SetFloat("_Perpendicular", perp);
                        }
                        // Capture the palette (from the material instance, else the
                        // prefab) and the shader per slot so the remote animation
                        // loop can stamp them every frame.
                        Texture pal = m.HasProperty("_PaletteTex")
                            ? m.GetTexture("_PaletteTex") : null;
                        // The material's palette is preferred and the prefab's used only when the
                        // material has none; with neither, the slot's earlier entry is left
                        // untouched.
                        if (pal == null && ship != null) pal = ship.PaletteTex;
                        if (pal != null) { shipPalettes[p.assignedSlot] = pal; }
                        if (m.shader != null) { shipShaders[p.assignedSlot] = m.shader; }
                        LogBoth("SHIP-PAL fromMat=" + (m.HasProperty("_PaletteTex") && m.GetTexture("_PaletteTex") != null ? m.GetTexture("_PaletteTex").name : "-")
                            + " fromPrefab=" + (ship != null && ship.PaletteTex != null ? ship.PaletteTex.name : "-")
                            + " stored=" + (pal != null ? pal.name : "-")
                            + " prop=" + (m.HasProperty("_PaletteTex") ? 1 : 0)
                            + " shader=" + (m.shader != null ? m.shader.name : "-"));
                        // The ship is drawn flat at height 3, and its depth is recomputed at once
                        // from those values rather than waiting for a later update.
                        shipSprite.IsPerpendicular = false;
                        shipSprite.HeightOffGround = 3f;
                        shipSprite.UpdateZDepth();
                    }
                }

                // Place the ghost at the peer's last known position, slightly in front.
                {
                    // The same half-unit z shift is used by the fallback ghost.
                    Vector3 gp = p.lastPos;
                    gp.z -= 0.5f;
                    go.transform.position = gp;
                }
                LogBoth("Ghost spawned as '" + path + "' for slot " + p.assignedSlot);
                {
                    // Diagnostic line listing every sprite with its collection name and every
                    // animator with its clip count, inactive ones included.
                    System.Text.StringBuilder gt = new System.Text.StringBuilder("Ghost tree [" + path + "]: ");
                    foreach (tk2dBaseSprite gs in go.GetComponentsInChildren<tk2dBaseSprite>(true))
                    {
                        gt.Append("S:").Append(gs.gameObject.name);
                        tk2dSpriteCollectionData gc = gs.Collection;
                        gt.Append("(").Append(gc != null ? gc.name : "?").Append(") ");
                    }
                    foreach (tk2dSpriteAnimator ga in go.GetComponentsInChildren<tk2dSpriteAnimator>(true))
                    {
                        gt.Append("A:").Append(ga.gameObject.name);
                        gt.Append("(clips=").Append(ga.Library != null && ga.Library.clips != null ? ga.Library.clips.Length : 0).Append(") ");
                    }
                    LogBoth(gt.ToString());
                }
                return go;
            }
            catch (Exception e) { LogBoth("Ghost make failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Returns null unless a local primary player with a sprite and collection exists; the
        /// result is a static copy of that sprite's current frame and has no animator.
        /// </summary>
        private GameObject MakeFallbackGhost(Peer p)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.PrimaryPlayer == null) return null;
            tk2dBaseSprite src;
            // An exception from the sprite getter is treated the same as no sprite.
            try { src = gm.PrimaryPlayer.sprite; } catch { src = null; }
            if (src == null || src.Collection == null) return null;
            // Tinted copy of the local player's current sprite, one per slot.
            GameObject go = new GameObject("EtgmGhost_slot" + p.assignedSlot);
            // The renderer and mesh filter are added before the sprite component, which draws its
            // mesh through them.
            go.AddComponent<MeshRenderer>();
            go.AddComponent<MeshFilter>();
            tk2dSprite sp = go.AddComponent<tk2dSprite>();
            sp.Collection = src.Collection;
            sp.spriteId = src.spriteId;
            sp.scale = src.scale;
            Color col = SlotColor(p.assignedSlot);
            sp.color = new Color(col.r, col.g, col.b, 0.8f);
            // Build is called after collection, id and scale are set so the mesh reflects them.
            sp.Build();
            Vector3 gp = p.lastPos;
            gp.z -= 0.5f;
            go.transform.position = gp;
            return go;
        }

        /// <summary>
        /// Resolves the body animator library of the prefab for identity 0 once and caches it; used
        /// to translate clip indices that peers report in the pilot's numbering.
        /// </summary>
        private tk2dSpriteAnimation PilotPoseLibrary
        {
            get
            {
                if (pilotPoseLibrary == null)
                {
                    GameObject pilot = CompatShadowCharacter.ResolvePrefab(0);
                    tk2dSpriteAnimator pilotAnimator = pilot != null ? PrefabBodyAnimator(pilot) : null;
                    if (pilotAnimator != null) pilotPoseLibrary = pilotAnimator.Library;
                }
                return pilotPoseLibrary;
            }
        }

        /// <summary>
        /// Syncs one ghost to the peer's reported presentation state; any exception is swallowed,
        /// so a bad tick simply leaves the ghost as it was.
        /// </summary>
        private void DriveGhostAnimation(Peer p, int key, GameObject go)
        {
            try
            {
                // One-time dump of the local player's and this ghost's sprite hierarchy so their
                // offsets and scales can be compared in the log.
                if (!loggedPlayerStructure)
                {
                    loggedPlayerStructure = true;
                    try
                    {
                        GameManager gm = GameManager.Instance;
                        tk2dBaseSprite localSprite = gm.PrimaryPlayer.sprite;
                        tk2dSpriteAnimator localAnimator = gm.PrimaryPlayer.spriteAnimator;
                        if (localSprite != null)
                        {
                            LogBoth("LOCAL sprite: obj='" + localSprite.gameObject.name
                                + "' parent='" + (localSprite.transform.parent != null ? localSprite.transform.parent.name : "<root>")
                                + "' localPos=" + localSprite.transform.localPosition.ToString("F3")
                                + " scale=" + localSprite.transform.localScale.ToString("F3"));
                        }
                        if (localAnimator != null)
                        {
                            LogBoth("LOCAL animator: obj='" + localAnimator.gameObject.name
                                + "' parent='" + (localAnimator.transform.parent != null ? localAnimator.transform.parent.name : "<root>") + "'");
                        }
                        tk2dBaseSprite ghostSprite = go.GetComponentInChildren<tk2dBaseSprite>(true);
                        if (ghostSprite != null)
                        {
                            LogBoth("GHOST  sprite: obj='" + ghostSprite.gameObject.name
                                + "' parent='" + (ghostSprite.transform.parent != null ? ghostSprite.transform.parent.name : "<root>")
                                + "' localPos=" + ghostSprite.transform.localPosition.ToString("F3")
                                + " scale=" + ghostSprite.transform.localScale.ToString("F3"));
                        }
                    }
                    catch (Exception se) { LogBoth("structure log failed: " + se.Message); }
                }

                // Bails out early when the ghost has no usable animator, library or clip array.
                GhostBody ghostBody = GhostBodyFor(key, go);
                tk2dSpriteAnimator animator = ghostBody.animator;
                if (animator == null || animator.Library == null || animator.Library.clips == null) return;
                // Called before any clip lookup; the clip arrays below are read from
                // animator.Library after this call returns.
                ApplyRemoteCostume(p, animator);

                if (ghostShips.Contains(key))
                {
                    tk2dSpriteAnimationClip[] shipClips = animator.Library != null ? animator.Library.clips : null;
                    tk2dSpriteAnimationClip shipClip = null;
                    // presClip is used directly as an index; out of range falls back to "idle_e",
                    // then to the first clip, e.g. index 40 in a 30-clip library gives "idle_e" if
                    // present.
                    if (shipClips != null && p.presClip < shipClips.Length) shipClip = shipClips[(int)p.presClip];
                    if (shipClip == null && shipClips != null && shipClips.Length > 0)
                    {
                        shipClip = animator.GetClipByName("idle_e");
                        if (shipClip == null) shipClip = shipClips[0];
                    }
                    // Play is called only on a change, so the running clip is not restarted every
                    // tick.
                    if (shipClip != null && animator.CurrentClip != shipClip) animator.Play(shipClip);
                    // Only used in the rate-limited log below.
                    bool firing = shipClip != null && shipClip.name != null && shipClip.name.StartsWith("fire");
                    tk2dBaseSprite shipSprite = ghostBody.animatorSprite;
                    if (shipSprite != null)
                    {
                        ApplyRemoteOverrideColor(p, shipSprite);
                        Material shared = shipSprite.renderer != null ? shipSprite.renderer.sharedMaterial : null;
                        Texture pal;
                        shipPalettes.TryGetValue(p.assignedSlot, out pal);
                        Shader shader;
                        shipShaders.TryGetValue(p.assignedSlot, out shader);
                        bool wrote = false;
                        // Shader and palette are written to the shared material each tick, with
                        // the values stored for this peer's slot.
                        if (shared != null && shader != null && shared.shader != shader) shared.shader = shader;
                        if (shared != null && shared.HasProperty("_PaletteTex") && pal != null)
                        {
                            shared.SetTexture("_PaletteTex", pal);
                            wrote = true;
                        }
                        if (Time.unscaledTime - ghostPokeLogAt >= 5f)
                        {
                            ghostPokeLogAt = Time.unscaledTime;
                            LogBoth(string.Concat(new object[]
                            {
                                "SHIP-POKE pal=", pal != null ? pal.name : "-",
                                " wrote=", wrote ? 1 : 0,
                                " readback=", shared != null && shared.HasProperty("_PaletteTex") && shared.GetTexture("_PaletteTex") != null ? shared.GetTexture("_PaletteTex").name : "-",
                                " smId=", shared != null ? shared.GetInstanceID() : 0,
                                " shader=", shared != null && shared.shader != null ? shared.shader.name : "-",
                                " hasPalProp=", shared != null && shared.HasProperty("_PaletteTex") ? 1 : 0,
                                " hasMainProp=", shared != null && shared.HasProperty("_MainTex") ? 1 : 0,
                                " sharedIsSame=", shared != null && shipSprite.renderer != null && shipSprite.renderer.sharedMaterial == shared ? 1 : 0
                            }));
                        }
                        shipSprite.FlipX = p.presFlip;
                        // A clip name starting with "dodgeroll" tells the rotation helper the ship
                        // is mid-roll.
                        bool rolling = shipClip != null && shipClip.name != null && shipClip.name.StartsWith("dodgeroll", StringComparison.Ordinal);
                        ApplyGhostShipRotation(p, shipSprite, rolling);
                    }
                    if (Time.unscaledTime - ghostShipLogAt >= 5f)
                    {
                        ghostShipLogAt = Time.unscaledTime;
                        Material mat = shipSprite != null && shipSprite.renderer != null ? shipSprite.renderer.sharedMaterial : null;
                        LogBoth(string.Concat(new object[]
                        {
                            "SHIP-ANIM firing=", firing ? 1 : 0,
                            " lib=", animator.Library != null ? animator.Library.name : "-",
                            " clip=", animator.CurrentClip != null ? animator.CurrentClip.name : "-",
                            " frame=", animator.CurrentFrame,
                            " id=", shipSprite != null ? shipSprite.spriteId : -1,
                            " obj=", shipSprite != null ? shipSprite.gameObject.name : "-",
                            " mat=", mat != null ? mat.name : "-",
                            " matId=", mat != null ? mat.GetInstanceID() : 0,
                            " pal=", mat != null && mat.HasProperty("_PaletteTex") && mat.GetTexture("_PaletteTex") != null ? mat.GetTexture("_PaletteTex").name : "-",
                            " main=", mat != null && mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null ? mat.GetTexture("_MainTex").name : "-",
                            " vis=", shipSprite != null && shipSprite.renderer != null && shipSprite.renderer.isVisible ? 1 : 0
                        }));
                    }
                    // Ship ghosts skip character frame sync and the sprite x offset below.
                    return;
                }

                tk2dSpriteAnimationClip[] clips = animator.Library.clips;
                // Without the pilot flag the reported index addresses this animator's own library
                // directly; out of range gives no target.
                tk2dSpriteAnimationClip target = p.presClip < clips.Length ? clips[(int)p.presClip] : null;
                bool useIdle = false;
                // Flag bit 64 marks the index as belonging to the pilot's library rather than this
                // one.
                if ((p.presClipFlags & 64) != 0)
                {
                    // The clip index refers to the pilot's library; map it by name.
                    tk2dSpriteAnimation poses = PilotPoseLibrary;
                    // In the pilot's numbering, 255 is never used as an
                    // index, and an out-of-range index gives no pose.
                    tk2dSpriteAnimationClip pose = p.presClip != 255 && poses != null && p.presClip < poses.clips.Length
                        ? poses.clips[(int)p.presClip] : null;
                    // When the pilot library is also the animator's library the pose clip is used
                    // as is; otherwise the clip with the same name is looked up here, and no match
                    // falls back to idle.
                    target = pose != null && poses != animator.Library ? animator.GetClipByName(pose.name) : pose;
                    useIdle = target == null;
                }
                else if (CompatShadowCharacter.IsCustomIdentity(p.charIdentity))
                {
                    // Shadow identities without the pilot flag always show idle instead of
                    // indexing their swapped library with the reported number.
                    useIdle = true;
                }
                if (useIdle)
                {
                    // Falls back to the animator's default clip when no clip is named "idle".
                    target = animator.GetClipByName("idle") ?? animator.DefaultClip;
                }

                bool switchClip = target != null && animator.CurrentClip != target;
                // Drift is measured only when staying on the same non-idle clip, e.g. current
                // frame 5 and reported frame 9 give drift 4, which is counted above 2 and nudged
                // above 3.
                int drift = !useIdle && !switchClip && animator.CurrentClip != null
                    ? Mathf.Abs(animator.CurrentFrame - p.presFrame) : 0;
                if (drift > 2) ghostFrameWouldRestart++;
                bool nudge = !switchClip && target != null && drift > 3;
                if (switchClip)
                {
                    // Starts the new clip at the reported frame, e.g. frame 6 at 12 fps gives 0.5
                    // s, capped just below the end: 8 frames gives about 0.666 s. Idle, frame 0 or
                    // fps 0 start at 0.001 s.
                    float startTime = !useIdle && target.fps > 0f && p.presFrame > 0
                        ? Mathf.Min(p.presFrame / target.fps, (target.frames.Length - 0.01f) / target.fps)
                        : 0.001f;
                    animator.Play(target, startTime, 0f, false);
                }
                else if (nudge && Time.unscaledTime - ghostFrameNudgeAt >= 0.2f)
                {
                    // This return skips the colour, offset and flip updates below for this tick.
                    if (target == null || target.frames == null || target.frames.Length == 0) return;
                    ghostFrameNudgeAt = Time.unscaledTime;
                    ghostFrameNudges++;
                    // The reported frame is clamped to the clip, so a peer ahead of this clip's
                    // length lands on its last frame.
                    animator.SetFrame(Mathf.Clamp((int)p.presFrame, 0, target.frames.Length - 1), false);
                }

                tk2dBaseSprite bodySprite = ghostBody.animatorSprite;
                if (bodySprite != null)
                {
                    ApplyRemoteOverrideColor(p, bodySprite);
                    Vector3 local = bodySprite.transform.localPosition;
                    // Only x comes from the peer; y and z keep the body's local values.
                    local.x = p.presSprX;
                    bodySprite.transform.localPosition = local;
                    bodySprite.FlipX = p.presFlip;
                }
            }
            catch (Exception) { }
        }
    }
}
