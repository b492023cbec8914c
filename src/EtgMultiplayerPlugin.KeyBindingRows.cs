/*
 * Adds five multiplayer hotkey rows to the game's own keyboard-binding options tab, captures a new
 * key for a row through the game's modal dialog, and hooks kickable objects so that they act the
 * same way for every player in a co-op session. Rows are cloned from an existing binding row and
 * chained into the menu's up/down navigation. A row click arms `nativeRebindTarget`, and
 * `TickNativeKeyRebind` then polls for the key and commits it. Kickables are tracked in a static
 * dictionary keyed by the `MinorBreakable` instance id. The host lets kicks run and records their
 * state, while a client blocks local kicks and sends a request to the host instead.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
 /// <summary>
 /// Keyed by `MinorBreakable.GetInstanceID()` and capped at 256 entries. Entries whose object is
 /// gone or whose dungeon is no longer the current one are pruned each time a kickable starts.
 /// </summary>
 static readonly Dictionary<int, KickableBinding> kickableBindings;
 /// <summary>
 /// Scratch list for stale keys, because removing from `kickableBindings` while enumerating it
 /// would throw.
 /// </summary>
 static readonly List<int> kickablePrune;
 /// <summary>
 /// All five are null until the rows are built. A non-null panel row is what marks the rows as
 /// already built.
 /// </summary>
 KeyboardBindingMenuOption multiplayerKeyPanelRow, multiplayerKeyShareRow, multiplayerKeyInviteRow, multiplayerKeyCycleRow, multiplayerKeyDropInfoRow;

 /// <summary>
 /// When the host's `Interact` runs on this object, the direction prefix aims the kick away from
 /// `requestedKickerPosition`, and `requestedKickSlot` selects the kick audio slot.
 /// </summary>
 KickableObject requestedKickable;
 Vector2 requestedKickerPosition;
 int requestedKickSlot;
 ConfigEntry<KeyCode> cfgToggleKey;
 ConfigEntry<KeyCode> cfgShareKey;
 ConfigEntry<KeyCode> cfgPickupCycleKey;
 ConfigEntry<KeyCode> cfgInviteKey;
 FullOptionsMenuController multiplayerOptionsMenu;
 /// <summary>
 /// `Time.unscaledTime` at arming. Keys pressed in the first 0.25 s after this are ignored by the
 /// poll.
 /// </summary>
 float nativeRebindArmedAt;
 /// <summary>
 /// Set when rows were requested while the menu was hidden. The shown postfix clears it and builds
 /// the rows.
 /// </summary>
 bool multiplayerKeyRowsPending;
 /// <summary>
 /// Indexed by row target 0–4. A non-empty entry replaces the default hint in the capture dialog.
 /// </summary>
 readonly string[] multiplayerKeyConflicts = new string[5];
 /// <summary>
 /// -1 means no capture is armed. A value from 0 to 4 is the row target waiting for a key.
 /// </summary>
 int nativeRebindTarget = -1;
 /// <summary>
 /// Detaches each row's `dfControl` from its parent, then deactivates and destroys it. Nulling the
 /// fields lets the next add rebuild the rows, and resetting the target cancels any armed capture.
 /// </summary>
 void RemoveMultiplayerKeyRows()
 {
  var rows = new KeyboardBindingMenuOption[]{multiplayerKeyPanelRow,multiplayerKeyShareRow,multiplayerKeyInviteRow,multiplayerKeyCycleRow,multiplayerKeyDropInfoRow};
  foreach(var row in rows)
  {
   if(row!=null)
   {
    var control=row.GetComponent<dfControl>();
    if(control!=null&&control.Parent!=null)control.Parent.RemoveControl(control);
    row.gameObject.SetActive(false);UnityEngine.Object.Destroy(row.gameObject);
   }
  }
  multiplayerKeyPanelRow=multiplayerKeyShareRow=multiplayerKeyInviteRow=multiplayerKeyCycleRow=multiplayerKeyDropInfoRow=null;
  nativeRebindTarget=-1;
 }
 public static void OptionsBindingsInitializedPostfix(FullOptionsMenuController __instance)
 {
  // Errors are logged rather than thrown, so a layout failure stays out of the game's own
  // initialization.
  var plugin=Instance;if(plugin==null)return;
  try{plugin.AddMultiplayerKeyBindingRows(__instance);}catch(Exception error){plugin.LogBoth("key binding rows failed: "+error.Message);}
 }
 public static void OptionsMenuShownPostfix(FullOptionsMenuController __instance)
 {
  var plugin=Instance;if(plugin==null||!plugin.multiplayerKeyRowsPending)return;
  // The flag is cleared before the call, so a failing build is not retried on every later show.
  try{plugin.multiplayerKeyRowsPending=false;plugin.AddMultiplayerKeyBindingRows(__instance);}catch(Exception error){plugin.LogBoth("key binding rows failed: "+error.Message);}
 }
 public void AddMultiplayerKeyBindingRows(FullOptionsMenuController options)
 {
  if(options==null||options.TabKeyboardBindings==null)return;
  // Already built: only labels and navigation are refreshed, so repeated calls never duplicate
  // rows.
  if(multiplayerKeyPanelRow!=null)
  {
   RefreshMultiplayerKeyRows();
   LinkMultiplayerKeyRows(options);
   return;
  }
  // Building is put off until the menu is visible, and the shown postfix retries it then.
  if(!options.IsVisible)
  {
   multiplayerKeyRowsPending=true;
   return;
  }
  var existing=options.TabKeyboardBindings.GetComponentsInChildren<KeyboardBindingMenuOption>(true);
  // The first binding row found, index 0, serves as the template prefab.
  var last=existing!=null&&existing.Length>0?existing[0]:null;
  if(last==null){LogBoth("key rows: no binding row template found");return;}
  var lastPanel=last.GetComponent<dfPanel>();
  var parent=lastPanel!=null?lastPanel.Parent:null;
  if(parent==null){LogBoth("key rows: row template has no parent panel");return;}
  var prefab=last.gameObject;
  // The row click source holds the options-menu reference used for the native modal dialog.
  multiplayerOptionsMenu=options;
  KeyboardBindingMenuOption previous=null;
  var original=options.TabKeyboardBindings.GetComponentsInChildren<KeyboardBindingMenuOption>(true);
  // `previous` ends as the last non-null existing row, so the new rows are chained below it.
  for(int i=0;i<original.Length;i++)if(original[i]!=null)previous=original[i];
  // Each row is linked to the one before it. The target number 0–4 decides the label, the config
  // key shown and what a click rebinds.
  multiplayerKeyPanelRow=BuildMultiplayerKeyRow(parent,prefab,"EtgmKeyBindingRow_panel",MultiplayerKeyRowLabel(0),0,previous);
  multiplayerKeyShareRow=BuildMultiplayerKeyRow(parent,prefab,"EtgmKeyBindingRow_share",MultiplayerKeyRowLabel(1),1,multiplayerKeyPanelRow);
  multiplayerKeyInviteRow=BuildMultiplayerKeyRow(parent,prefab,"EtgmKeyBindingRow_invite",MultiplayerKeyRowLabel(2),2,multiplayerKeyShareRow);
  multiplayerKeyCycleRow=BuildMultiplayerKeyRow(parent,prefab,"EtgmKeyBindingRow_cycle",MultiplayerKeyRowLabel(3),3,multiplayerKeyInviteRow);
  multiplayerKeyDropInfoRow=BuildMultiplayerKeyRow(parent,prefab,"EtgmKeyBindingRow_dropinfo",MultiplayerKeyRowLabel(4),4,multiplayerKeyCycleRow);
  RefreshMultiplayerKeyRows();
  LinkMultiplayerKeyRows(options);
  LogBoth("Multiplayer key rows added to the native options menu: panel, share, invite, pickup cycle, info panel.");
 }
 static string MultiplayerKeyRowLabel(int target)
 {
  // Each case passes English and Chinese text to `MenuText`. Any target outside 0–3 falls to the
  // info panel label.
  switch(target)
  {
   case 0: return MenuText("Network Panel (Co-op)","网络面板（联机）");
   case 1: return MenuText("Share Loadout (Co-op)","装备公开（联机）");
   case 2: return MenuText("Invite Friends (Steam)","邀请好友（Steam）");
   case 3: return MenuText("Cycle Drop (Co-op)","切换掉落物（联机）");
   default: return MenuText("Toggle Info Panel (Co-op)","左侧图鉴开关（联机）");
  }
 }
 void LinkMultiplayerKeyRows(FullOptionsMenuController options)
 {
  // Despite its name, this ends up holding the last original row in child order, which is the row
  // above the new block.
  KeyboardBindingMenuOption firstOriginal=null;
  foreach(var row in options.TabKeyboardBindings.GetComponentsInChildren<KeyboardBindingMenuOption>(true))
  {
   if(row!=null&&row!=multiplayerKeyPanelRow&&row!=multiplayerKeyShareRow&&row!=multiplayerKeyInviteRow&&row!=multiplayerKeyCycleRow&&row!=multiplayerKeyDropInfoRow)
   {
    firstOriginal=row;
   }
  }
  if(firstOriginal!=null)
  {
   firstOriginal.KeyButton.GetComponent<UIKeyControls>().down=multiplayerKeyPanelRow.KeyButton;
   firstOriginal.AltKeyButton.GetComponent<UIKeyControls>().down=multiplayerKeyPanelRow.KeyButton;
   multiplayerKeyPanelRow.KeyButton.GetComponent<UIKeyControls>().up=firstOriginal.KeyButton;
  }
  // Needs all five rows to exist, so it is called only after they are built. The drop-info row is
  // the bottom of the block and hands navigation to the footer buttons.
  multiplayerKeyDropInfoRow.KeyButton.GetComponent<UIKeyControls>().down=options.PrimaryConfirmButton;
  options.PrimaryConfirmButton.GetComponent<UIKeyControls>().up=multiplayerKeyDropInfoRow.KeyButton;
  options.PrimaryCancelButton.GetComponent<UIKeyControls>().up=multiplayerKeyDropInfoRow.KeyButton;
  options.PrimaryResetDefaultsButton.GetComponent<UIKeyControls>().up=multiplayerKeyDropInfoRow.KeyButton;
 }
 KeyboardBindingMenuOption BuildMultiplayerKeyRow(dfControl parent,GameObject prefab,string rowName,string label,int target,KeyboardBindingMenuOption previous)
 {
  // `AddPrefab` clones the template under `parent`. The template's local scale is copied onto the
  // clone.
  var parentControl=parent.AddPrefab(prefab);
  parentControl.name=rowName;
  parentControl.transform.localScale=prefab.transform.localScale;
  var row=parentControl.GetComponent<KeyboardBindingMenuOption>();
  // The stock component is disabled and marked non-bindable so the game's own rebinding does not
  // act on these rows. Clicks are routed to the plugin instead.
  row.enabled=false;
  row.NonBindable=true;
  row.CommandLabel.Text=label;
  row.CommandLabel.IsInteractive=true;
  row.CommandLabel.Color=new Color32(0x98,0x98,0x98,0xFF);
  // Each action holds a single key, so the alternate key column is hidden.
  if(row.AltKeyButton!=null)row.AltKeyButton.IsVisible=false;
  if(row.AltAlignLabel!=null)row.AltAlignLabel.IsVisible=false;
  if(previous!=null&&previous.KeyButton!=null)
  {
   var currentLink=row.KeyButton.GetComponent<UIKeyControls>();
   var previousLink=previous.KeyButton.GetComponent<UIKeyControls>();
   if(currentLink!=null)currentLink.up=previous.KeyButton;
   if(previousLink!=null)previousLink.down=row.KeyButton;
  }
  // The lambda captures `target`, so each row's click always rebinds its own action.
  row.KeyButton.Click+=(control,args)=>OnMultiplayerKeyRowClicked(target,label);
  return row;
 }
 void OnMultiplayerKeyRowClicked(int target,string label)
 {
  // A second click while a capture is armed is ignored.
  if(nativeRebindTarget>=0||multiplayerOptionsMenu==null)return;
  string rowLabel=MultiplayerKeyRowLabel(target);
  multiplayerOptionsMenu.DoModalKeyBindingDialog(rowLabel);
  // If either child label is missing, `Find` returns null and the following call throws. The catch
  // skips the relabeling, but the capture is still armed below.
  try
  {
   var top=multiplayerOptionsMenu.ModalKeyBindingDialog.transform.Find("TopLabel").GetComponent<dfLabel>();
   if(top!=null)top.Text=MenuText("Press new key for [" + rowLabel + "]","请按下【" + rowLabel + "】的新按键");
   var secondary=multiplayerOptionsMenu.ModalKeyBindingDialog.transform.Find("SecondaryLabel").GetComponent<dfLabel>();
   RefreshKeyConflicts();
   if(secondary!=null)
   {
    secondary.IsVisible=true;
    secondary.Text=string.IsNullOrEmpty(multiplayerKeyConflicts[target])?MenuText("Esc to cancel; native game bindings stay untouched","Esc 取消；不会修改游戏原生按键"):multiplayerKeyConflicts[target];
   }
  }catch(Exception){}
  // Arming comes after the dialog is shown, and the armed time starts the 0.25 s grace period.
  nativeRebindTarget=target;nativeRebindArmedAt=Time.unscaledTime;
  LogBoth("等待【" + rowLabel + "】的新按键");
 }
 void TickNativeKeyRebind()
 {
  // Runs only while a capture is armed. If the dialog has been closed by any other path, the
  // capture is dropped.
  if(nativeRebindTarget<0)return;
  if(multiplayerOptionsMenu==null||!multiplayerOptionsMenu.ModalKeyBindingDialog.IsVisible){nativeRebindTarget=-1;return;}
  if(Time.unscaledTime-nativeRebindArmedAt<0.25f)return;
  if(!Input.anyKeyDown)return;
  // Scans every `KeyCode` and acts on the first one pressed this frame. Escape closes the dialog
  // without changes, and any other key is committed, shown in the rows, and the dialog is closed.
  // Either way the capture is disarmed.
  foreach(KeyCode code in Enum.GetValues(typeof(KeyCode)))
  {
   if(code==KeyCode.None||!Input.GetKeyDown(code))continue;
   if((int)code>=(int)KeyCode.Mouse0&&(int)code<=(int)KeyCode.Mouse6)continue; // mouse management stays native-only
   if(code==KeyCode.Escape){multiplayerOptionsMenu.ClearModalKeyBindingDialog(null,null);}
   else{CommitRebindKey(nativeRebindTarget,code);RefreshMultiplayerKeyRows();multiplayerOptionsMenu.ClearModalKeyBindingDialog(null,null);}
   nativeRebindTarget=-1;return;
  }
 }
 void RefreshMultiplayerKeyRows()
 {
  // The button text is the key's enum name, so a toggle key set to `F1` shows "F1". Each row is
  // null-checked, so a partial build does not throw.
  if(multiplayerKeyPanelRow!=null){if(multiplayerKeyPanelRow.CommandLabel!=null)multiplayerKeyPanelRow.CommandLabel.Text=MultiplayerKeyRowLabel(0);if(multiplayerKeyPanelRow.KeyButton!=null)multiplayerKeyPanelRow.KeyButton.Text=cfgToggleKey.Value.ToString();}
  if(multiplayerKeyShareRow!=null){if(multiplayerKeyShareRow.CommandLabel!=null)multiplayerKeyShareRow.CommandLabel.Text=MultiplayerKeyRowLabel(1);if(multiplayerKeyShareRow.KeyButton!=null)multiplayerKeyShareRow.KeyButton.Text=cfgShareKey.Value.ToString();}
  if(multiplayerKeyInviteRow!=null){if(multiplayerKeyInviteRow.CommandLabel!=null)multiplayerKeyInviteRow.CommandLabel.Text=MultiplayerKeyRowLabel(2);if(multiplayerKeyInviteRow.KeyButton!=null)multiplayerKeyInviteRow.KeyButton.Text=cfgInviteKey.Value.ToString();}
  if(multiplayerKeyCycleRow!=null){if(multiplayerKeyCycleRow.CommandLabel!=null)multiplayerKeyCycleRow.CommandLabel.Text=MultiplayerKeyRowLabel(3);if(multiplayerKeyCycleRow.KeyButton!=null)multiplayerKeyCycleRow.KeyButton.Text=cfgPickupCycleKey.Value.ToString();}
  if(multiplayerKeyDropInfoRow!=null){if(multiplayerKeyDropInfoRow.CommandLabel!=null)multiplayerKeyDropInfoRow.CommandLabel.Text=MultiplayerKeyRowLabel(4);if(multiplayerKeyDropInfoRow.KeyButton!=null)multiplayerKeyDropInfoRow.KeyButton.Text=DropInfoToggleKey.ToString();}
 }

 /// <summary>
 /// Patches kickable start, interact, kick, stop-rolling, flip direction and player collision, plus
 /// minor-breakable pre-collision, all to static handlers in this class.
 /// </summary>
 void InstallKickableHooks(Harmony harmony)
 {
  harmony.Patch(AccessTools.Method(typeof(KickableObject),"Start"),postfix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"KickableStartPostfix"));
  harmony.Patch(AccessTools.Method(typeof(KickableObject),"Interact"),prefix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"KickableInteractPrefix"));
  harmony.Patch(AccessTools.Method(typeof(KickableObject),"Kick"),prefix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"KickableKickPrefix"),postfix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"KickableMotionPostfix"));
  harmony.Patch(AccessTools.Method(typeof(KickableObject),"StopRolling"),postfix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"KickableMotionPostfix"));
  harmony.Patch(AccessTools.Method(typeof(KickableObject),"GetFlipDirection"),prefix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"KickableDirectionPrefix"));
  harmony.Patch(AccessTools.Method(typeof(KickableObject),"OnPlayerCollision"),prefix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"KickablePlayerCollisionPrefix"));
  harmony.Patch(AccessTools.Method(typeof(MinorBreakable),"OnPreCollision"),prefix:new HarmonyMethod(typeof(EtgMultiplayerPlugin),"RemoteKickableMinorCollisionPrefix"));
 }
 public static bool RemoteKickableMinorCollisionPrefix(MinorBreakable __instance,SpeculativeRigidbody otherRigidbody)
 {
  var plugin=Instance;
  // Applies only on the host in a session, and only when the colliding body belongs to a remote
  // player.
  if(plugin==null||!plugin.sessionStarted||plugin.IsClient||!plugin.IsRemoteTargetBody(otherRigidbody))return true;
  var binding=FindKickable(__instance);
  // A tracked kickable that is not broken keeps its normal collision. Anything else has the
  // collision skipped and the original method suppressed.
  if(binding!=null&&!binding.minor.IsBroken)return true;
  PhysicsEngine.SkipCollision=true;
  return false;
 }
 void RemoteKickablePreCollision(SpeculativeRigidbody body,PixelCollider own,SpeculativeRigidbody other,PixelCollider otherCollider)
 {
  var binding=FindKickable(other);
  // The same rule from the callback side: the collision is skipped unless `other` is a tracked,
  // unbroken kickable.
  if(binding==null||binding.minor.IsBroken)PhysicsEngine.SkipCollision=true;
 }
 public static bool KickablePlayerCollisionPrefix(KickableObject __instance,CollisionData __0)
 {
  var plugin=Instance;
  if(plugin==null||!plugin.sessionStarted)return true;
  // On a client the original collision runs, except against a player who is dodge rolling.
  if(plugin.IsClient)
  {
   var player=__0.OtherRigidbody!=null?__0.OtherRigidbody.GetComponent<PlayerController>():null;
   return player==null||!player.IsDodgeRolling;
  }
  foreach(var target in plugin.remoteTargetBodies)
  {
   if(target.Value!=__0.OtherRigidbody)continue;
   var peer=plugin.remotePlayers[target.Key];
   // On the host, bit 8 of a remote peer's gun state together with `RollingDestroysSafely` breaks
   // the object with the rolling animation, pushed opposite the contact normal.
   if(__instance.RollingDestroysSafely&&(peer.remoteGunState&8)!=0)
   {
    var minorRoll=__instance.GetComponent<MinorBreakable>();
    minorRoll.destroyOnBreak=true;minorRoll.makeParallelOnBreak=false;
    minorRoll.breakAnimName=__instance.RollingBreakAnim;minorRoll.explodesOnBreak=false;
    minorRoll.Break(-__0.Normal);
   }
   // Any remote player's body suppresses the original collision. Other bodies fall through to the
   // game's own handling.
   return false;
  }
  return true;
 }
 public static void KickableStartPostfix(KickableObject __instance)
 {
  var game=GameManager.Instance;
  if(__instance==null||game==null||game.Dungeon==null||game.Dungeon.data==null)return;
  var minor=__instance.GetComponent<MinorBreakable>();
  // Only objects with a `MinorBreakable`, a rigidbody and a sprite are tracked.
  if(minor==null||__instance.specRigidbody==null||__instance.sprite==null)return;
  kickablePrune.Clear();
  foreach(var item in kickableBindings){if(item.Value.item==null||item.Value.dungeon!=game.Dungeon)kickablePrune.Add(item.Key);}
  foreach(var stale in kickablePrune)kickableBindings.Remove(stale);
  int key=minor.GetInstanceID();
  // Duplicates are ignored. Once 256 live entries exist, new kickables go untracked and their
  // interactions are blocked during a session.
  if(kickableBindings.ContainsKey(key)||kickableBindings.Count>=256)return;
  // Stores a network id derived from the breakable, the spawn position and the breakable's
  // original break settings.
  kickableBindings.Add(key,new KickableBinding{item=__instance,minor=minor,dungeon=game.Dungeon,id=ComputeEnvironmentId(1,minor),initialPosition=__instance.transform.position,
   breakAnimName=minor.breakAnimName,destroyOnBreak=minor.destroyOnBreak,makeParallelOnBreak=minor.makeParallelOnBreak,explodesOnBreak=minor.explodesOnBreak});
 }
 static bool KickableInWorld(KickableBinding binding)
 {
  var game=GameManager.Instance;
  // A binding counts only while both components exist and its dungeon is still the current one.
  return binding!=null&&binding.item!=null&&binding.minor!=null&&game!=null&&binding.dungeon!=null&&game.Dungeon==binding.dungeon&&binding.dungeon.data!=null;
 }
 static KickableBinding FindKickable(Component component)
 {
  if(component==null)return null;
  // Accepts the `MinorBreakable` itself or any component on the same object.
  var minor=component as MinorBreakable??component.GetComponent<MinorBreakable>();
  if(minor==null)return null;
  KickableBinding binding;
  return kickableBindings.TryGetValue(minor.GetInstanceID(),out binding)&&binding.minor==minor&&KickableInWorld(binding)?binding:null;
 }
 static KickableBinding FindKickable(int id)
 {
  KickableBinding found=null;
  foreach(var binding in kickableBindings.Values)
  {
   if(binding.id!=id||!KickableInWorld(binding))continue;
   // If two live bindings share an id the match is ambiguous, so null is returned rather than a
   // guess.
   if(found!=null)return null;
   found=binding;
  }
  return found;
 }
 static int KickableEnvironmentId(Component component){var binding=FindKickable(component);return binding!=null?binding.id:0;}
 public static bool KickableKickPrefix(KickableObject __instance)
 {
  var plugin=Instance;
  // During a session a client never runs `Kick` on a tracked-type object. Only the host moves
  // kickables.
  return plugin==null||!plugin.sessionStarted||!plugin.IsClient||__instance==null||__instance.GetComponent<MinorBreakable>()==null;
 }
 public static void KickableMotionPostfix(KickableObject __instance)
 {
  var plugin=Instance;
  if(plugin==null||!plugin.sessionStarted||plugin.IsClient||!plugin.EnvironmentSceneReady())return;
  var binding=FindKickable(__instance);
  // After the host's `Kick` or `StopRolling`, the binding's current state is recorded through
  // `CaptureKickable`.
  if(binding!=null)plugin.CaptureKickable(binding,true);
 }
 public static bool KickableInteractPrefix(KickableObject __instance,PlayerController __0)
 {
  var plugin=Instance;
  var binding=FindKickable(__instance);
  if(plugin==null||!plugin.sessionStarted||__instance==null||__instance.GetComponent<MinorBreakable>()==null)return true;
  // In a session an untracked kickable cannot be interacted with at all.
  if(binding==null)return false;
  if(!plugin.EnvironmentSceneReady())return false;
  // Host: the kick proceeds, and its audio uses the requesting peer's slot when this is the
  // requested object, or slot 0 otherwise.
  if(!plugin.IsClient){plugin.CaptureKickableKickAudio(binding,__instance==plugin.requestedKickable?plugin.requestedKickSlot:0);return true;}
  var game=GameManager.Instance;
  // Client: a request is sent only for the local primary player who is alive, not downed, not a
  // ghost, under normal input, not falling, within 1 unit, and only for an unbroken object. The
  // local kick is always blocked.
  if(game!=null&&__0==game.PrimaryPlayer&&__0!=null&&!plugin.localDowned&&__0.healthHaver!=null&&!__0.healthHaver.IsDead&&
   !__0.IsGhost&&!__0.IsInputOverridden&&!__0.IsFalling&&!binding.minor.IsBroken&&__instance.GetDistanceToPoint(__0.CenterPosition)<1f)plugin.SendKickableRequest(binding);
  return false;
 }
 public static bool KickableDirectionPrefix(KickableObject __instance,ref int __1,ref IntVector2 __result)
 {
  var plugin=Instance;
  if(plugin==null||plugin.IsClient||plugin.requestedKickable!=__instance)return true;
  // For a requested kick, the quadrant of the vector from the kicker to the object's center
  // replaces the game's choice, and the returned direction is that quadrant's cardinal.
  __1=BraveMathCollege.VectorToQuadrant(__instance.specRigidbody.UnitCenter-plugin.requestedKickerPosition);
  __result=IntVector2.Cardinals[__1];
  return false;
 }
 void SendKickableRequest(KickableBinding binding)
 {
  if(!TransportReady||!HasManualPeer)return;
  // Skips the request if one for the same id is already awaiting reply, or is queued with that id
  // as an `Int32` at byte offset 8.
  foreach(var pending in pendingEnvironmentRequests.Values){if(pending.id==binding.id)return;}
  foreach(var queued in pendingEnvironmentSends){if(BitConverter.ToInt32(queued,8)==binding.id)return;}
  // Sequence 0 is never used: a counter at `uint.MaxValue` wraps to 0 on increment and is bumped
  // again to 1.
  uint sequence=++environmentRequestCounter;if(sequence==0)sequence=++environmentRequestCounter;
  var position=binding.item.transform.position;
  var message=new KickableEvent{Id=binding.id,Sequence=sequence,Slot=mySlot,X=position.x,Y=position.y};
  DispatchEnvironmentRequest(KickableWire.Build(Magic,WireRevision,true,message),binding.id,sequence);
 }
}
}
