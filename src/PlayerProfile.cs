/*
 * Holds the player's entire saved state as one serializable object of plain fields and lists with
 * starting defaults, plus helpers for the companion roster and for beast lookup. The roster lives
 * in companionUids, capped at MaxCompanions, and the single companionUid field is kept equal to
 * its first entry. NormalizeCompanions reconciles the two fields and drops entries that no longer
 * name an owned beast. Each companion reader runs it first, so reading can rewrite the stored
 * lists. Beasts are found by uid through a linear scan of beasts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    [System.Serializable]
    public class PlayerProfile
    {
        public int version = 1;
        public int credits = 700;
        public int fragments;
        /// <summary>
        /// Progression.CanEvolve requires at least AwakenAncientCores here and at least one
        /// resonantCores, and it checks credits and fragments against the attempt cost.
        /// </summary>
        public int ancientCores;
        public int resonantCores;
        public List<string> tutorialsSeen = new List<string>();
        public bool tutorialsOff;
        public string awakenUid = "";
        public int awakenRoute;
        public string activeBeastUid = "";
        public List<BeastData> beasts = new List<BeastData>();
        /// <summary>
        /// Starts with w_pulse_1, the same part BeastStats.Compute uses when a weapon id is not
        /// found.
        /// </summary>
        public List<string> ownedParts = new List<string> { "w_pulse_1" };
        public List<string> ownedArmors = new List<string> { "std" };
        public int kills;
        public int storyStep;
        public bool storyStarted;
        public MissionState story = new MissionState();
        public bool bountyActive;
        public MissionState bounty = new MissionState();
        public int bountiesDone;
        public int scrap;
        public List<ForgedWeapon> forged = new List<ForgedWeapon>();
        public int forgeRolls;
        public int forgePity;
        public int forgeRandomCount;
        public int[] forgeGuaranteedCount;
        /// <summary>
        /// Holds one entry per purchase, with duplicates allowed. Progression.BuyPrice counts the
        /// matching ids for the per-species factor and uses the list length for the overall factor.
        /// </summary>
        public List<string> boughtSpecies = new List<string>();
        public int cmdLevel = 1;
        public float cmdXp;
        /// <summary>
        /// Progression compares this with Commander.Spec.Domador, which scales awaken attempt costs
        /// by 0.7.
        /// </summary>
        public int spec;
        public long specChangedTicks;
        public bool specFreeChange;
        public List<TalentRank> cmdNodes = new List<TalentRank>();
        public int[] cmdPick = { -1, -1, -1 };
        public int moldDay;
        public int moldUses;
        public int encargoWeek;
        public bool forgeCore;
        public int forgeCores;
        public int forgeLegPity;
        public int freeRepairDay;
        public int alphaTameWeek;
        public float ranchCredits;
        public int filonDay;
        public int presaDay;
        public int expLegendWeek;
        public int arenaBest;
        public int arenaRuns;
        /// <summary>
        /// Mirrors the first roster entry, or is empty. When the roster is empty, normalization
        /// uses it to seed the list.
        /// </summary>
        public string companionUid = "";
        public int companionMode;
        public int tamedCount;
        public int tameFails;
        /// <summary>Hasta 4 compañeras activas.</summary>
        public List<string> companionUids = new List<string>();
        public const int MaxCompanions = 4;
        public void NormalizeCompanions()
        {
            // Guards the list before any access, so the checks below never see null.
            if (companionUids == null) companionUids = new List<string>();
            // Seeds the roster from the single field only when the list is empty.
            if (companionUids.Count == 0 && !string.IsNullOrEmpty(companionUid))
                companionUids.Add(companionUid);
            // Walks backwards so RemoveAt never skips an element. IndexOf returns the first
            // occurrence, so later duplicates go: [a, b, a] becomes [a, b]. Blank uids and uids
            // GetBeast cannot find are removed too.
            for (int i = companionUids.Count - 1; i >= 0; i--)
            {
                string uid = companionUids[i];
                if (string.IsNullOrEmpty(uid) || GetBeast(uid) == null || companionUids.IndexOf(uid) != i)
                    companionUids.RemoveAt(i);
            }
            while (companionUids.Count > MaxCompanions) companionUids.RemoveAt(companionUids.Count - 1);
            // Re-syncs the single field after every change, leaving it empty when no companion
            // remains.
            companionUid = companionUids.Count > 0 ? companionUids[0] : "";
        }
        /// <summary>
        /// Entries follow roster order, and none is null, because normalization has just removed
        /// every uid that GetBeast cannot resolve.
        /// </summary>
        public List<BeastData> CompanionList()
        {
            NormalizeCompanions();
            var list = new List<BeastData>(companionUids.Count);
            foreach (string uid in companionUids) list.Add(GetBeast(uid));
            return list;
        }
        /// <summary>
        /// Removing a uid that is not in the roster leaves only the effects of normalization.
        /// </summary>
        public void RemoveCompanionUid(string uid)
        {
            NormalizeCompanions();
            companionUids.Remove(uid);
            // This must run before the second normalization. If the removed uid was the last one,
            // the stale companionUid would otherwise seed the empty list and restore it.
            companionUid = companionUids.Count > 0 ? companionUids[0] : "";
            NormalizeCompanions();
        }
        /// <summary>
        /// Skips normalization because both fields end up empty either way.
        /// </summary>
        public void ClearCompanions()
        {
            if (companionUids == null) companionUids = new List<string>();
            companionUids.Clear();
            companionUid = "";
        }
        /// <summary>
        /// A null or empty uid always gives false. Normalizing first means the uid of a beast no
        /// longer in beasts is not reported as a companion.
        /// </summary>
        public bool IsCompanion(string uid)
        {
            NormalizeCompanions();
            return !string.IsNullOrEmpty(uid) && companionUids.Contains(uid);
        }
        public const int MaxBeasts = 8;
        public int[] town = new int[6];
        public List<ExpeditionState> expeditions = new List<ExpeditionState>();
        public int expeditionsDone;
        public EconomyStats economy = new EconomyStats();
        public int[] mats = new int[3];
        /// <summary>
        /// Five slots, matching the indices 0 to 4 that Progression.PurityMatIndex returns for
        /// purity steps 6 to 10.
        /// </summary>
        public int[] regionMats = new int[5];
        public int canyonBosses;
        public int[] regionBosses = new int[5];
        public List<BestiaryEntry> bestiary = new List<BestiaryEntry>();
        public bool bestiaryComplete;
        public int titansKilled;
        public List<string> achievements = new List<string>();
        public string title = "";
        public List<RivalState> rivals = new List<RivalState>();
        public int rivalWins;
        public List<EggState> eggs = new List<EggState>();
        public int hatched;
        public bool[] gadgets = new bool[3];
        public List<CampState> camps = new List<CampState>();
        public List<VillagerState> villagers = new List<VillagerState>();
        public long ranchTicks;
        public float ranchScrap;
        public float ranchFragments;
        public float[] ranchMats = new float[3];
        public int duelWins;
        public int dungeonClears;
        public int[] dungeonTier = new int[5];
        public int huntKills;
        public int huntAlphas;
        public int shinySeen;
        public int shinyTamed;
        public DailyState daily = new DailyState();
        public int worldBosses;
        public int pilotHelmet;
        public int pilotSuit;
        public int decalsOwned;
        public int suitsOwned;
        public int helmetsOwned;
        public int seasonId;
        public int seasonPoints;
        public int seasonBest;
        public int seasonsPlayed;
        public int photos;
        public int act4Step;
        public List<string> legendaries = new List<string>();
        public List<string> legendariesSeen = new List<string>();
        public bool villainDefeated;
        public List<RaceRecord> races = new List<RaceRecord>();
        public int raceMedals;
        public int leagueWeek;
        public int leaguePoints;
        public int leagueWins;
        public int campDefenses;
        public int droneLevel;
        public int droneMode;
        public string displayBeastUid = "";
        public int nestsLooted;
        public int lakeTreasures;
        public int skyBosses;
        public int towerBest;
        public int towerRuns;
        public int lunarEssence;
        public int nightAlphas;
        public int weatherSeen;
        public int starShards;
        public int leviathans;
        public int guild;
        public int guildWeek;
        public int guildClaimed;
        public int academyVer;
        public int legacyCompanions;
        public List<int> guildRep = new List<int>();
        public List<int> guildProg = new List<int>();
        public int merits;
        public int rank;
        public int ranksVer;
        public int meritDay;
        public int examDay;
        public int rankReadyNotified;
        public int highRankDay;
        public int huntDay;
        public List<string> shopOwned = new List<string>();
        public int aura;
        public int passSeason;
        public int passFree;
        public int passPaid;
        public List<string> passItems = new List<string>();
        public int capsules;
        public int capsulesOpened;
        public int tokSpec;
        public int tokTalents;
        public int tokCmd;
        public List<string> communityClicked = new List<string>();
        public int repairKits;
        public bool noviceShieldUsed;
        public bool firstRepairUsed;
        public List<int> meritToday = new List<int>();
        public List<int> examBest = new List<int>();
        public List<int> examTries = new List<int>();
        public List<string> relics = new List<string>();
        public List<string> relicsEquipped = new List<string>();
        public long clockSeen;
        public long localSeen;
        public List<string> cdKey = new List<string>();
        public List<long> cdUntil = new List<long>();

        /// <summary>
        /// Returns the first beast whose uid equals the argument, or null when none matches; the
        /// cost grows with the number of beasts.
        /// </summary>
        public BeastData GetBeast(string uid)
        {
            foreach (var b in beasts) if (b.uid == uid) return b;
            return null;
        }
        /// <summary>
        /// Null whenever activeBeastUid names no beast in the list.
        /// </summary>
        public BeastData ActiveBeast { get { return GetBeast(activeBeastUid); } }
        /// <summary>
        /// Normalizes first, so a companion whose beast was removed yields null instead of a stale
        /// uid.
        /// </summary>
        public BeastData Companion { get { NormalizeCompanions(); return string.IsNullOrEmpty(companionUid) ? null : GetBeast(companionUid); } }
    }
}
