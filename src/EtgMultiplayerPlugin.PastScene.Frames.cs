/*
 * Mirrors the host's past-scene cutscene state to clients as numbered frames. On the host, the
 * Publish methods read the camera, pixelator, player, clockhair, UI labels and credits, and send
 * each as a frame whose Kind selects the layout of its Values array. On the client,
 * HandlePastScene filters packets by floor, lets the assembler rebuild whole frames and hands them
 * to ApplyPastSceneFrame. That method dispatches on Kind: view and player frames are only stored
 * for later use, others drive visuals, bodies, doors, fog and pit cells directly, and the rest go
 * to ApplyPastSceneControl. Sprite collections for visuals are found through a time-stamped cache.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using Dungeonator;
namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        const float HandOffsetScale=256f;
        static readonly SceneAssetCache<string,tk2dSpriteCollectionData> pastSceneCollections;
        PastSceneWire.Frame pastScenePlayerFrame;
        ClockhairController hostPastClockhair;
        ArkController pastSceneArk;
        PastSceneWire.Frame pastSceneWorldFrame;
        dfPanel hostPastCompletePanel;string hostPastCompletePanelSource;
        TerminatorPanelController hostPastTerminator;
        PastSceneWire.Frame pastSceneViewFrame;
        float pastSceneLastViewAt;
        /// <summary>
        /// Shared by both roles: the host rebuilds it on every view publish, while a client
        /// overwrites it from index 25 of each received Kind 1 frame, and ApplyPastScenePlayer
        /// reads the Ark bit from it.
        /// </summary>
        PastSceneWire.ViewFlags pastSceneViewFlags;
        /// <summary>
        /// pastSceneApplyingControl is true only while ApplyPastSceneControl runs from
        /// ApplyPastSceneFrame.
        /// </summary>
        bool pastSceneApplyingControl, pastSceneLocked;
        /// <summary>
        /// pastSceneClientFogAt is the unscaled time after which the cached fog controller list is
        /// searched again.
        /// </summary>
        float pastSceneClientFogAt,pastSceneDiscoverAt;
        int pastSceneDiscoverStage;
        long pastSceneReceived;
        /// <summary>
        /// Counters for body/ frames: frames received, frames dropped because their id had ended,
        /// and end frames, split into numeric (synthetic) and non-numeric (renderer) suffixes.
        /// </summary>
        long pastBodyFramesClient,pastBodyBlocked,pastBodyEndsClient;
        long pastBodyEndsRenderer,pastBodyEndsSynthetic;
        /// <summary>
        /// Source#id of the first body frame dropped for an ended id; set once and never
        /// overwritten here.
        /// </summary>
        string pastBodyEndFirst;
        readonly Dictionary<string,Renderer> localPastSceneSources=new Dictionary<string,Renderer>();
        readonly Dictionary<string,Component> localPastSceneTargets=new Dictionary<string,Component>();
        readonly Dictionary<uint,PastSceneVisual> pastSceneViews=new Dictionary<uint,PastSceneVisual>();
        readonly Dictionary<string,uint> pastSceneIds=new Dictionary<string,uint>();
        /// <summary>
        /// Ids that received a Kind 10 end frame; later Kind 2 or 3 frames with these ids are
        /// dropped, so an id is not revived once ended.
        /// </summary>
        readonly HashSet<uint> pastSceneEndedViews=new HashSet<uint>();
        readonly Dictionary<int,PastSceneBody> pastSceneBodies=new Dictionary<int,PastSceneBody>();
        readonly HashSet<int> pastSceneEndedBodies=new HashSet<int>();
        /// <summary>
        /// Frames of Kind 12, 14 or 7 whose Source has no local target yet, keyed by id; a newer
        /// frame for the same id replaces the older one.
        /// </summary>
        readonly Dictionary<uint,PastSceneWire.Frame> pastSceneDeferredTargets=new Dictionary<uint,PastSceneWire.Frame>();
        readonly PastSceneWire.Assembler pastSceneAssembler=new PastSceneWire.Assembler();
        Component[] pastSceneCachedFog;
        /// <summary>
        /// Sends a Kind 1 frame with id 1 and 26 values; index 25 carries the flags, which is where
        /// the client reads them back.
        /// </summary>
        void PublishPastSceneView(GameManager manager) {
            var camera=manager.MainCameraController;var player=manager.PrimaryPlayer;
            if(camera==null||player==null||!Pixelator.HasInstance) return;
            var pixel=Pixelator.Instance;var position=camera.transform.position;
            var fade=pixel.FadeColor;
            var materials=new List<PastSceneWire.MaterialState>{PastSceneCapture.ReadMaterial(pixel.FadeMaterial)};
            if(pixel.AdditionalCoreStackRenderPass!=null)
                materials.Add(PastSceneCapture.ReadMaterial(pixel.AdditionalCoreStackRenderPass));
            var bloom=pixel.GetComponent<SENaturalBloomAndDirtyLens>();
            // Flags start empty each publish, so they describe only the current sample; all bits
            // other than Ark are computed only while an ark is present.
            pastSceneViewFlags=PastSceneWire.ViewFlags.None;
            if(pastSceneArk!=null) {
                pastSceneViewFlags=PastSceneWire.ViewFlags.Ark;
                bool gunVisible=player.CurrentGun!=null&&player.CurrentGun.renderer.enabled&&player.CurrentGun.gameObject.activeInHierarchy;
                bool secondaryGunVisible=player.CurrentSecondaryGun!=null&&player.CurrentSecondaryGun.renderer.enabled
                    &&player.CurrentSecondaryGun.gameObject.activeInHierarchy;
                if(!gunVisible&&!secondaryGunVisible)
                    pastSceneViewFlags|=PastSceneWire.ViewFlags.GunsHidden;
                bool handVisible=player.primaryHand!=null&&player.primaryHand.renderer.enabled
                    &&player.primaryHand.gameObject.activeInHierarchy;
                bool secondaryHandVisible=player.secondaryHand!=null&&player.secondaryHand.renderer.enabled
                    &&player.secondaryHand.gameObject.activeInHierarchy;
                if(!handVisible&&!secondaryHandVisible)
                    pastSceneViewFlags|=PastSceneWire.ViewFlags.HandsHidden;
                bool hostBodyHidden=!player.IsVisible||!player.renderer.enabled
                    ||!player.gameObject.activeInHierarchy;
                if(hostBodyHidden) pastSceneViewFlags|=PastSceneWire.ViewFlags.HostBodyHidden;
                // A player counts as shown only when alive and visible; with every player dead or
                // hidden the flag stays set.
                bool allPlayersHidden=true;
                foreach(var actor in manager.AllPlayers)
                    if(actor.healthHaver.IsAlive&&actor.IsVisible) allPlayersHidden=false;
                if(allPlayersHidden) pastSceneViewFlags|=PastSceneWire.ViewFlags.AllPlayersHidden;
                bool followersHidden=true;
                foreach(var actor in manager.AllPlayers)
                    if(actor.healthHaver.IsAlive&&actor.LastFollowerVisibilityState) followersHidden=false;
                if(followersHidden) pastSceneViewFlags|=PastSceneWire.ViewFlags.FollowersHidden;
            }
            // When the host is dead outside the final dialogue or credits and with no ark, the
            // control values are forced so that manual control and input lock read 0 and the
            // player reads visible.
            bool hostDead=!CoopPastDuelFinalDialogueOrCreditsActive()&&pastSceneArk==null
                &&player.healthHaver!=null&&!player.healthHaver.IsAlive;
            bool manualControl=!hostDead&&camera.ManualControl;
            bool inputLocked=!hostDead&&player.CurrentInputState==PlayerInputState.NoInput;
            bool playerVisible=hostDead||player.IsVisible;
            PublishPastSceneSample(new PastSceneWire.Frame{Kind=1,Id=1u,
                Visible=true,Values=new float[]{position.x,
                position.y,position.z,camera.OverrideZoomScale,
                camera.CurrentZoomScale,pixel.fade,fade.r,fade.g,fade.b,fade.a,
                manualControl?1f:0f,inputLocked?1f:0f,
                playerVisible?1f:0f,manager.PreventPausing?1f:0f,
                pixel.DoRenderGBuffer?1f:0f,pixel.DoFinalNonFadedLayer?1f:0f,
                pixel.DoOcclusionLayer?1f:0f,Shader.GetGlobalFloat("_Tubiness"),
                pixel.DoMinimap?1f:0f,bloom!=null?bloom.bloomIntensity:0f,
                pixel.saturation,pixel.m_gammaAdjustment,
                GameUIRoot.HasInstance&&GameUIRoot.Instance!=null
                    &&GameUIRoot.Instance.Manager!=null
                    &&GameUIRoot.Instance.Manager.RenderCamera!=null
                    &&GameUIRoot.Instance.Manager.RenderCamera.enabled?1f:0f,
                camera.LockToRoom?1f:0f,
                camera.controllerCamera!=null&&camera.controllerCamera.isTransitioning?1f:0f,
                (float)pastSceneViewFlags},
                Materials=materials.ToArray()},false);
        }
        /// <summary>
        /// With no clockhair, a hidden Kind 9 frame of eight zeros goes out only if
        /// clockhair-observed is already in pastSceneIds, which it enters through the PastSceneId
        /// call below once a clockhair has existed; otherwise nothing is sent.
        /// </summary>
        void PublishPastClockhair() { if(hostPastClockhair==null) { if(pastSceneIds.ContainsKey("clockhair-observed"))
            PublishPastSceneSample(new PastSceneWire.Frame{Kind=9,Id=2u,
                Values=new float[8]},false); return; } PastSceneId("clockhair-observed");
            // Values are the sprite's world center, the transform z, then the desaturation and
            // distortion settings in a fixed order of eight.
            var center=hostPastClockhair.sprite.WorldCenter;
            PublishPastSceneSample(new PastSceneWire.Frame{Kind=9,Id=2u,Visible=true,
                Values=new float[]{center.x,center.y,hostPastClockhair.transform.position.z,
                hostPastClockhair.m_shouldDesat?1f:0f,hostPastClockhair.m_desatRadius,
                hostPastClockhair.m_distortIntensity,hostPastClockhair.m_distortRadius,hostPastClockhair.m_edgeRadius}},false);
        }
        /// <summary>
        /// Kind 13 frame with 21 values: position, euler angles, projection settings, culling mask,
        /// viewport rect, clear flags and background color; the id comes from the camera's identity
        /// string.
        /// </summary>
        void PublishPastSceneCamera(Camera camera,string identity) { var position=camera.transform.position;
            var euler=camera.transform.eulerAngles; var viewport=camera.rect;
            var color=camera.backgroundColor;
            PublishPastSceneSample(new PastSceneWire.Frame{Kind=13,Id=PastSceneId(identity),
                Source=identity,Visible=camera.enabled&&camera.gameObject.activeInHierarchy,
                Values=new float[]{position.x,position.y,position.z,euler.x,euler.y,euler.z,
                camera.orthographic?1f:0f,camera.orthographicSize,camera.fieldOfView,
                camera.nearClipPlane,camera.farClipPlane,camera.cullingMask,viewport.x,viewport.y,
                viewport.width,viewport.height,(float)camera.clearFlags,
                color.r,color.g,color.b,color.a}},false);
        }
        /// <summary>
        /// Publishes the player only while its input is set to NoInput and it is not falling; a
        /// dead host is skipped unless an ark is present. Values are position, animation frame and
        /// height off ground, and Text is the clip name or empty.
        /// </summary>
        void PublishPastScenePlayer(GameManager manager) { var player=manager.PrimaryPlayer;var animator=player==null?null:player.spriteAnimator;
            if(player==null||player.CurrentInputState!=PlayerInputState.NoInput||player.IsFalling)
                return; if(pastSceneArk==null&&player.healthHaver!=null&&!player.healthHaver.IsAlive)
                return; var position=player.transform.position;PublishPastSceneSample(new PastSceneWire.Frame{Kind=19,Id=10u,
                Visible=player.IsVisible,Text=animator!=null&&animator.CurrentClip!=null
                    ?animator.CurrentClip.name:"",
                Values=new float[]{position.x,position.y,position.z,
                animator!=null?animator.CurrentFrame:0f,
                player.sprite!=null?player.sprite.HeightOffGround:0f}},false);
        }
        /// <summary>
        /// Client side of the Kind 19 frame, skipped while the Ark flag is set or the duel owns the
        /// camera, and only applied while pastSceneLocked is true.
        /// </summary>
        void ApplyPastScenePlayer() { if((pastSceneViewFlags&PastSceneWire.ViewFlags.Ark)!=0) return;
            if(CoopPastDuelOwnsCamera()) return;
            var frame=pastScenePlayerFrame;var player=GameManager.Instance.PrimaryPlayer;
            if(frame==null||player==null||!pastSceneLocked||player.IsFalling) return;
            var destination=new Vector3(frame.Values[0],frame.Values[1],frame.Values[2]);
            // Moves only when off by more than 0.01 units (squared 0.0001), so an unchanged frame
            // does not reinitialize the rigidbody every time.
            if((player.transform.position-destination).sqrMagnitude>0.0001f) {
                player.transform.position=destination;player.specRigidbody.Reinitialize();
            } player.IsVisible=frame.Visible;
            var animator=player.spriteAnimator;
            // An empty clip name leaves the animation alone; a frame index at or beyond the clip
            // length is ignored, so for a 6-frame clip Values[3] must be below 6.
            if(animator!=null&&frame.Text!="") { var clip=animator.GetClipByName(frame.Text);
                if(clip!=null&&frame.Values[3]<clip.frames.Length) {
                    if(animator.CurrentClip!=clip) animator.Play(clip);
                    animator.SetFrame((int)frame.Values[3],false);
                }} if(player.sprite!=null) { player.sprite.HeightOffGround=frame.Values[4];
                player.sprite.UpdateZDepth();
            }}
        /// <summary>
        /// Publishes the terminator panel and its three labels, then the complete panel, then the
        /// credits, each as its own frame.
        /// </summary>
        void PublishPastSceneUi() { if(hostPastTerminator!=null) { PublishPastSceneLabel(
                hostPastTerminator.GetComponent<dfPanel>(),"terminator/panel");
            PublishPastSceneLabel(hostPastTerminator.leftLabel,"terminator/left"); PublishPastSceneLabel(
                hostPastTerminator.rightLabel,"terminator/right");
            PublishPastSceneLabel(hostPastTerminator.bottomLabel,"terminator/bottom"); }
            var root=GameUIRoot.Instance; if(root==null||root.Manager==null) return;
            // Child labels get identity source/path, where the path runs from the panel down to
            // the label, so each child keeps a stable id across publishes.
            if(hostPastCompletePanel!=null) { PublishPastSceneLabel(hostPastCompletePanel,
                hostPastCompletePanelSource); var labels=hostPastCompletePanel.GetComponentsInChildren<dfLabel>(true);
                for(int i=0;i<labels.Length;i++) PublishPastSceneLabel(labels[i],hostPastCompletePanelSource+"/"
                    +BossChildPath(labels[i].transform,hostPastCompletePanel.transform)); }
            else if(hostPastCompletePanelSource!=null) PublishPastSceneSample(new PastSceneWire.Frame{
                Kind=4,Id=PastSceneId(hostPastCompletePanelSource),
                Source=hostPastCompletePanelSource,Values=new float[6]},false);
            var panel=root.Manager.transform.Find("CreditsPanel")==null?null
                :root.Manager.transform.Find("CreditsPanel").GetComponent<dfScrollPanel>();
            // Without a credits panel, a Kind 11 frame with Visible false is sent only if credits
            // were seen before; it keeps only the time-tube flag at index 7.
            if(panel==null) {
                if(pastSceneIds.ContainsKey("credits-observed"))
                    PublishPastSceneSample(new PastSceneWire.Frame{Kind=11,Id=3u,
                        Values=new float[]{0f,0f,0f,0f,0f,0f,0f,TimeTubeCreditsController.IsTimeTubing
                            ?1f:0f}},false);
                return;
            }
            // The panel is marked observed only while visible, so the hidden frame above is sent
            // only after the credits were actually shown.
            if(panel.IsVisible) PastSceneId("credits-observed"); var scroll=panel.ScrollPosition;
            var relative=panel.RelativePosition; var padding=panel.ScrollPadding;
            PublishPastSceneSample(new PastSceneWire.Frame{Kind=11,Id=3u,
                Visible=panel.IsVisible,Values=new float[]{scroll.x,scroll.y,relative.x,relative.y,
                relative.z,padding.top,padding.bottom,TimeTubeCreditsController.IsTimeTubing?1f:0f}},false);
        }

        /// <summary>
        /// Kind 4 frame with six values: width, height, relative x, y, z and opacity; non-label
        /// controls send empty text.
        /// </summary>
        void PublishPastSceneLabel(dfControl control,string identity) { if(control==null) return;
            var position=control.RelativePosition;var label=control as dfLabel;
            PublishPastSceneSample(new PastSceneWire.Frame{Kind=4,Id=PastSceneId(identity),Source=identity,
                Text=label!=null?label.Text:"",Visible=control.IsVisible&&control.gameObject.activeInHierarchy,
                Values=new float[]{control.Width,control.Height,position.x,position.y,position.z,
                control.Opacity}},false);
        }

        /// <summary>
        /// Runs only on clients, and only for packets whose 16-bit floor number at byte offset 16
        /// equals myFloor.
        /// </summary>
        void HandlePastScene(byte[] packet) { if(!IsClient||BitConverter.ToUInt16(packet,16)!=myFloor) return;
            bool discard=false;
            // When byte 5 is 2 or 3, the 32-bit id at offset 12 is checked; if its local visual
            // exists but is dead, the assembler is told to discard the packet.
            if(packet[5]==2||packet[5]==3) {
                uint id=BitConverter.ToUInt32(packet,12); PastSceneVisual visual;
                discard=pastSceneViews.TryGetValue(id,out visual)&&!visual.IsAlive();
            }
            // The assembler returns null until it holds a complete frame, so partial packets stop
            // here.
            var frame=pastSceneAssembler.Accept(packet,discard);if(frame==null)return;
            // During settlement only Kind 8 frames get through.
            if((settlementPending||settlementFinalized)&&frame.Kind!=8) return;
            // A Kind 8 frame with Values[0] of 0 is applied without marking the past scene active.
            if(frame.Kind==8&&frame.Values[0]==0f)
            {
                pastSceneReceived++;ApplyPastSceneFrame(frame);
                return;
            }
            if(frame.Kind==20)
            {
                OnClientSequentialPastTransitionFrame(frame);return;
            }
            // Going from inactive to active resets the discover timer to 0.
            if(!pastSceneActive) pastSceneDiscoverAt=0f;
            pastSceneActive=true;pastSceneReceived++;
            if(frame.Source!=null&&frame.Source.StartsWith("body/",StringComparison.Ordinal))
                pastBodyFramesClient++;
            ApplyPastSceneFrame(frame);
        }

        void ApplyPastSceneFrame(PastSceneWire.Frame frame) {
            // Kind 8 with Values[0] of 0 is a victory outcome; it is ignored when Values[1] or
            // Values[2] is 0 and otherwise passed to ReceiveHostVictoryOutcome.
            if(frame.Kind==8&&frame.Values[0]==0f)
            {
                if(frame.Values[1]==0f||frame.Values[2]==0f) return;
            }
            if(frame.Kind==8&&frame.Values[0]==0f)
            {
                ReceiveHostVictoryOutcome();return;
            }
            // Only stores the view frame and its arrival time.
            if(frame.Kind==1) { pastSceneViewFrame=frame;
                pastSceneLastViewAt=Time.unscaledTime;
                // When the local flags lack Ark and the incoming flags have their lowest bit set,
                // the discover stage jumps to 4 and its timer restarts; the new flags are stored
                // after this test so it sees the old value.
                if((pastSceneViewFlags&PastSceneWire.ViewFlags.Ark)==0
                    &&((int)frame.Values[25]&1)!=0) {
                    pastSceneDiscoverStage=4;pastSceneDiscoverAt=0f;
                } pastSceneViewFlags=(PastSceneWire.ViewFlags)(int)frame.Values[25];
                return;
            } if(frame.Kind==19) { pastScenePlayerFrame=frame;return; }
            if(frame.Kind==2||frame.Kind==3) {
                if(pastSceneEndedViews.Contains(frame.Id)) { if(frame.Source!=null
                        &&frame.Source.StartsWith("body/",StringComparison.Ordinal)) { pastBodyBlocked++;
                        if(pastBodyEndFirst==null) pastBodyEndFirst=frame.Source+"#"+frame.Id; }return; }
                // A visual that exists but is no longer alive is disposed and rebuilt from this
                // frame instead of updated.
                PastSceneVisual visual; if(pastSceneViews.TryGetValue(frame.Id,out visual)
                    &&!visual.IsAlive()) { visual.Dispose();pastSceneViews.Remove(frame.Id);visual=null; }
                // A local renderer with the same source, if any, gives the new visual its
                // ParticleSystem; without one the visual gets null.
                if(visual==null) { Renderer source;localPastSceneSources.TryGetValue(frame.Source,out source);
                    visual=new PastSceneVisual(frame,source!=null?source.GetComponent<ParticleSystem>():null,
                        ResolvePastSceneTexture);
                    pastSceneViews[frame.Id]=visual; } visual.Apply(frame);return; }
            if(frame.Kind==10) { pastSceneEndedViews.Add(frame.Id);
                if(frame.Source!=null&&frame.Source.StartsWith("body/",StringComparison.Ordinal)) {
                    pastBodyEndsClient++; var suffix=frame.Source.Substring(5);
                    // A numeric body suffix such as body/7 counts as synthetic; any other suffix
                    // counts as a renderer end.
                    int index; if(int.TryParse(suffix,out index)) pastBodyEndsSynthetic++;
                    else pastBodyEndsRenderer++; } PastSceneVisual visual2;
                if(pastSceneViews.TryGetValue(frame.Id,out visual2)) { visual2.Dispose();
                    pastSceneViews.Remove(frame.Id); }
                // Only numeric body suffixes release a body, so body/7 retires body 7 and adds it
                // to pastSceneEndedBodies.
                int body;if(frame.Source.StartsWith("body/",StringComparison.Ordinal)
                    &&int.TryParse(frame.Source.Substring(5),out body)) {
                    pastSceneEndedBodies.Add(body);ReleasePastSceneBody(body,
                        RetiringVisualReason.ClipDone);
                }return; } if(frame.Kind==5) { ApplyPastSceneDialogue(frame);return; }
            if(frame.Kind==9) { ApplyPastClockhair(frame);return; }
            if(frame.Kind==4) { ApplyPastSceneLabel(frame);return; }
            if(frame.Kind==11) { ApplyPastSceneCredits(frame);return; }
            if(frame.Kind==13) { ApplyPastSceneCamera(frame);return; }
            if(frame.Kind==17) { ApplyPastSceneTunnel(frame);return; }
            if(frame.Kind==16)
            { pastSceneWorldFrame=frame;var field=UnityEngine.Object.FindObjectOfType<EndTimesNebulaController>();
                if(field!=null)
                {if(frame.Values[0]!=0f)field.BecomeActive();else field.BecomeInactive(frame.Values[1]!=0f);}return;}
            if(frame.Kind==18)
            { var data=GameManager.Instance!=null&&GameManager.Instance.Dungeon!=null?GameManager.Instance.Dungeon.data:null;if(data==null)return;
                // The area may be at most 256 by 256; writing the tests as not greater than 0 also
                // rejects NaN.
                float widthValue=frame.Values[2],heightValue=frame.Values[3];
                if(!(widthValue>0f)||widthValue>256f
                    ||!(heightValue>0f)||heightValue>256f)return;
                float rowValue=frame.Values[0],columnValue=frame.Values[1];
                // The origin must lie within plus or minus 1048576, which keeps the casts to int
                // in range and rejects NaN.
                if(!(rowValue>=-1048576f)||!(rowValue<=1048576f)
                    ||!(columnValue>=-1048576f)
                    ||!(columnValue<=1048576f))return;
                int rows=(int)rowValue,columns=(int)columnValue,width=(int)widthValue,height=(int)heightValue;
                if(width<=0||height<=0)return;bool inactive=frame.Values[4]!=0f;
                // The loop adds width to the first value and height to the second: with values 10,
                // 20, 2, 3 it visits x 10 to 11 and y 20 to 22, six cells, changing only pit
                // cells.
                for(int row=0;row<width;row++)for(int column=0;column<height;column++)
                {int x=rows+row,y=columns+column;
                    if(!data.CheckInBoundsAndValid(x,y))continue;var cell=data[new IntVector2(x,y)];
                    if(cell!=null&&cell.type==CellType.PIT)cell.IsPlayerInaccessible=inactive;
                }return;}
            // Kinds not handled above need a local target looked up by the frame's Source.
            Component target; localPastSceneTargets.TryGetValue(frame.Source,out target);
            // Door, obstacle and floor-break frames with no target yet are kept for later instead
            // of dropped.
            if(target==null&&(frame.Kind==12||
               frame.Kind==14||frame.Kind==7))
            {
                pastSceneDeferredTargets[frame.Id]=frame;return;
            }
            if(frame.Kind==12) { var door=target as DungeonDoorController;
                    // Values[1] sets the sealed state and Values[0] the open state; the door is
                    // opened or closed only when its current state differs.
                    if(door!=null) { door.SetSealedSilently(frame.Values[1]!=0f);
                        if(door.IsOpen!=(frame.Values[0]!=0f)) { if(frame.Values[0]!=0f) door.Open(false);
                            else door.Close(); } } var past=target as
                        BulletPastRoomController;
                    // For the past room, Values[0] turns the throne-room trigger on and the exit
                    // warp's temporary disable off together.
                    if(past!=null) { bool enabled=frame.Values[0]!=0f;
                        var trigger=past.ThroneRoomDoorTrigger;
                        if(trigger!=null) trigger.enabled=enabled;
                        var warp=past.ExitWarp;
                        if(warp!=null) warp.DISABLED_TEMPORARILY=!enabled;
                    } return; }
            if(frame.Kind==14) { var body=target as SpeculativeRigidbody;
                // Values are position, enabled, collide-with-others and collide-with-tilemap;
                // Reinitialize runs after all are set, and the obstacle hook fires only when the
                // body ends up enabled and collidable.
                if(body!=null) { body.transform.position=new Vector3(frame.Values[0],frame.Values[1],
                        frame.Values[2]);body.enabled=frame.Values[3]!=0f;
                    body.CollideWithOthers=frame.Values[4]!=0f;body.CollideWithTileMap=
                        frame.Values[5]!=0f;body.Reinitialize();
                    if(body.enabled&&body.CollideWithOthers) OnPastSceneObstacleReinitialized(body);
                }return; }
            // The fog controller search runs at most every half second of unscaled time; between
            // searches the cached list is used.
            if(frame.Kind==15) { if(Time.unscaledTime>=pastSceneClientFogAt) {
                    pastSceneClientFogAt=Time.unscaledTime+0.5f;pastSceneCachedFog=
                        UnityEngine.Object.FindObjectsOfType<DimensionFogController>();
                } foreach(var item in pastSceneCachedFog) { var fog=item as DimensionFogController;
                    // A fog controller matches when marine-fog/ plus its path from the root equals
                    // Source; Values give radius, target radius and state.
                    if(fog!=null&&"marine-fog/"+BossChildPath(fog.transform,fog.transform.root)
                        ==frame.Source) { fog.enabled=true;fog.radius=frame.Values[0];
                        fog.targetRadius=frame.Values[1];
                        fog.m_state=(DimensionFogController.State)(int)frame.Values[2];
                    } }return; }
            // The old value is restored in finally, so nested calls keep the outer flag and an
            // exception does not leave it set.
            bool oldApplying=pastSceneApplyingControl;pastSceneApplyingControl=true;
            try { ApplyPastSceneControl(frame,target);} finally {
                pastSceneApplyingControl=oldApplying;}
        }

        void ApplyPastSceneControl(PastSceneWire.Frame frame,Component target) {
            if(frame.Kind==6&&GameManager.Instance.PrimaryPlayer!=null) {
                // Skipped while a level is loading; a negative Values[2] warps without a spinfall
                // spawn.
                if(GameManager.Instance.IsLoadingLevel) return; var player=GameManager.Instance.PrimaryPlayer;
                player.WarpToPoint(new Vector2(frame.Values[0],frame.Values[1]),false,false);
                if(frame.Values[2]>=0f) player.DoSpinfallSpawn(frame.Values[2]);
            } else if(frame.Kind==7) { var room=target as BulletPastRoomController;
                if(room!=null) {
                    // Starts the floor break and subscribes the flight collider handler.
                    room.TriggerAgumimFloorBreak();
                    if(room.AgunimFlightCollider!=null)
                        room.AgunimFlightCollider.OnTriggerCollision+=room.HandleFlightCollider;
                }
                var data=GameManager.Instance.Dungeon.data;
                float xValue=frame.Values[0],yValue=frame.Values[1];
                // Origin values outside plus or minus 1048576, or NaN, stop before any cell is
                // touched.
                if(data==null||!(xValue>=-1048576f)||!(xValue<=1048576f)
                    ||!(yValue>=-1048576f)||!(yValue<=1048576f)) return;
                // Clears fallingPrevented on a 4 by 4 block from the origin: origin 5, 8 covers x
                // 5 to 8 and y 8 to 11.
                for(int dx=0;dx<4;dx++) for(int dy=0;dy<4;dy++) {
                    int x=(int)xValue+dx,y=(int)yValue+dy;
                    if(!data.CheckInBoundsAndValid(x,y)) continue;
                    var cell=data[new IntVector2(x,y)];
                    if(cell!=null) cell.fallingPrevented=false;
                }
            } else if(frame.Kind==8) { foreach(int id in
                    new List<int>(pastSceneBodies.Keys)) ReleasePastSceneBody(id,
                        RetiringVisualReason.ClipDone);
                LogBoth("PAST-SCENE host restart result; existing coordinated floor restart owns the load");
            } }
        /// <summary>
        /// Looks in the time-stamped cache first; a fresh search result is recorded even when null,
        /// and how long any entry lasts is up to SceneAssetCache.
        /// </summary>
        static tk2dSpriteCollectionData LoadPastSceneCollection(string collectionName)
        {
            if(string.IsNullOrEmpty(collectionName))
                return null;
            float now=Time.unscaledTime;
            tk2dSpriteCollectionData collection;
            if(pastSceneCollections.TryGet(collectionName,now,out collection))
                return collection;
            collection=FindPastSceneCollection(collectionName);
            pastSceneCollections.Record(collectionName,collection,now);
            return collection;
        }
        /// <summary>
        /// Searches in order: collections already loaded, bundle prefabs named after the
        /// collection, the two diorama prefabs for PastDioramaCollection, then a fixed fallback
        /// prefab for two known names, rescanning loaded collections after each load.
        /// </summary>
        static tk2dSpriteCollectionData FindPastSceneCollection(string collectionName)
        {
            foreach(var data in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                if(data!=null&&data.spriteCollectionName==collectionName) return data;
            // Bundle asset names are matched on a /name.prefab tail, lowercased and compared
            // ignoring case; streamed scene bundles are skipped.
            string assetTail="/"+collectionName.ToLowerInvariant()+".prefab";var bundles=
                ResourceManager.LoadedBundles;if(bundles==null) return null;
            foreach(var bundle in bundles.Values) { if(bundle==null||bundle.isStreamedSceneAssetBundle)
                    continue; foreach(var asset in bundle.GetAllAssetNames()) { if(!asset.EndsWith(
                        assetTail,StringComparison.OrdinalIgnoreCase)) continue;
                    var prefab=bundle.LoadAsset<GameObject>(asset); if(prefab==null) continue;
                    var data=prefab.GetComponent<tk2dSpriteCollectionData>();
                    // A prefab without a collection component is destroyed and the search goes on.
                    if(data==null) UnityEngine.Object.Destroy(prefab); else return data; } }
            if(collectionName=="PastDioramaCollection") { BraveResources.Load("GungeonPastDiorama",".prefab");
                BraveResources.Load("GungeonTruePastDiorama",".prefab"); foreach(var data in
                    Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                    if(data!=null&&data.spriteCollectionName==collectionName) return data; }
            // Only Timefall_Collection and Marine_Ending_Collection have a fallback asset; any
            // other name ends with null here.
            string fallbackAsset=collectionName=="Timefall_Collection"
                    ?"assets/resourcesbundle/global prefabs/timefallcorpse.prefab"
                    :(collectionName=="Marine_Ending_Collection"
                        ?"assets/data/dungeons/finalscenario_soldier.prefab":null);
            if(fallbackAsset==null) return null;
            foreach(var bundle in bundles.Values) { if(bundle==null||bundle.isStreamedSceneAssetBundle)
                continue; if(bundle.LoadAsset<GameObject>(fallbackAsset)==null) continue;
                foreach(var data in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
                    if(data!=null&&data.spriteCollectionName==collectionName) return data; }
            return null;
        }
    }
}
