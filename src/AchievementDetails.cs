using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace SoltaTor
{
    // An unavailable profile remains absent rather than becoming falsely
    // complete at zero.
    public sealed class AchievementTarget
    {
        public TargetKind Kind;
        public string Key;
        public PlayerStatType Stat;
        public int Modifier;
        public float Required;
        public float Current;
        public bool Recorded;
        public bool Available;
        public bool Complete;
        public RequirementOperator Comparison;
        public Achievement Dependency;

        /// <summary>
        /// An unavailable source shows a dash instead of 0; "0.##" keeps up to two decimals in the
        /// current culture, so 2.5 of 5 reads "2.5 / 5" and 1.234 reads "1.23".
        /// </summary>
        public string ProgressText =>
            (Available ? Current.ToString("0.##", CultureInfo.CurrentCulture) : "—") + " / " + Required.ToString("0.##", CultureInfo.CurrentCulture);

        public void Refresh(PlayerProfile.PlayerStats stats)
        {
            // Every field is reset first, so nothing from an earlier profile survives a refresh.
            Current = 0f; Recorded = false; Available = stats != null;
            if (Kind == TargetKind.Achievement)
            {
                // Achievement targets ignore stats: availability comes from the dependency alone,
                // and Current is 1 only once it is unlocked.
                Available = Dependency;
                Recorded = Dependency;
                Current = Dependency && Dependency.m_unlocked ? 1f : 0f;
            }
            else if (stats != null && Kind == TargetKind.Stat)
            {
                Available = stats.m_stats != null;
                // On a miss TryGetValue leaves Current at 0 and Recorded false.
                Recorded = Available && stats.m_stats.TryGetValue(Stat, out Current);
            }
            else if (stats != null)
            {
                Dictionary<string, float> values = null;
                switch (Kind)
                {
                    // Modifier indexes the enemy stats array; an out-of-range value leaves values
                    // null, so the target is unavailable.
                    case TargetKind.Enemy: if (stats.m_enemyStats != null && Modifier >= 0 && Modifier < stats.m_enemyStats.Length) values = stats.m_enemyStats[Modifier]; break;
                    case TargetKind.Food: values = stats.m_foodEatenStats; break;
                    case TargetKind.Craft: values = stats.m_itemCraftStats; break;
                    case TargetKind.Pickup: values = stats.m_itemPickupStats; break;
                    case TargetKind.Pickable: values = stats.m_pickableStats; break;
                    case TargetKind.Build: values = stats.m_piecesPlacedStats; break;
                    case TargetKind.Command: values = stats.m_knownCommands; break;
                    case TargetKind.WorldKey: values = stats.m_knownWorldKeys; break;
                    case TargetKind.World: values = stats.m_knownWorlds; break;
                }
                Available = values != null;
                // An empty key is never recorded, even when the dictionary exists.
                Recorded = values != null && !string.IsNullOrEmpty(Key) && values.TryGetValue(Key, out Current);
            }
            // Without a source the target can never be complete, whatever Current holds.
            Complete = Available && ProgressFilters.GoalMet(Recorded, Current, Required, Comparison);
        }
    }

    public static class AchievementData
    {
        /// <summary>
        /// Targets come in a fixed order (stats, enemies, dictionary kinds, then other
        /// achievements), all refreshed against the same stats; a null achievement gives an empty
        /// list.
        /// </summary>
        public static List<AchievementTarget> Read(Achievement achievement, PlayerProfile.PlayerStats stats)
        {
            var result = new List<AchievementTarget>();
            if (!achievement) return result;
            if (achievement.m_statTrigger != null)
                foreach (Achievement.PlayerStatRequirement r in achievement.m_statTrigger)
                    result.Add(new AchievementTarget { Kind = TargetKind.Stat, Key = r.m_stat.ToString(), Stat = r.m_stat, Required = r.m_amountAboveEquals, Comparison = RequirementOperator.Greater });
            if (achievement.m_enemyStatsTriggers != null)
                foreach (Achievement.EnemyStatRequirement r in achievement.m_enemyStatsTriggers) result.Add(new AchievementTarget { Kind = TargetKind.Enemy, Key = r.m_stat, Required = r.m_amount, Comparison = r.m_operator, Modifier = (int)r.m_modifier });
            Add(result, achievement.m_foodEatenTriggers, TargetKind.Food);
            Add(result, achievement.m_itemCraftTriggers, TargetKind.Craft);
            Add(result, achievement.m_itemPickupTriggers, TargetKind.Pickup);
            Add(result, achievement.m_pickableTriggers, TargetKind.Pickable);
            Add(result, achievement.m_piecePlacedTriggers, TargetKind.Build);
            Add(result, achievement.m_knownCommandsTriggers, TargetKind.Command);
            Add(result, achievement.m_knownWorldKeysTriggers, TargetKind.WorldKey);
            Add(result, achievement.m_knownWorldTriggers, TargetKind.World);
            if (achievement.m_otherAchievementTriggers != null)
                foreach (Achievement other in achievement.m_otherAchievementTriggers) if (other) result.Add(new AchievementTarget { Kind = TargetKind.Achievement, Key = other.m_id, Dependency = other, Required = 1f, Comparison = RequirementOperator.Greater });
            foreach (AchievementTarget target in result) target.Refresh(stats);
            return result;
        }

        private static void Add(List<AchievementTarget> result, List<Achievement.DictStatRequirement> values, TargetKind kind)
        {
            if (values == null) return;
            foreach (Achievement.DictStatRequirement v in values) result.Add(new AchievementTarget { Kind = kind, Key = v.m_stat, Required = v.m_amount, Comparison = v.m_operator });
        }

        public static string KindName(TargetKind kind)
        {
            // Korean labels only when Progress.Korean; otherwise the enum name, and any kind
            // without its own label falls to the default.
            if (!Progress.Korean) return kind.ToString();
            switch (kind)
            {
                case TargetKind.Stat: return "통계"; case TargetKind.Enemy: return "처치"; case TargetKind.Food: return "섭취";
                case TargetKind.Craft: return "제작"; case TargetKind.Pickup: return "획득"; case TargetKind.Pickable: return "채집·낚시";
                case TargetKind.Build: return "건설"; case TargetKind.Command: return "명령"; case TargetKind.WorldKey: return "월드 조건";
                case TargetKind.World: return "월드"; default: return "업적";
            }
        }
    }

    public sealed class TargetInfo
    {
        public string Key, Name;
        public ItemDrop.ItemData Item;
        public Sprite Icon;
        public GameObject PreviewPrefab;
        public int Biomes;
        public HashSet<string> Trophies, Baits, CreaturePrefabs;
        public bool IconRead;
    }
}
