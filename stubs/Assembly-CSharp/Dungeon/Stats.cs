// Stand-in for the game's assembly (Assembly-CSharp): meta-progression (flags, tracked stats, the stats manager, save slots).
// Plain state holders; no game logic.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GungeonFlags
{
    NONE = 0,
    TUTORIAL_COMPLETED,
    PLAYER_GUNGEON_COMPLETED,
    GUNSLINGER_UNLOCKED,
    BOSS_DRAGUN,
    BOSSKILLED_TIMECUBE,
    CHARACTER_ROBOT_BLOODY_UNLOCK,
    DISCOVERED_ROBOT_ARM_PIECE,
    METAGAME_ACCEPTED_ROBOT,
    METAGAME_REJECTED_ROBOT,
    META_ENABLE_TWO_COST_RAINBOW,
    META_SHOPPED,
    ENCOUNTERED_BEETLE_MERCHANT,
    ITEMSPECIFIC_ANY_BEETLE_MERCHANT_HIDING,
    ITEMSPECIFIC_MET_ANY_BEETLE_MERCHANT,
    ITEMSPECIFIC_ETG_TELEPORTER_VISITED_INTERIOR,
    ITEMSPECIFIC_GOOD_MIMIC,
    ITEMSPECIFIC_MANFREDS_COVENANT,
    ITEMSPECIFIC_MR_ACCOSIATING_CARD,
    ITEMSPECIFIC_PYTHON_CHAR_COST_DOWN,
    ITEMSPECIFIC_PYTHON_DOUBLED_STARTING_GUNS,
    ITEMSPECIFIC_PYTHON_ROBO_COST_DOWN,
    PEDESTAL_MIMIC_UNLOCK_FLAG,
    RAT_RAT_KEY_GIVEN_TO_RAT,
    SHORTCUTSECRET_GUIDE_COSTUME,
    ACHIEVEMENT_DAT_UPDATE,
    ACHIEVEMENT_NOBOSSDAMAGE_CASTLE,
    ACHIEVEMENT_NOBOSSDAMAGE_FORGE,
    ACHIEVEMENT_NOBOSSDAMAGE_GUNGEON,
    ACHIEVEMENT_NOBOSSDAMAGE_HOLLOW,
    ACHIEVEMENT_NOBOSSDAMAGE_MINES,
    GUNGEON_NPC_JAIL_CELLS_ONE_OPEN,
    GUNGEON_NPC_JAIL_CELLS_TWO_OPEN,
    GUNGEON_NPC_JAIL_EMPTY_CELL_OPEN_ONE,
    GUNGEON_NPC_JAIL_EMPTY_CELL_OPEN_TWO,
    GUNGEON_NPC_JAIL_EMPTY_CELL_OPEN_THREE,
    GUNGEON_NPC_JAIL_OPENER_1,
    GUNGEON_NPC_JAIL_OPENER_2,
    GUNGEON_NPC_JAIL_OPENER_3,
    GUNGEON_NPC_JAIL_SPIKE_TRAPS_OFF,
}

public enum CharacterSpecificGungeonFlags { NONE = 0, KILLED_PAST, IS_MERCHANT_HELL_UNLOCKED, USED_ALTERNATE_COSTUME }

public enum TrackedStats
{
    ENEMIES_KILLED,
    NUMBER_DEATHS,
    KEYS_BOUGHT,
    MASTERY_TOKENS_RECEIVED,
    META_PAST_KILLS,
    TIMES_KILLED_PAST,
    TIMES_KILLED_BLOBULON,
    ABYSS_ORB_TELEPORT_TRAPS,
    ENEMIES_KILLED_ANTIARMOR,
    ENEMIES_KILLED_ANTIKNIGHT,
    ENEMIES_KILLED_ANTILICH,
    ENEMIES_KILLED_ANTIMAZE,
}

public enum TrackedMaximums { MOST_MONEY, HIGHEST_FLOOR }

public enum PlayableCharacters { Pilot, Convict, Robot, Ninja, Cosmonaut, Soldier, Guide, CoopCultist, Bullet, Eevee, Gunslinger }

public enum Achievement { NONE = 0, HARDCODED_RELOAD, EARN_CRAG }

public class GameStats
{
    public Dictionary<TrackedStats, float> stats = new Dictionary<TrackedStats, float>();
    public Dictionary<TrackedMaximums, float> maxima = new Dictionary<TrackedMaximums, float>();
    public HashSet<CharacterSpecificGungeonFlags> m_flags = new HashSet<CharacterSpecificGungeonFlags>();

    public float GetStatValue(TrackedStats stat)
    {
        float v;
        return stats.TryGetValue(stat, out v) ? v : 0f;
    }

    public float GetMaximumValue(TrackedMaximums max)
    {
        float v;
        return maxima.TryGetValue(max, out v) ? v : 0f;
    }

    public void SetStat(TrackedStats stat, float value) { stats[stat] = value; }

    public void SetMax(TrackedMaximums max, float value)
    {
        if (value > GetMaximumValue(max)) maxima[max] = value;
    }

    public void AddStats(GameStats other)
    {
        foreach (var kv in other.stats) IncrementStat(kv.Key, kv.Value);
        foreach (var kv in other.maxima) SetMax(kv.Key, kv.Value);
    }

    public void IncrementStat(TrackedStats stat, float delta) { stats[stat] = GetStatValue(stat) + delta; }

    public bool GetFlag(CharacterSpecificGungeonFlags flag) { return m_flags.Contains(flag); }

    public void SetFlag(CharacterSpecificGungeonFlags flag, bool value)
    {
        if (value) m_flags.Add(flag); else m_flags.Remove(flag);
    }
}

public class GameStatsManager
{
    private static GameStatsManager m_instance;
    public static GameStatsManager Instance
    {
        get
        {
            if (m_instance == null) m_instance = new GameStatsManager();
            return m_instance;
        }
    }
    public static bool HasInstance { get { return m_instance != null; } }

    public HashSet<GungeonFlags> m_flags = new HashSet<GungeonFlags>();
    public Dictionary<PlayableCharacters, GameStats> m_characterStats = new Dictionary<PlayableCharacters, GameStats>();
    private GameStats m_sessionStats = new GameStats();
    private GameStats m_savedSessionStats;
    private HashSet<int> m_sessionSynergies = new HashSet<int>();
    public PlayableCharacters m_sessionCharacter;
    public bool isTurboMode;
    public bool rainbowRunToggled;
    public float AccumulatedBeetleMerchantChance;
    public int CurrentRobotArmFloor = -1;

    public float AccumulatedUsedBeetleMerchantChance;
    public int CurrentResRatShopSeed = -1;
    public float NewPlayerEnemyCullFactor;
    public int NumberRunsValidCellWithoutSpawn;
    public bool isChump;
    public MonsterHuntProgress huntProgress = new MonsterHuntProgress();

    public bool IsRainbowRun { get { return rainbowRunToggled; } }
    public bool IsInSession { get { return m_sessionStats != null; } }

    public bool AnyPastBeaten()
    {
        foreach (GameStats s in m_characterStats.Values) if (s.GetFlag(CharacterSpecificGungeonFlags.KILLED_PAST)) return true;
        return false;
    }

    public void SetNextFlag(params GungeonFlags[] flagList)
    {
        for (int i = 0; i < flagList.Length; i++)
            if (!GetFlag(flagList[i])) { SetFlag(flagList[i], true); return; }
    }

    /// <summary>
    /// In this stub every encounter and room query gives 0 and the increment and flow calls do
    /// nothing, whatever the argument. The game's manager keeps and returns real encounter counts,
    /// so code here always sees things as never met.
    /// </summary>
    public int QueryEncounterableDifferentiator(EncounterTrackable et) { return 0; }

    public void SingleIncrementDifferentiator(EncounterTrackable et) { }

    public int QueryEncounterable(string encounterGuid) { return 0; }
    public int QueryEncounterable(EncounterDatabaseEntry et) { return 0; }
    public int QueryEncounterable(EncounterTrackable et) { return 0; }
    public int QueryRoomEncountered(string GUID) { return 0; }
    public int QueryRoomEncountered(PrototypeDungeonRoom prototype) { return 0; }
    /// <summary>
    /// Always 0 in this stub, even when AnyPastBeaten finds a KILLED_PAST flag. The game's count
    /// reflects the pasts actually beaten.
    /// </summary>
    public int GetNumberPastsBeaten() { return 0; }
    public void EncounterFlow(string flowName) { }

    /// <summary>
    /// Load always returns true here without reading anything, whereas the game's Load reads the
    /// saved stats and flags from disk.
    /// </summary>
    public static bool Load() { return true; }

    /// <summary>
    /// Save likewise writes nothing and always reports success, unlike the game's, which writes
    /// these stats out.
    /// </summary>
    public static bool Save() { return true; }

    private GameStats CurrentCharacterStats
    {
        get
        {
            GameStats s;
            if (!m_characterStats.TryGetValue(m_sessionCharacter, out s))
            {
                s = new GameStats();
                m_characterStats[m_sessionCharacter] = s;
            }
            return s;
        }
    }

    public bool GetFlag(GungeonFlags flag) { return flag == GungeonFlags.NONE || m_flags.Contains(flag); }

    public void SetFlag(GungeonFlags flag, bool value)
    {
        if (flag == GungeonFlags.NONE) return;
        if (value) m_flags.Add(flag); else m_flags.Remove(flag);
    }

    public bool GetCharacterSpecificFlag(CharacterSpecificGungeonFlags flag) { return CurrentCharacterStats.GetFlag(flag); }

    public void SetCharacterSpecificFlag(CharacterSpecificGungeonFlags flag, bool value) { CurrentCharacterStats.SetFlag(flag, value); }

    public void SetCharacterSpecificFlag(PlayableCharacters character, CharacterSpecificGungeonFlags flag, bool value)
    {
        GameStats s;
        if (!m_characterStats.TryGetValue(character, out s)) { s = new GameStats(); m_characterStats[character] = s; }
        s.SetFlag(flag, value);
    }

    public void RegisterStatChange(TrackedStats stat, float value)
    {
        m_sessionStats.IncrementStat(stat, value);
    }

    public float GetPlayerStatValue(TrackedStats stat)
    {
        float total = m_sessionStats.GetStatValue(stat);
        foreach (GameStats s in m_characterStats.Values) total += s.GetStatValue(stat);
        return total;
    }

    public float GetPlayerMaximum(TrackedMaximums stat)
    {
        float best = m_sessionStats.GetMaximumValue(stat);
        foreach (GameStats s in m_characterStats.Values) best = Mathf.Max(best, s.GetMaximumValue(stat));
        return best;
    }
}

public static class SaveManager
{
    public enum SaveSlot { A, B, C, D }

    public static SaveSlot CurrentSaveSlot;
}
