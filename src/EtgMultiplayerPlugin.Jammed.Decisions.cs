/*
 * Decides whether enemies spawn as black phantoms ("jammed") and keeps that decision in step
 * between host and clients, and also builds localized title, category and summary text for
 * interactables. For interactables, ResolveInteractableInfo runs a fixed chain of checks
 * (component types, chest flags, shrine classification, a key table, shop type, NPC catalog) where
 * the first match wins. Harmony hooks send the game's own black-phantom check into JammedDecide on
 * the host, which stores a per-instance decision context in jammedDecisions; the become/unbecome
 * postfixes then consume it and publish an assign packet with queued resends. The host also
 * broadcasts chunked snapshots of all jammed enemies. Clients skip local decisions and mirror host
 * state from assign and state packets, filtered by epoch and revision.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// All four outputs are reset first, so an early return or an unmatched object leaves empty
    /// strings and a hash of 0. The checks run in a fixed order and the first match returns. Only
    /// the chest branch sets stateHash.
    /// </summary>
    private void ResolveInteractableInfo(
        MonoBehaviour mb,
        out string title,
        out string category,
        out string summary,
        out int stateHash)
    {
        title = "";
        category = "";
        summary = "";
        stateHash = 0;
        if (mb == null || mb.gameObject == null) { return; }

        string raw = mb.gameObject.name ?? "";
        // Normalized name for substring tests. For example "Synergy_Chest (Clone)" becomes
        // "SynergyChest (Clone)", then "SynergyChest(Clone)", then "synergychest(clone)".
        string lower = raw.Replace("_", "").Replace(" ", "").ToLowerInvariant();

        // HeartDispenser is looked up on the object itself only, while most later checks also
        // search parent objects.
        if (mb is HeartDispenser || mb.GetComponent<HeartDispenser>() != null)
        {
            FillKnownInteractable("heartdispenser", out title, out category, out summary);
            return;
        }
        GunberMuncherController muncher = mb.GetComponent<GunberMuncherController>()
                                          ?? mb.GetComponentInParent<GunberMuncherController>();
        if (muncher != null)
        {
            // More than two required guns selects the "evilmuncher" entry, so 3 gives evilmuncher
            // and 2 gives muncher. The bool result is ignored, so an id missing from the catalog
            // returns with empty text.
            FillNpcWikiById(muncher.RequiredNumberOfGuns > 2 ? "evilmuncher" : "muncher", out title, out category, out summary);
            return;
        }
        if (mb.GetComponentInParent<WitchCauldronController>() != null)
        {
            FillNpcWikiById("witches", out title, out category, out summary);
            return;
        }
        if (mb.GetComponentInParent<SellCellController>() != null)
        {
            FillNpcWikiById("sellcreep", out title, out category, out summary);
            return;
        }
        if (mb is MirrorController || mb.GetComponentInParent<MirrorController>() != null)
        {
            FillKnownInteractable("mirror", out title, out category, out summary);
            return;
        }
        if (mb is CrestDoorController || mb.GetComponentInParent<CrestDoorController>() != null)
        {
            FillKnownInteractable("crestdoor", out title, out category, out summary);
            return;
        }
        if (mb is FireplaceController || mb.GetComponentInParent<FireplaceController>() != null)
        {
            FillKnownInteractable("fireplace", out title, out category, out summary);
            return;
        }
        if (mb is BabyDragunJailController || mb.GetComponentInParent<BabyDragunJailController>() != null)
        {
            FillKnownInteractable("babydragunjail", out title, out category, out summary);
            return;
        }
        if (mb is SecretFloorInteractableController || mb.GetComponentInParent<SecretFloorInteractableController>() != null)
        {
            FillKnownInteractable("secretfloor", out title, out category, out summary);
            return;
        }

        Chest chest = mb as Chest;
        if (chest != null)
        {
            // Opened or broken chests get no text and a state hash of 0.
            if (chest.IsOpen || chest.IsBroken) { return; }
            // Packs four flags into bits 0–3 and the identifier from bit 4 up. For example, locked
            // and glitched with identifier value 2 gives 1|8|32 = 41, so the hash changes whenever
            // any of these change.
            stateHash = (chest.IsLocked ? 1 : 0) | (chest.IsLockBroken ? 2 : 0)
                      | (chest.IsRainbowChest ? 4 : 0) | (chest.IsGlitched ? 8 : 0)
                      | ((int)chest.ChestIdentifier << 4);
            category = MenuText("Chest", "宝箱");
            // Branch order decides overlaps: a rainbow chest wins over glitched, glitched over a
            // "synergy" name, and rat over a broken lock, so a locked rat chest still reads as a
            // Rat Chest.
            if (chest.IsRainbowChest || chest.ChestIdentifier == Chest.SpecialChestIdentifier.SECRET_RAINBOW)
            {
                title = MenuText("Rainbow Chest", "彩虹宝箱");
                summary = MenuText("Drops 8 items across tiers (all pickable unless Rainbow Mode is active).",
                    "开启后喷出 8 件多品质道具（非彩虹模式下全部可拾取）。");
                return;
            }
            if (chest.IsGlitched)
            {
                title = MenuText("Glitch Chest", "故障宝箱");
                summary = MenuText("Warps directly to a glitched chamber with a double Beholster boss fight.",
                    "开启后直接传送至隐藏故障层，同时面对双倍眼魔 Boss。");
                return;
            }
            // Synergy chests are recognized only by the normalized object name.
            if (lower.Contains("synergy"))
            {
                title = MenuText("Synergy Chest", "协同宝箱");
                summary = MenuText("High chance to drop an item that synergizes with your current gear.",
                    "有较高概率开出与当前持有装备触发协同的道具。");
                return;
            }
            if (chest.ChestIdentifier == Chest.SpecialChestIdentifier.RAT)
            {
                title = MenuText("Rat Chest", "老鼠宝箱");
                summary = MenuText("Requires 1 Rat Key and guarantees an item from the Resourceful Rat set.",
                    "需要花费 1 把老鼠钥匙开启，固定掉落老鼠专属套装装备。");
                return;
            }
            if (chest.IsLockBroken)
            {
                title = MenuText("Damaged-Lock Chest", "锁已损坏的宝箱");
                summary = MenuText("The lock is broken and keys cannot open it; destroy it for Junk or minor drops.",
                    "锁芯已被破坏，无法再使用钥匙开启；只能破坏获取垃圾或低保掉落。");
                return;
            }
            title = chest.IsLocked ? MenuText("Locked Chest", "上锁的宝箱") : MenuText("Chest", "宝箱");
            summary = chest.IsLocked
                ? MenuText("Costs 1 Key to open, or destroy it for Junk (watch out for Mimics).",
                    "需要消耗 1 把钥匙开启；也可破坏宝箱获取垃圾/低保掉落（注意辨别宝箱怪）。")
                : MenuText("Unlocked — interact to open for a gun or item.", "已解锁，直接交互即可开启获取装备或武器。");
            return;
        }

        // FoyerAlternateGunShrineController is included here but not in the generic shrine
        // fallback below. If classification gives no usable entry, such a shrine goes on to the
        // table and NPC checks only.
        if (mb is AdvancedShrineController || mb is ShrineController || mb is BeholsterShrineController
            || mb is ChallengeShrineController || mb is FoyerAlternateGunShrineController)
        {
            // An empty key, or a key with no table entry, leaves title empty, and the code falls
            // through to the substring scan.
            string wikiKey = ShrineKeyForKind(ShrineRules.Classify(ShrineMarkersOf(mb)));
            if (!string.IsNullOrEmpty(wikiKey))
            {
                FillKnownInteractable(wikiKey, out title, out category, out summary);
                if (!string.IsNullOrEmpty(title)) { return; }
            }
        }

        int t;
        // The first table entry whose key occurs anywhere in the normalized name wins, so the
        // array order settles names that match several keys.
        for (t = 0; t < KnownInteractableInfos.Length; t++)
        {
            if (lower.Contains(KnownInteractableInfos[t].key))
            {
                FillKnownInteractableEntry(KnownInteractableInfos[t], out title, out category, out summary);
                return;
            }
        }

        // The shop branch applies only when mb itself is a talk component or the shop. Other
        // components under a shop parent skip it.
        BaseShopController shop = mb as BaseShopController ?? mb.GetComponentInParent<BaseShopController>();
        if (shop != null && (mb is TalkDoerLite || mb is TalkDoer || mb is BaseShopController))
        {
            string shopNpcId = ResolveShopNpcWikiId(shop);
            // If the shop type maps to no id, or the id is not in the catalog, the catalog name
            // lookup and the generic branches below still get a chance.
            if (!string.IsNullOrEmpty(shopNpcId) && FillNpcWikiById(shopNpcId, out title, out category, out summary))
            {
                return;
            }
        }

        // Uses the raw, unnormalized object name.
        NpcWikiEntry npc = NpcWikiCatalog.FindByRawName(raw);
        if (npc != null)
        {
            FillNpcWikiEntry(npc, out title, out category, out summary);
            return;
        }

        if (mb is AdvancedShrineController || mb is ShrineController || mb is BeholsterShrineController
            || mb is ChallengeShrineController)
        {
            // CleanInteractableName turns the object name into a readable title and falls back to
            // the localized label when nothing is left.
            title = CleanInteractableName(raw, MenuText("Mysterious Shrine", "神秘祭坛"));
            category = MenuText("Shrine", "祭坛");
            summary = MenuText("Interact to pray for this shrine's blessing, sacrifice, or curse effect.",
                "交互可向祭坛祈祷，触发对应的增益、献祭或诅咒效果。");
            return;
        }
        if (mb is TalkDoerLite || mb is TalkDoer)
        {
            // A talk component is often a child of the NPC object, so the parent's name is tried
            // in the catalog before the generic label.
            if (mb.transform != null && mb.transform.parent != null)
            {
                NpcWikiEntry parentNpc = NpcWikiCatalog.FindByRawName(mb.transform.parent.name);
                if (parentNpc != null)
                {
                    FillNpcWikiEntry(parentNpc, out title, out category, out summary);
                    return;
                }
            }
            title = CleanInteractableName(raw, MenuText("Dungeon NPC", "地牢 NPC"));
            // The "NPC" category is the same in both languages.
            category = "NPC";
            summary = MenuText("Interact to speak, trade, or start a quest or special event.",
                "靠近按交互键与其对话，可触发交易、任务或特殊事件。");
        }
    }

    /// <summary>
    /// The beetle merchant flag is checked before the shop type. Types not listed return null,
    /// which the caller treats as no match.
    /// </summary>
    private static string ResolveShopNpcWikiId(BaseShopController shop)
    {
        if (shop == null) { return null; }
        if (shop.IsBeetleMerchant) { return "doug"; }
        switch (shop.baseShopType)
        {
            case BaseShopController.AdditionalShopType.CURSE: return "cursula";
            case BaseShopController.AdditionalShopType.KEY: return "flynt";
            case BaseShopController.AdditionalShopType.GOOP: return "goopton";
            case BaseShopController.AdditionalShopType.TRUCK: return "trorc";
            case BaseShopController.AdditionalShopType.BLANK: return "oldred";
            case BaseShopController.AdditionalShopType.BLACKSMITH: return "blacksmith";
            case BaseShopController.AdditionalShopType.FOYER_META: return "oxcadence";
            case BaseShopController.AdditionalShopType.RESRAT_SHORTCUT: return "resrat";
            case BaseShopController.AdditionalShopType.NONE: return "shopkeep";
            default: return null;
        }
    }

    /// <summary>
    /// Returns false with empty outputs when the id is unknown, which lets callers fall through to
    /// later checks.
    /// </summary>
    private static bool FillNpcWikiById(string id, out string title, out string category, out string summary)
    {
        NpcWikiEntry entry = NpcWikiCatalog.FindById(id);
        if (entry == null)
        {
            title = "";
            category = "";
            summary = "";
            return false;
        }
        FillNpcWikiEntry(entry, out title, out category, out summary);
        return true;
    }

    /// <summary>
    /// English text is used only when the UI is not Chinese and the English field is non-empty.
    /// Otherwise the base field is returned.
    /// </summary>
    private static void FillNpcWikiEntry(NpcWikiEntry entry, out string title, out string category, out string summary)
    {
        bool en = !UiLanguageIsChinese();
        title = en && !string.IsNullOrEmpty(entry.titleEn) ? entry.titleEn : entry.title;
        category = en && !string.IsNullOrEmpty(entry.categoryEn) ? entry.categoryEn : entry.category;
        summary = en && !string.IsNullOrEmpty(entry.summaryEn) ? entry.summaryEn : entry.summary;
    }

    private static void FillKnownInteractableEntry(InteractableInfoEntry entry, out string title, out string category, out string summary)
    {
        bool en = !UiLanguageIsChinese();
        title = en && !string.IsNullOrEmpty(entry.titleEn) ? entry.titleEn : entry.title;
        category = en && !string.IsNullOrEmpty(entry.categoryEn) ? entry.categoryEn : entry.category;
        summary = en && !string.IsNullOrEmpty(entry.summaryEn) ? entry.summaryEn : entry.summary;
    }

    /// <summary>
    /// Exact key match, unlike the substring scan in ResolveInteractableInfo. An unknown key gives
    /// empty strings.
    /// </summary>
    private static void FillKnownInteractable(string key, out string title, out string category, out string summary)
    {
        int i;
        for (i = 0; i < KnownInteractableInfos.Length; i++)
        {
            if (KnownInteractableInfos[i].key == key)
            {
                FillKnownInteractableEntry(KnownInteractableInfos[i], out title, out category, out summary);
                return;
            }
        }
        title = "";
        category = "";
        summary = "";
    }

    /// <summary>
    /// For example "NPC_Old_Man(Clone)" becomes "NPC_Old_Man", then "Old_Man", then "Old Man". A
    /// name that cleans down to nothing returns the fallback.
    /// </summary>
    private static string CleanInteractableName(string raw, string fallback)
    {
        if (string.IsNullOrEmpty(raw)) { return fallback; }
        string cleaned = raw.Replace("(Clone)", "").Replace("NPC_", "")
            .Replace("Shrine_", "").Replace("_", " ").Trim();
        return cleaned.Length > 0 ? cleaned : fallback;
    }

    private static float JamChanceForCurse(int curse, bool boss)
    {
        return JammedRules.ChanceForCurse(curse, boss);
    }

    /// <summary>
    /// Writes static fields shared by every black phantom. It runs once, from InstallJammedHooks,
    /// after the patches are installed.
    /// </summary>
    private void ApplyJammedGlobalRules()
    {
        BlackPhantomProperties.GlobalPercentIncrease = 2.5f;
        BlackPhantomProperties.GlobalFlatIncrease = 10f;
        BlackPhantomProperties.GlobalBossPercentIncrease = 0.2f;
        BlackPhantomProperties.GlobalBossFlatIncrease = 100f;
        jammedRulesApplied = true;
    }

    /// <summary>
    /// Per-actor overrides. They are set before BecomeBlackPhantom in JammedDecide, again in the
    /// become postfix, and on every actor during snapshot broadcasts, so later changes to these
    /// fields are overwritten.
    /// </summary>
    private void ApplyJammedRulesToActor(AIActor actor)
    {
        if (actor == null) { return; }
        actor.BlackPhantomProperties.MaxTotalHealth = 175f;
        actor.BlackPhantomProperties.CooldownMultiplier = 2f / 3f;
        actor.BlackPhantomProperties.MovementSpeedMultiplier = 1.5f;
    }

    /// <summary>
    /// One prefix replaces the game's phantom check, and two postfixes observe every become and
    /// unbecome, including ones not started by JammedDecide.
    /// </summary>
    private void InstallJammedHooks(Harmony harmony)
    {
        InstallTrace("---- jammed install begin pid=" + Process.GetCurrentProcess().Id);
        InstallPatch(harmony, "AIActor.CheckForBlackPhantomness", typeof(AIActor),
            "CheckForBlackPhantomness", "JammedDecisionPrefix", null);
        InstallPatch(harmony, "AIActor.BecomeBlackPhantom", typeof(AIActor),
            "BecomeBlackPhantom", null, "JammedBecomePostfix");
        InstallPatch(harmony, "AIActor.UnbecomeBlackPhantom", typeof(AIActor),
            "UnbecomeBlackPhantom", null, "JammedUnbecomePostfix");
        ApplyJammedGlobalRules();
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original. JammedDecide returns true when it
    /// has handled the actor, so the result is negated. With no plugin instance or on an exception,
    /// the game's own check runs.
    /// </summary>
    public static bool JammedDecisionPrefix(AIActor __instance)
    {
        EtgMultiplayerPlugin owner = Instance;
        if (owner == null || __instance == null) { return true; }
        try
        {
            return !owner.JammedDecide(__instance);
        }
        catch (Exception ex)
        {
            owner.LogBoth("jammed decision failed: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Forwards to NoteJammedBecame; errors are logged and swallowed so the game call is not
    /// disrupted.
    /// </summary>
    public static void JammedBecomePostfix(AIActor __instance)
    {
        EtgMultiplayerPlugin owner = Instance;
        if (owner == null || __instance == null) { return; }
        try { owner.NoteJammedBecame(__instance, true); }
        catch (Exception ex) { owner.LogBoth("jammed become note failed: " + ex.Message); }
    }

    public static void JammedUnbecomePostfix(AIActor __instance)
    {
        EtgMultiplayerPlugin owner = Instance;
        if (owner == null || __instance == null) { return; }
        try { owner.NoteJammedBecame(__instance, false); }
        catch (Exception ex) { owner.LogBoth("jammed unbecome note failed: " + ex.Message); }
    }

    /// <summary>
    /// Returning true means the game's check is skipped. Outside a session, or when neither hosting
    /// nor a client, it returns false so the game decides. Clients always suppress the check and
    /// wait for host packets.
    /// </summary>
    private bool JammedDecide(AIActor actor)
    {
        if (!sessionStarted || (!hosting && !IsClient)) { return false; }
        if (IsClient)
        {
            jammedClientSuppressed++;
            return true;
        }
        HealthHaver hh = actor.healthHaver;
        int id = EnemyIdForActor(actor);
        // Companions and enemies that are not normal return true, so the original check is skipped
        // and they are never jammed by this path.
        bool running = actor.CompanionOwner != null || !actor.IsNormalEnemy;
        if (running) { return true; }
        if (actor.PreventBlackPhantom)
        {
            jammedPrevented++;
            JammedDiag(id, 0, -1f, false);
            return true;
        }
        bool boss = hh != null && hh.IsBoss;
        bool forced = actor.ForceBlackPhantom;
        // Cached mean curse; the chance comes from JammedRules using this mean and the boss flag.
        int curse = JammedMeanCurse();
        float chance = JamChanceForCurse(curse, boss);
        float roll = -1f;
        bool jammed;
        // Forced actors are jammed without a roll, so roll stays -1 in logs and packets. A missing
        // ParentRoom is only counted and logged and does not change the outcome.
        if (forced)
        {
            jammedForced++;
            if (actor.ParentRoom == null)
            {
                jammedForcedFallbacks++;
                if (jammedLogged < 24)
                {
                    jammedLogged++;
                    LogBoth("JAMMED-FORCED-FALLBACK: no room layout for key=" + id
                        + " --> treated as forced");
                }
            }
            jammed = true;
        }
        else
        {
            // Jammed when the roll is strictly below the chance. For example, chance 0.1 with roll
            // 0.05 jams, and roll 0.1 does not.
            roll = UnityEngine.Random.value;
            jammed = roll < chance;
        }
        // Counts forced actors as well as rolled ones.
        jammedRolls++;
        if (boss)
        {
            jammedBossRolls++;
            NoteJammedBossRoomRoll(actor);
        }
        if (jammed)
        {
            // The context must be stored before BecomeBlackPhantom, because the become postfix
            // runs inside that call and looks it up by instance id to read the pre-jam max health.
            // If the call throws, the entry is removed so it cannot be picked up later.
            float before = hh != null ? hh.GetMaxHealth() : 0f;
            JammedDecisionContext ctx = new JammedDecisionContext();
            ctx.curseMean = curse;
            ctx.roll = roll;
            ctx.forced = forced;
            ctx.healthBefore = before;
            ctx.at = Time.unscaledTime;
            // Without a game object the sentinel key is used and no context is stored. The postfix
            // then estimates health instead.
            int instanceId = actor.gameObject != null ? actor.gameObject.GetInstanceID() : JammedNoInstanceKey;
            if (instanceId != JammedNoInstanceKey)
            {
                jammedDecisions[instanceId] = ctx;
            }
            ApplyJammedRulesToActor(actor);
            try { actor.BecomeBlackPhantom(); }
            catch (Exception ex)
            {
                jammedStatFailures++;
                if (instanceId != JammedNoInstanceKey) { jammedDecisions.Remove(instanceId); }
                LogBoth("jammed become failed for key=" + id + ": " + ex.Message);
            }
        }
        // Spawn counters are bumped even when BecomeBlackPhantom threw above.
        if (boss && jammed) { jammedBossSpawns++; }
        if (jammed) { jammedSpawns++; }
        JammedDiag(id, curse, roll, jammed);
        return true;
    }

    /// <summary>
    /// Counts boss rolls per room name. A second or later roll in a room with the same name adds to
    /// jammedTwinPairedRolls. Errors from GetRoomName are swallowed, and unnamed rooms are not
    /// counted.
    /// </summary>
    private void NoteJammedBossRoomRoll(AIActor actor)
    {
        Dungeonator.RoomHandler room = actor.ParentRoom;
        string name = null;
        try { if (room != null) name = room.GetRoomName(); } catch (Exception) { }
        if (string.IsNullOrEmpty(name)) { return; }
        int rolls;
        jammedBossRollsByRoom.TryGetValue(name, out rolls);
        jammedBossRollsByRoom[name] = rolls + 1;
        if (rolls > 0) { jammedTwinPairedRolls++; }
    }

    private void JammedDiag(int id, int curseMean, float roll, bool jammed)
    {
        // Roll is printed with up to four decimals and is -1 for forced or prevented actors.
        LogBoth("JAMMED: key=" + id + " slot=" + mySlot
            + " curseMean=" + curseMean.ToString(CultureInfo.InvariantCulture)
            + " roll=" + roll.ToString("0.####", CultureInfo.InvariantCulture)
            + " jammed=" + (jammed ? 1 : 0));
    }

    /// <summary>
    /// Recomputes the average only when curseRevision has moved since the last call; otherwise it
    /// counts a cache hit and reuses the stored value.
    /// </summary>
    private int JammedMeanCurse()
    {
        if (jammedMeanCurseRevision != curseRevision)
        {
            jammedMeanCurseRevision = curseRevision;
            jammedMeanCurse = AverageCurse();
        }
        else
        {
            jammedMeanCacheHits++;
        }
        return jammedMeanCurse;
    }

    /// <summary>
    /// Host only; runs for both become (jammed true) and unbecome (false). Actors without a
    /// registered enemy id (negative) are counted and get no packet.
    /// </summary>
    private void NoteJammedBecame(AIActor actor, bool jammed)
    {
        if (IsClient) { return; }
        if (!sessionStarted) { return; }
        int id = EnemyIdForActor(actor);
        if (id < 0)
        {
            jammedUnregistered++;
            return;
        }
        ApplyJammedRulesToActor(actor);
        JammedProbe("become", actor);
        HealthHaver hh = actor.healthHaver;
        JammedDecisionContext ctx = null;
        int instanceId = actor.gameObject != null ? actor.gameObject.GetInstanceID() : JammedNoInstanceKey;
        // The stored context is used once and removed, so a later unbecome or re-become for the
        // same instance has no context.
        if (instanceId != JammedNoInstanceKey && jammedDecisions.TryGetValue(instanceId, out ctx))
        {
            jammedDecisions.Remove(instanceId);
        }
        bool boss = hh != null && hh.IsBoss;
        float curseMean = ctx != null ? ctx.curseMean : -1f;
        float roll = ctx != null ? ctx.roll : -1f;
        bool forced = ctx != null ? ctx.forced : actor.ForceBlackPhantom;
        float before = ctx != null ? ctx.healthBefore : 0f;
        float after = hh != null ? hh.GetMaxHealth() : 0f;
        // With no context for a non-boss, the pre-jam health is estimated by solving after = 3.5 ×
        // before + 10. For example, after 45 gives before 10, and the Max keeps it at 0 or above.
        // Bosses without context keep before at 0.
        if (ctx == null && after > 0f && !boss)
        {
            before = Mathf.Max(0f, (after - 10f) / 3.5f);
        }
        // The formula check needs the real pre-jam health, so it runs only for jammed actors that
        // went through JammedDecide.
        if (jammed && ctx != null)
        {
            CheckJammedHealthFormula(actor, boss, before, after);
        }
        if (jammed) { jammedStatApplications++; }
        PublishJammedAssign(id, jammed, boss, forced, curseMean, roll, before, after);
    }

    private void CheckJammedHealthFormula(AIActor actor, bool boss,
        float before, float after)
    {
        // Skips the check when either health is not positive, or when the actor has nonzero bonus
        // health, because the expected value is computed without those bonuses. A gap over 0.05
        // counts as a mismatch.
        if (before <= 0f || after <= 0f) { return; }
        BlackPhantomProperties props = actor != null ? actor.BlackPhantomProperties : null;
        if (props != null)
        {
            float bonusPercent = props.BonusHealthPercentIncrease;
            float bonusFlat = props.BonusHealthFlatIncrease;
            if (!Mathf.Approximately(bonusPercent, 0f) || !Mathf.Approximately(bonusFlat, 0f))
            {
                return;
            }
        }
        float expected = JammedRules.ExpectedHealthAfter(boss, before,
            AIActor.BaseLevelHealthModifier);
        jammedHealthFormulaChecks++;
        if (Mathf.Abs(expected - after) > 0.05f)
        {
            jammedHealthFormulaMismatches++;
        }
    }

    private void PublishJammedAssign(int id, bool jammed, bool boss, bool forced,
        float curseMean, float roll, float healthBefore, float healthAfter)
    {
        // Each publish raises a revision shared by all enemies; clients drop assigns older than
        // the one they hold for that enemy.
        jammedAssignRevision++;
        // The floor counter is clamped to 0 or more before the ushort cast.
        byte[] packet = BuildJammedAssignPacket(jammedRunEpoch, jammedAssignRevision,
            (ushort)Mathf.Max(0, hostFloorCounter), id, jammed, boss, forced,
            curseMean, roll, healthBefore, healthAfter);
        if (BroadcastWorldPacket(packet)) { jammedAssignSends++; }
        else { jammedAssignSkips++; }
        // The resend queue holds at most 32 entries, and the oldest are dropped first.
        while (jammedResends.Count >= 32) { jammedResends.RemoveAt(0); }
        // Each packet is queued whether or not the first send succeeded. It becomes due 0.5 s
        // later and can be resent up to 3 more times.
        PendingJammedResend resend = new PendingJammedResend();
        resend.packet = packet;
        resend.at = Time.unscaledTime + 0.5f;
        resend.remaining = 3;
        jammedResends.Add(resend);
    }

    private static byte[] BuildJammedAssignPacket(byte epoch, uint revision, ushort floor,
        int id, bool jammed, bool boss, bool forced, float curseMean, float roll,
        float healthBefore, float healthAfter)
    {
        return JammedRules.BuildAssignPacket(epoch, revision, floor, id, jammed, boss,
            forced, curseMean, roll, healthBefore, healthAfter);
    }

    /// <summary>
    /// Host only. Rebuilds the scratch lists with the ids and flags of tracked enemies that are
    /// currently black phantoms: bit 1 jammed (always set), 2 boss, 4 forced. It also reapplies the
    /// per-actor rules to every tracked actor, jammed or not.
    /// </summary>
    private void BroadcastJammedSnapshot()
    {
        if (IsClient) { return; }
        jammedHostScratchIds.Clear();
        jammedHostScratchFlags.Clear();
        foreach (KeyValuePair<int, EnemyState> kv in enemyStates)
        {
            EnemyState state = kv.Value;
            AIActor actor = state != null ? state.actor : null;
            if (actor == null) { continue; }
            ApplyJammedRulesToActor(actor);
            if (!actor.IsBlackPhantom) { continue; }
            byte flags = 1;
            if (actor.healthHaver != null && actor.healthHaver.IsBoss) { flags |= 2; }
            if (actor.ForceBlackPhantom) { flags |= 4; }
            jammedHostScratchIds.Add(kv.Key);
            jammedHostScratchFlags.Add(flags);
        }
        int total = jammedHostScratchIds.Count;
        // Sends 48 ids per chunk. With none jammed, one empty chunk still goes out so clients can
        // clear their state. For example, 100 jammed gives (100+47)/48 = 3 chunks, and 500 gives
        // 11, capped to 8, so the first 384 are sent.
        int chunkCount = total <= 0
            ? 1
            : (total + 48 - 1) / 48;
        if (chunkCount > 8)
        {
            jammedStateOverflows++;
            chunkCount = 8;
            if (jammedLogged < 32)
            {
                jammedLogged++;
                LogBoth("jammed snapshot overflow: " + total + " jammed, sending first "
                    + chunkCount * 48);
            }
        }
        // All chunks of one snapshot share this revision, which clients use to assemble them.
        jammedSnapshotRevision++;
        int chunk;
        for (chunk = 0; chunk < chunkCount; chunk++)
        {
            int start = chunk * 48;
            // For example, with 100 ids the third chunk starts at 96 and carries 4.
            int count = Mathf.Min(48, Mathf.Max(0, total - start));
            byte[] packet = BuildJammedStatePacket(chunk, chunkCount, start, count);
            if (BroadcastWorldPacket(packet)) { jammedStateSends++; }
            else { jammedStateSkips++; }
        }
    }

    /// <summary>
    /// Reads the host scratch lists, so it must be called after BroadcastJammedSnapshot fills them
    /// in the same pass.
    /// </summary>
    private byte[] BuildJammedStatePacket(int chunk, int chunkCount, int start, int count)
    {
        return BuildJammedStatePacket(jammedRunEpoch, jammedSnapshotRevision,
            jammedHostScratchIds, jammedHostScratchFlags,
            chunk, chunkCount, start, count);
    }

    private static byte[] BuildJammedStatePacket(byte epoch, uint revision,
        List<int> ids, List<byte> flagsList, int chunk, int chunkCount, int start, int count)
    {
        return JammedRules.BuildStatePacket(epoch, revision, ids, flagsList,
            chunk, chunkCount, start, count);
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip entries. A due entry with no sends left is removed
    /// then. A failed broadcast reschedules it without using a send, and each changed entry is
    /// written back into the list.
    /// </summary>
    private void DrainJammedResends()
    {
        if (jammedResends.Count <= 0) { return; }
        float now = Time.unscaledTime;
        int i;
        for (i = jammedResends.Count - 1; i >= 0; i--)
        {
            PendingJammedResend resend = jammedResends[i];
            if (now < resend.at) { continue; }
            if (resend.remaining <= 0 || resend.packet == null)
            {
                jammedResends.RemoveAt(i);
                continue;
            }
            resend.at = now + 0.5f;
            if (!BroadcastWorldPacket(resend.packet))
            {
                jammedResends[i] = resend;
                continue;
            }
            jammedAssignResends++;
            resend.remaining--;
            jammedResends[i] = resend;
        }
    }

    /// <summary>
    /// Client only. The packet must be exactly 32 bytes, carry the current wire revision and have a
    /// nonzero epoch that is not the one marked stale.
    /// </summary>
    private void HandleJammedAssign(byte[] data)
    {
        if (!IsClient) { return; }
        if (data == null || data.Length != 32) { return; }
        if (data[7] != WireRevision) { return; }
        byte epoch = data[5];
        if (epoch == 0) { return; }
        if (jammedStaleEpochValid && epoch == jammedStaleEpoch) { return; }
        // Epochs are compared by signed 8-bit difference so wraparound works. With adopted 250,
        // incoming 3 gives (sbyte)(-247) = 9, which counts as newer; incoming 249 gives -1 and is
        // dropped.
        if (jammedAdoptedEpoch != 0 && epoch != jammedAdoptedEpoch
            && unchecked((sbyte)(epoch - jammedAdoptedEpoch)) < 0)
        {
            jammedEpochDrops++;
            return;
        }
        // A newer host epoch discards all mirrors before it is adopted.
        if (jammedAdoptedEpoch != 0 && epoch != jammedAdoptedEpoch)
        {
            jammedAdoptedEpoch = 0;
            ClearJammedMirrors("host epoch changed");
        }
        jammedStaleEpochValid = false;
        jammedAdoptedEpoch = epoch;
        jammedAssignReceived++;
        // Assign layout: [5] epoch, [6] flags, [7] must equal WireRevision, [8..9] enemy
        // id as 16 bits, [10..13] revision, then four floats at 16, 20, 24 and 28. Health after
        // comes before health before.
        int id = (int)BitConverter.ToUInt16(data, 8);
        byte flags = data[6];
        uint revision = BitConverter.ToUInt32(data, 10);
        JammedMirror mirror = EnsureJammedMirror(id);
        // Older revisions for the same enemy are ignored. A zero revision on either side skips the
        // test.
        if (mirror.revision != 0u && revision != 0u && revision < mirror.revision)
        {
            return;
        }
        mirror.jammed = (flags & 1) != 0;
        mirror.boss = (flags & 2) != 0;
        mirror.forced = (flags & 4) != 0;
        mirror.revision = revision;
        mirror.curseMean = BitConverter.ToSingle(data, 16);
        mirror.roll = BitConverter.ToSingle(data, 20);
        mirror.healthAfter = BitConverter.ToSingle(data, 24);
        mirror.healthBefore = BitConverter.ToSingle(data, 28);
        mirror.storedAt = Time.unscaledTime;
        ApplyJammedMirror(id, mirror);
    }

    /// <summary>
    /// State chunk: a 14-byte header with the id count at [6], revision at [8..11], chunk index at
    /// [12] and chunk count at [13], then 4 bytes per id of which the first two are read. For
    /// example, 48 ids must make 14 + 192 = 206 bytes.
    /// </summary>
    private void HandleJammedState(byte[] data)
    {
        if (!IsClient) { return; }
        if (data == null || data.Length < 14) { return; }
        if (data[7] != WireRevision) { return; }
        byte epoch = data[5];
        if (epoch == 0) { return; }
        if (jammedStaleEpochValid && epoch == jammedStaleEpoch) { return; }
        int ids = data[6];
        int chunk = data[12];
        int chunkCount = data[13];
        if (ids > 48 || chunkCount <= 0
            || chunkCount > 8 || chunk >= chunkCount) { return; }
        if (data.Length != 14 + ids * 4) { return; }
        if (jammedAdoptedEpoch != 0 && epoch != jammedAdoptedEpoch
            && unchecked((sbyte)(epoch - jammedAdoptedEpoch)) < 0)
        {
            jammedEpochDrops++;
            return;
        }
        if (jammedAdoptedEpoch != 0 && epoch != jammedAdoptedEpoch)
        {
            jammedAdoptedEpoch = 0;
            ClearJammedMirrors("host epoch changed");
        }
        jammedStaleEpochValid = false;
        jammedAdoptedEpoch = epoch;
        jammedStateReceived++;
        uint revision = BitConverter.ToUInt32(data, 8);
        // Any revision other than the one being assembled restarts assembly and drops chunks
        // already gathered.
        if (revision != jammedSnapshotRevision)
        {
            jammedSnapshotRevision = revision;
            jammedSnapshotChunks = chunkCount;
            jammedSnapshotSeen = 0;
            jammedSnapshotIds.Clear();
            jammedSnapshotSet.Clear();
        }
        // A chunk whose count disagrees with the revision being assembled is ignored.
        if (chunkCount != jammedSnapshotChunks) { return; }
        // One bit per chunk, with index below 8 as checked above; a chunk already seen is ignored
        // so ids are not merged twice.
        int mask = 1 << chunk;
        if ((jammedSnapshotSeen & mask) != 0) { return; }
        jammedSnapshotSeen |= mask;
        int k;
        for (k = 0; k < ids; k++)
        {
            int offset = 14 + k * 4;
            int id = (int)BitConverter.ToUInt16(data, offset);
            if (jammedSnapshotSet.Add(id)) { jammedSnapshotIds.Add(id); }
        }
        // Mask of every expected chunk. For example, 3 chunks give 7, so the set is applied only
        // once bits 0–2 are all set.
        int all = jammedSnapshotChunks >= 8 ? 255 : (1 << jammedSnapshotChunks) - 1;
        if ((jammedSnapshotSeen & all) != all) { return; }
        // complete and atomic: only a full revision may replace local truth
        ApplyJammedSnapshotSet();
    }

    /// <summary>
    /// Marks every listed id jammed, then clears every jammed mirror missing from the set. Ids to
    /// clear are collected in a scratch list first so no mirror is changed while the dictionary is
    /// being enumerated. Mirror revisions are left unchanged.
    /// </summary>
    private void ApplyJammedSnapshotSet()
    {
        jammedStateApplies++;
        for (int i = 0; i < jammedSnapshotIds.Count; i++)
        {
            int id = jammedSnapshotIds[i];
            JammedMirror mirror = EnsureJammedMirror(id);
            mirror.jammed = true;
            mirror.storedAt = Time.unscaledTime;
            ApplyJammedMirror(id, mirror);
        }
        jammedClientScratchIds.Clear();
        foreach (KeyValuePair<int, JammedMirror> kv in jammedMirrors)
        {
            if (kv.Value.jammed && !jammedSnapshotSet.Contains(kv.Key))
            {
                jammedClientScratchIds.Add(kv.Key);
            }
        }
        for (int i = 0; i < jammedClientScratchIds.Count; i++)
        {
            int id = jammedClientScratchIds[i];
            JammedMirror mirror = jammedMirrors[id];
            mirror.jammed = false; // absence in a complete revision supersedes assigns
            mirror.storedAt = Time.unscaledTime;
            ApplyJammedMirror(id, mirror);
        }
    }

    /// <summary>
    /// Returns the existing mirror or adds a new default one. A new mirror's revision of 0 means
    /// its first assign is always accepted.
    /// </summary>
    private JammedMirror EnsureJammedMirror(int id)
    {
        JammedMirror mirror;
        if (jammedMirrors.TryGetValue(id, out mirror)) { return mirror; }
        mirror = new JammedMirror();
        jammedMirrors[id] = mirror;
        return mirror;
    }
}
}
