/*
 * Mirrors player cosmetics across a multiplayer session: the cheese-wheel transformation sprite
 * drawn on remote ghosts, the cigarette item with its smoke particles, and a cosmic-texture body
 * shader, plus Harmony hooks that start tracking the Downwell boots after-image trail. Local
 * sources are picked up by Harmony postfixes on the game's item methods. A tick samples them and
 * encodes packets; the client sends them to its manual peer and the host broadcasts them. The
 * host's uplink handlers apply a client's packet locally and relay it to every other slotted peer.
 * Received frames are ordered by wrapping sequence numbers and applied to per-slot views, which
 * the clear methods tear down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Draws one cheese-wheel frame as a tk2dSprite child of the remote player's ghost. It returns
    /// without drawing when the ghost is missing, the owner is on another floor, or any index in
    /// the frame is out of range.
    /// </summary>
    private void ApplyPlayerCheese(CheeseView view)
    {
        var frame=view.Frame;
        if(!ghosts.TryGetValue(frame.Slot,out var visualRoot)||visualRoot==null||view.Owner.floor!=view.Floor)return;
        // The template animator comes from pickup 662's transformation VFX and is cached; if
        // lookup fails the method returns and tries again on the next call.
        if(cheeseTemplate==null){
            var item=PickupObjectDatabase.GetById(662) as CheeseWheelItem;
            if(item==null||item.TransformationVFX==null)return;
            cheeseTemplate=item.TransformationVFX.GetComponent<tk2dSpriteAnimator>();
            if(cheeseTemplate==null)return;
        }
        tk2dSpriteCollectionData collection=cheeseTemplate.Sprite.Collection.inst;
        // TrapOwnerFamily in Clip means the template's own collection is used; any other value
        // selects the collection of that clip frame, after bounds checks on clip and frame index.
        if(frame.Clip!=TrapOwnerFamily){
            var clips=cheeseTemplate.Library.clips;
            if(frame.Clip>=clips.Length||frame.AnimationFrame>=clips[frame.Clip].frames.Length)return;
            collection=clips[frame.Clip].frames[frame.AnimationFrame].spriteCollection.inst;
        }
        // Guards the later spriteDefinitions and materialInsts lookups so a bad sprite or material
        // index drops the frame instead of throwing.
        if(frame.Sprite>=collection.spriteDefinitions.Length||frame.Material>=collection.materialInsts.Length)return;
        // A view still tied to an older ghost has its sprite despawned, so the block below builds
        // a fresh one under the current ghost.
        if(view.Ghost!=visualRoot&&(view.Sprite!=null))SpawnManager.Despawn(view.Sprite.gameObject);
        if(view.Sprite==null||view.Ghost!=visualRoot){
            var wheel=new GameObject("EtgmCheeseWheel_"+frame.Slot);
            wheel.transform.SetParent(visualRoot.transform,false);view.Sprite=wheel.AddComponent<tk2dSprite>();view.Sprite.SetSprite(collection,frame.Sprite);view.Sprite.ignoresTiltworldDepth=true;view.Ghost=visualRoot;
        }
        var sprite=view.Sprite;
        // SetSprite runs only when the collection or id differs, which avoids rebuilding the
        // sprite every frame.
        if(sprite.Collection!=collection||sprite.spriteId!=frame.Sprite)sprite.SetSprite(collection,frame.Sprite);
        sprite.transform.localPosition=new Vector3(frame.X,frame.Y,frame.Z);sprite.transform.localRotation=Quaternion.Euler(0f,0f,frame.Rotation);sprite.transform.localScale=new Vector3(frame.ScaleX,frame.ScaleY,frame.ScaleZ);
        sprite.HeightOffGround=frame.Height;sprite.scale=new Vector3(frame.SpriteScaleX,frame.SpriteScaleY,frame.SpriteScaleZ);
        // Flag bits: 1 enables the renderer (applied below), 2 is FlipX, 4 is FlipY, 8 is
        // perpendicular.
        bool perpendicular=(frame.Flags&8)!=0;if(sprite.IsPerpendicular!=perpendicular)sprite.IsPerpendicular=perpendicular;sprite.FlipX=(frame.Flags&2)!=0;sprite.FlipY=(frame.Flags&4)!=0;
        // Color is packed with red in the lowest byte: 0xFF0000FF gives r=255, g=0, b=0, a=255.
        Color32 color=new Color32((byte)frame.Color,(byte)(frame.Color>>8),(byte)(frame.Color>>16),(byte)(frame.Color>>24));if(sprite.color!=color)sprite.color=color;
        sprite.gameObject.layer=frame.Layer;sprite.renderer.sortingLayerID=frame.SortingLayer;sprite.renderer.sortingOrder=frame.SortingOrder;
        // The complex override mode lets the assigned sharedMaterial stand, and
        // ForceRotationRebuild runs after the transform and flip changes above.
        sprite.OverrideMaterialMode=tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_COMPLEX;sprite.renderer.sharedMaterial=collection.materialInsts[frame.Material];sprite.renderer.enabled=(frame.Flags&1)!=0;sprite.ForceRotationRebuild();
    }

    /// <summary>
    /// Removes a slot's cheese sprite and clears Sprite and Ghost so the next ApplyPlayerCheese
    /// builds a new one; negative slots and empty entries are ignored.
    /// </summary>
    private void RetirePlayerCheeseGhost(int slot)
    {
        if(slot<0)return;
        var view=cheeseViews[slot];
        if(view==null)return;
        if(view.Sprite!=null){view.Sprite.renderer.enabled=false;SpawnManager.Despawn(view.Sprite.gameObject);}
        view.Sprite=null;view.Ghost=null;view.Frame.Instance=0;
    }

    private void ClearPlayerCheeseGhosts()
    {
        for(int slot=0;slot<cheeseViews.Length;slot++)RetirePlayerCheeseGhost(slot);
    }

    private void InstallPlayerCigaretteHooks(Harmony harmony)
    {
        // Postfix on SpawnObjectPlayerItem.DoSpawn, so it runs after the spawned object exists.
        harmony.Patch(AccessTools.Method(typeof(SpawnObjectPlayerItem),"DoSpawn"),null,new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerCigaretteSpawnPostfix",BindingFlags.Static|BindingFlags.Public)));
    }

    public static void PlayerCigaretteSpawnPostfix(SpawnObjectPlayerItem __instance,PlayerController user)
    {
        var plugin=Instance;
        // Only the local primary player's use of pickup 203 as cigarettes is tracked; remote
        // players' copies are drawn from packets instead.
        if(plugin==null||!plugin.sessionStarted||user!=GameManager.Instance.PrimaryPlayer||__instance.PickupObjectId!=203||!__instance.IsCigarettes)return;
		var root=__instance.spawnedPlayerObject;
		if(root==null)return;
		var item=root.GetComponent<CigaretteItem>();
		if(item==null||item.smokeSystem==null)return;
		var smoke=item.smokeSystem.GetComponent<ParticleSystem>();
		if(smoke==null)return;
        var source=new CigaretteSource{Instance=++plugin.cigaretteInstance,Root=root,Smoke=smoke};
        // The reference component on the smoke object points back to this source, reusing a
        // component already attached from an earlier spawn.
        var reference=smoke.GetComponent<PlayerCigarettePoolReference>();if(reference==null)reference=smoke.gameObject.AddComponent<PlayerCigarettePoolReference>();reference.Source=source;
        // Zeroing the next-sample time makes the next tick sample the new cigarette at once.
        plugin.cigaretteSources.Add(source);plugin.cigaretteNextSample=0f;
    }

    /// <summary>
    /// Builds one snapshot of a cigarette: root sprite, animation, material and transform, then the
    /// smoke system's transform and live particles. The host always writes slot 0.
    /// </summary>
    private PlayerCigaretteWire.Frame CapturePlayerCigarette(CigaretteSource source)
    {
        var frame=new PlayerCigaretteWire.Frame{Slot=IsClient?mySlot:(byte)0,Instance=source.Instance,Sequence=++cigaretteSequence,SourceTick=(uint)Environment.TickCount};
        if(source.Root!=null){
            var sprite=source.Root.GetComponent<tk2dSprite>();var animator=source.Root.GetComponent<tk2dSpriteAnimator>();var clip=animator.CurrentClip;
            frame.Flags=(ushort)((PlayerCigaretteWire.RootPresent)|((source.Root.activeInHierarchy&&sprite.renderer.enabled)?PlayerCigaretteWire.RootVisible:0)|(animator.Playing?PlayerCigaretteWire.RootAnimationPlaying:0)|(sprite.FlipX?PlayerCigaretteWire.RootFlipX:0)|(sprite.FlipY?PlayerCigaretteWire.RootFlipY:0)|(sprite.IsPerpendicular?PlayerCigaretteWire.RootPerpendicular:0));
            frame.Root=CaptureCigarettePose(source.Root.transform);frame.RootLayer=(byte)source.Root.layer;frame.RootSortingLayer=sprite.renderer.sortingLayerID;frame.RootSortingOrder=sprite.renderer.sortingOrder;frame.Sprite=(ushort)sprite.spriteId;frame.SpriteScale=sprite.scale;frame.Color=sprite.color;frame.Height=sprite.HeightOffGround;frame.Clip=clip==null?(ushort)PlayerCigaretteWire.NoClip:(ushort)animator.GetClipIdByName(clip.name);frame.AnimationFrame=clip==null?(ushort)0:(ushort)animator.CurrentFrame;
            // Material index is the exact position of the renderer's material in the collection's
            // materialInsts, or failing that the first entry sharing its main texture, or
            // NoMaterial.
            var material=sprite.renderer!=null?sprite.renderer.sharedMaterial:null;var materials=sprite.Collection!=null&&sprite.Collection.inst!=null?sprite.Collection.inst.materialInsts:null;int materialIndex=materials!=null&&material!=null?Array.IndexOf(materials,material):-1;
            if(materialIndex<0&&materials!=null&&material!=null){var texture=material.mainTexture;for(int i=0;i<materials.Length;i++)if(materials[i]!=null&&materials[i].mainTexture==texture){materialIndex=i;break;}}
            frame.Material=materialIndex<0?PlayerCigaretteWire.NoMaterial:(ushort)materialIndex;
            // For the debris pitfall shader the override color is also sent, marked by the
            // RootOverrideColor flag.
            if(material!=null){frame.RenderQueue=material.renderQueue;frame.TextureScale=material.mainTextureScale;frame.TextureOffset=material.mainTextureOffset;if(material.shader!=null&&material.shader.name=="Brave/DebrisPitfallShader"){frame.Flags|=PlayerCigaretteWire.RootOverrideColor;frame.OverrideColor=material.GetColor("_OverrideColor");}}
        }
        var smoke=source.Smoke;
        if(smoke!=null){
            var renderer=smoke.GetComponent<ParticleSystemRenderer>();frame.Flags|=(ushort)(PlayerCigaretteWire.SmokePresent|((smoke.gameObject.activeInHierarchy&&renderer.enabled)?PlayerCigaretteWire.SmokeVisible:0)|(smoke.emission.enabled?PlayerCigaretteWire.SmokeEmission:0));
            frame.Smoke=CaptureCigarettePose(smoke.transform);frame.SmokeLayer=(byte)smoke.gameObject.layer;frame.SmokeSortingLayer=renderer.sortingLayerID;frame.SmokeSortingOrder=renderer.sortingOrder;frame.SimulationSpace=(byte)smoke.main.simulationSpace;
            // The particle scratch buffer is reused across captures and only grows, sized to
            // maxParticles but never below 1.
            int capacity=Math.Max(1,smoke.main.maxParticles);if(cigaretteParticleScratch==null||cigaretteParticleScratch.Length<capacity)cigaretteParticleScratch=new ParticleSystem.Particle[capacity];
            // Zero particles share EmptyCigaretteParticles, so an empty smoke system allocates no
            // array.
            var particles=cigaretteParticleScratch;int count=smoke.GetParticles(particles);frame.Particles=count==0?EmptyCigaretteParticles:new PlayerCigaretteWire.Particle[count];
            for(int index=0;index<count;index++){var particle=particles[index];frame.Particles[index]=new PlayerCigaretteWire.Particle{Position=particle.position,Size=particle.GetCurrentSize(smoke),Rotation=particle.rotation,StartLifetime=particle.startLifetime,RemainingLifetime=particle.remainingLifetime,Color=particle.GetCurrentColor(smoke),Seed=particle.randomSeed};}
        }
        return frame;
    }

    private static PlayerCigaretteWire.Pose CaptureCigarettePose(Transform transform)
    {
        return new PlayerCigaretteWire.Pose{Position=transform.position,Euler=transform.eulerAngles,Scale=transform.lossyScale};
    }

    private void TickPlayerCigarette()
    {
        // Leaving the session or loading a level drops all local sources and remote views.
        if(!sessionStarted||GameManager.Instance.IsLoadingLevel){ClearPlayerCigarette();return;}
        if(!LocalVitalsReady()||Time.unscaledTime<cigaretteNextSample)return;
        // Samples at most 20 times a second on unscaled time, so pause or slow motion does not
        // change the rate.
        cigaretteNextSample=Time.unscaledTime+0.05f;
        // Walks backwards because a finished source is removed inside the loop.
        for(int index=cigaretteSources.Count-1;index>=0;index--){
            // Sends when lifecycle bits change or were never sent, while particles exist, once
            // right after particles run out (freshStop) so receivers see the empty set, or while
            // bit 4 is set.
            var source=cigaretteSources[index];var frame=CapturePlayerCigarette(source);ushort flags=(ushort)(frame.Flags&PlayerCigaretteWire.Lifecycle);bool changed=!source.Sent||source.Previous!=flags;bool hasParticles=frame.Particles!=null&&frame.Particles.Length>0;bool freshStop=source.HadParticles&&!hasParticles;bool boundedState=(flags&4)!=0;
            // Encode may yield several packets for one frame; the changed flag is passed through
            // to it.
            if(changed||hasParticles||freshStop||boundedState){foreach(var packet in PlayerCigaretteWire.Encode(frame,WireRevision,changed)){if(IsClient)SendWorldPacket(packet,manualPeer);else BroadcastWorldPacket(packet);}}
            // A source is dropped once lifecycle bits 1 and 2 are both clear. That change differs
            // from the stored bits, so its frame was sent above before removal.
            source.Previous=flags;source.Sent=true;source.HadParticles=hasParticles;if((flags&3)==0)cigaretteSources.RemoveAt(index);
        }
    }

    /// <summary>
    /// Host side: accepts only packets whose slot byte matches the sender's assigned slot and
    /// binding, applies them locally, rewraps them and relays them to every other peer that has a
    /// slot.
    /// </summary>
    private void HandlePlayerCigaretteUplink(byte[] packet,Peer connection)
    {if(packet[5]!=connection.assignedSlot||currentEnvelopeBinding!=connection.originBinding)return;ReceivePlayerCigarette(packet);var owned=WrapPoseForOrigin(packet,(ushort)hostFloorCounter,connection.originBinding);foreach(var peer in peers.Values)if(!ReferenceEquals(peer,connection)&&peer.assignedSlot>0)SendTo(owned,peer.handle);}

    /// <summary>
    /// Applies a remote cigarette packet. Views are keyed by slot and instance, and a frame is
    /// applied only when its sequence is newer by signed wrapping difference: with
    /// Applied=0xFFFFFFFF, sequence 1 gives a difference of 2 and is applied.
    /// </summary>
    private void ReceivePlayerCigarette(byte[] packet)
    {
        // Ignores the local player's own slot and peers that are unknown or whose binding differs
        // from the current envelope.
        int slot=packet[5];var source=PlayerShotPeer(slot);if(slot==(IsClient?mySlot:0)||source==null||source.originBinding!=currentEnvelopeBinding)return;
        // Key puts slot in the high 32 bits and the instance from bytes 8 to 11 in the low bits:
        // slot 2, instance 7 gives 0x0000000200000007.
        ulong key=((ulong)slot<<32)|BitConverter.ToUInt32(packet,8);CigaretteView view;if(!cigaretteViews.TryGetValue(key,out view)||view.Binding!=currentEnvelopeBinding){
			var definition=PickupObjectDatabase.GetById(203) as SpawnObjectPlayerItem;
			if(definition==null||!definition.IsCigarettes||definition.objectToSpawn==null||definition.objectToSpawn.GetComponent<CigaretteItem>()==null)return;
			// A view from an older binding is cleared and replaced. Packet type 105 feeds the
			// event assembler and other types the state assembler; both return null until a frame
			// is complete.
			if(view!=null)view.Visual.Clear();view=new CigaretteView{Visual=new PlayerCigaretteVisual(definition.objectToSpawn),Binding=currentEnvelopeBinding};cigaretteViews[key]=view;
		}var frame=packet[4]==105?view.Events.Add(packet):view.State.Add(packet);if(frame!=null&&(view.Applied==0||(int)(frame.Sequence-view.Applied)>0)){view.Visual.Apply(frame);view.Applied=frame.Sequence;}
    }

    /// <summary>
    /// Collects keys first because removing from the dictionary while enumerating it would throw.
    /// </summary>
    private void ClearPlayerCigaretteSlot(int slot)
    {var removed=new List<ulong>();foreach(var pair in cigaretteViews)if((int)(pair.Key>>32)==slot){pair.Value.Visual.Clear();removed.Add(pair.Key);}foreach(var key in removed)cigaretteViews.Remove(key);}

    private void ClearPlayerCigarette()
    {foreach(var view in cigaretteViews.Values)view.Visual.Clear();cigaretteViews.Clear();cigaretteSources.Clear();cigaretteNextSample=0f;}

    /// <summary>
    /// Loads the cosmic texture from the paradox portal prefab and caches it; a failed load stays
    /// null and is retried on later calls.
    /// </summary>
    private Texture ResolvePlayerCosmicTexture()
    {if(playerCosmicTexture==null){var prefab=BraveResources.Load("Global Prefabs/VFX_ParadoxPortal",".prefab")as GameObject;var portal=prefab==null?null:prefab.GetComponent<ParadoxPortalController>();if(portal!=null)playerCosmicTexture=portal.CosmicTex;}return playerCosmicTexture;}

    /// <summary>
    /// Returns a frame with Flags 0 unless the player is a temporary Eevee whose portal texture is
    /// the cosmic one; flag 1 marks active, flag 2 that the material's _EeveeTex already holds it.
    /// </summary>
    private PlayerCosmicWire.Frame CapturePlayerCosmic(PlayerController player)
    {var frame=new PlayerCosmicWire.Frame();if(player==null||!player.IsTemporaryEeveeForUnlock||player.sprite==null||player.sprite.renderer==null)return frame;var texture=ResolvePlayerCosmicTexture();if(texture==null||player.portalEeveeTex!=texture)return frame;
        frame.Flags=1;var material=player.sprite.renderer.material;if(material!=null){if(material.shader!=null)frame.Shader=material.shader.name;if(material.HasProperty("_EeveeTex")&&material.GetTexture("_EeveeTex")==texture)frame.Flags|=2;}return frame;
    }

    /// <summary>
    /// Sends on any change of flags or shader and otherwise at most once a second as a refresh;
    /// nothing is sent until the effect first appears.
    /// </summary>
    private void TickPlayerCosmicSource()
    {if(!sessionStarted||!LocalVitalsReady())return;var player=GameManager.Instance.PrimaryPlayer;if(playerCosmicLast==null&&!player.IsTemporaryEeveeForUnlock)return;var frame=CapturePlayerCosmic(player);if(playerCosmicLast!=null&&frame.Flags==playerCosmicLast.Flags&&frame.Shader==playerCosmicLast.Shader&&Time.unscaledTime<playerCosmicNextSend)return;frame.Slot=IsClient?mySlot:(byte)0;frame.Sequence=++playerCosmicSequence;var packet=PlayerCosmicWire.Encode(frame,WireRevision);if(packet==null)return;if(IsClient)SendWorldPacket(packet,manualPeer);else BroadcastWorldPacket(packet);playerCosmicLast=frame;playerCosmicNextSend=Time.unscaledTime+1f;}

    /// <summary>
    /// Same slot and binding check and relay as the cigarette uplink.
    /// </summary>
    private void HandlePlayerCosmicUplink(byte[] packet,Peer connection)
    {if(packet[5]!=connection.assignedSlot||currentEnvelopeBinding!=connection.originBinding)return;ReceivePlayerCosmic(packet);var owned=WrapPoseForOrigin(packet,(ushort)hostFloorCounter,connection.originBinding);foreach(var peer in peers.Values)if(!ReferenceEquals(peer,connection)&&peer.assignedSlot>0)SendTo(owned,peer.handle);}

    /// <summary>
    /// Keeps only the newest frame per slot; equal or older sequences are dropped, and a view whose
    /// owner or binding changed is cleared and replaced.
    /// </summary>
    private void ReceivePlayerCosmic(byte[] packet)
    {var frame=PlayerCosmicWire.ReadValidated(packet);var source=PlayerShotPeer(frame.Slot);if(frame.Slot==(IsClient?mySlot:0)||source==null||source.originBinding!=currentEnvelopeBinding)return;PlayerCosmicView view;if(!playerCosmicViews.TryGetValue(frame.Slot,out view)||view.Owner!=source||view.Binding!=currentEnvelopeBinding){if(view!=null)view.Visual.Clear();view=new PlayerCosmicView{Owner=source,Binding=currentEnvelopeBinding};playerCosmicViews[frame.Slot]=view;}if(view.Frame!=null&&(int)(frame.Sequence-view.Frame.Sequence)<=0)return;view.Frame=frame;}

    private void TickPlayerCosmicBodies()
    {
        foreach(var pair in playerCosmicViews){
            // If the stored metal-skin original shader equals the shader the cosmic visual
            // applied, it is swapped for the shader the cosmic visual replaced, so the stored
            // original is never the cosmic one.
            tk2dBaseSprite body=null;GameObject ghost;if(ghosts.TryGetValue(pair.Key,out ghost)&&ghost!=null)body=BodySpriteFor(pair.Key,ghost);var view=pair.Value;Shader expectedShader;if(metalSkinOriginalShader.TryGetValue(pair.Key,out expectedShader)&&expectedShader==view.Visual.AppliedShader)metalSkinOriginalShader[pair.Key]=view.Visual.OriginalShader;
            view.Visual.Apply(body,view.Frame,ResolvePlayerCosmicTexture(),GameOptions.SupportsStencil,view.Owner.remoteMetalSkin||ghostShips.Contains(pair.Key));
        }
    }

    /// <summary>
    /// Clears only the visual and keeps the view and its last frame, so the next body tick can
    /// apply it again.
    /// </summary>
    private void ReleasePlayerCosmicBody(int slot)
    {PlayerCosmicView view;if(playerCosmicViews.TryGetValue(slot,out view))view.Visual.Clear();}

    /// <summary>
    /// Unlike ReleasePlayerCosmicBody, this also forgets the view and its frame.
    /// </summary>
    private void ClearPlayerCosmicSlot(int slot)
    {PlayerCosmicView view;if(!playerCosmicViews.TryGetValue(slot,out view))return;view.Visual.Clear();playerCosmicViews.Remove(slot);}

    private void ClearPlayerCosmic(){foreach(var view in playerCosmicViews.Values)view.Visual.Clear();playerCosmicViews.Clear();playerCosmicLast=null;playerCosmicNextSend=0f;}

    private void InstallPlayerDownwellAfterImageHooks(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(DownwellBootsItem),"Pickup"),null,new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerDownwellAfterImagePickupPostfix",BindingFlags.Static|BindingFlags.Public)));
        // A prefix and postfix pair around SpawnNewShadow lets the postfix tell whether the call
        // added a shadow.
        harmony.Patch(AccessTools.Method(typeof(AfterImageTrailController),"SpawnNewShadow"),new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerDownwellAfterImageSpawnPrefix",BindingFlags.Static|BindingFlags.Public)),new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerDownwellAfterImageSpawnPostfix",BindingFlags.Static|BindingFlags.Public)));
        harmony.Patch(AccessTools.Method(typeof(AfterImageTrailController),"LateUpdate"),null,new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerDownwellAfterImageLatePostfix",BindingFlags.Static|BindingFlags.Public)));harmony.Patch(AccessTools.Method(typeof(AfterImageTrailController),"OnDestroy"),null,new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerDownwellAfterImageDestroyPostfix",BindingFlags.Static|BindingFlags.Public)));
    }

    public static void PlayerDownwellAfterImagePickupPostfix(DownwellBootsItem __instance,PlayerController player)
    {
        var plugin=Instance;if(plugin!=null&&plugin.sessionStarted&&player==GameManager.Instance.PrimaryPlayer)plugin.BindPlayerDownwellAfterImage(__instance,player);
    }

    private void BindPlayerDownwellAfterImage(DownwellBootsItem item,PlayerController player)
    {
        // Reads the boots' private trail controller by reflection; each controller is registered
        // at most once.
        var controller=(AfterImageTrailController)downwellControllerField.GetValue(item);if(controller==null||downwellSources.ContainsKey(controller))return;
        downwellSources.Add(controller,new DownwellSource{Instance=++downwellSourceInstance,Owner=player,Controller=controller,Lifetime=controller.shadowLifetime});
    }

    public static void PlayerDownwellAfterImageSpawnPrefix(AfterImageTrailController __instance,out object __state)
    {
        __state=null;var plugin=Instance;if(plugin==null||!plugin.downwellSources.ContainsKey(__instance))return;
        // Stores the last element of the active shadow list before the spawn, or null when it is
        // empty.
        foreach(var shadow in (IEnumerable)downwellActiveField.GetValue(__instance))__state=shadow;
    }

    public static void PlayerDownwellAfterImageSpawnPostfix(AfterImageTrailController __instance,object __state)
    {
        var plugin=Instance;DownwellSource source;if(plugin==null||!plugin.downwellSources.TryGetValue(__instance,out source))return;
        // A new shadow counts only when the list's last element after the spawn differs from the
        // one stored by the prefix.
        object spawned=null;foreach(var shadow in (IEnumerable)downwellActiveField.GetValue(__instance))spawned=shadow;if(spawned==null||ReferenceEquals(spawned,__state))return;
        // A native shadow object seen before is reused, so its Generation is bumped rather than
        // creating a new tracking entry.
        DownwellShadow state;if(source.Shadows.TryGetValue(spawned,out state))state.Generation++;else state=plugin.TrackPlayerDownwellShadow(source,spawned);
        state.Character=(byte)source.Owner.characterIdentity;state.Ship=(byte)(source.Owner is PlayerSpaceshipController?1:0);state.Active=true;
    }

    /// <summary>
    /// Creates a tracking entry with a fresh instance id and Generation 1 the first time a native
    /// shadow is seen, caching its sprite by reflection.
    /// </summary>
    private DownwellShadow TrackPlayerDownwellShadow(DownwellSource source,object native)
    {DownwellShadow shadow;if(!source.Shadows.TryGetValue(native,out shadow)){shadow=new DownwellShadow{Instance=++downwellShadowInstance,Generation=1,Character=(byte)source.Owner.characterIdentity,Ship=(byte)(source.Owner is PlayerSpaceshipController?1:0),Native=native,Sprite=(tk2dSprite)downwellSpriteField.GetValue(native)};source.Shadows.Add(native,shadow);}return shadow;}

    /// <summary>
    /// Samples the tracked trail after each LateUpdate of a registered controller.
    /// </summary>
    public static void PlayerDownwellAfterImageLatePostfix(AfterImageTrailController __instance)
    {var plugin=Instance;DownwellSource source;if(plugin!=null&&plugin.downwellSources.TryGetValue(__instance,out source))plugin.SamplePlayerDownwellAfterImage(source,true);}
}
}
