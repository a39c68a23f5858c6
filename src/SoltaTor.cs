/*
 * Maps creature, fish and item names to bit sets of regions and uses those sets to tag creatures,
 * the trophies they drop, and fish with their baits. BiomeSupplement holds two fixed lookup tables
 * and Combine, which merges sets and keeps a separate no-fixed-region flag only while no region
 * bit is present. TrophyBiomes runs in two steps: Record gathers, per creature, the names of the
 * trophy items it drops, and Apply later copies each creature's region set onto those trophy
 * items. FishingCatalog keeps one static registry where several alias keys point at the same
 * TargetInfo, and answers bait listings and bait filters from it; Reset empties that registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SoltaTor
{
    public static class BiomeSupplement
    {
        /// <summary>
        /// Flag bit kept well above every region bit, so it never collides with them. Combine
        /// removes it as soon as any region bit is present, so it only survives in a set that has
        /// no region at all.
        /// </summary>
        public const int NoFixed = 1 << 21;
        /// <summary>
        /// Mask of the accepted region bits, 895 in total. Bit 128 is not part of it, so Combine
        /// throws that bit away.
        /// </summary>
        public const int Regions = 1 | 2 | 4 | 8 | 16 | 32 | 64 | 256 | 512;
        /// <summary>
        /// Merges two sets by OR, then masks the result to region bits plus NoFixed. If any region
        /// bit remains, NoFixed is cleared. For example, Combine(0, NoFixed) gives NoFixed,
        /// Combine(NoFixed, 4) gives 4, and Combine(0, 128) gives 0. The result depends only on the
        /// OR of its inputs, so it is order independent, and reapplying the same fallback changes
        /// nothing.
        /// </summary>
        public static int Combine(int current, int fallback)
        {
            int value = (current | fallback) & (Regions | NoFixed);
            return (value & Regions) == 0 ? value : value & ~NoFixed;
        }

        /// <summary>
        /// Looks up the prefab name in Prefabs and the key in Keys, ORs whatever is found, and
        /// normalises the result through Combine. For example, For("Greydwarf", "$enemy_greydwarf")
        /// gives (8|1)|(64|8|1) = 73. A name found in neither table gives 0.
        /// </summary>
        public static int For(string prefab, string key)
        {
            int value = 0;
            // A null prefab or key simply skips that table, so either argument can be used alone.
            if (prefab != null && Prefabs.TryGetValue(prefab, out int prefabBiome))
                value |= prefabBiome;
            if (key != null && Keys.TryGetValue(key, out int keyBiome))
                value |= keyBiome;
            return Combine(0, value);
        }

        /// <summary>
        /// Keyed by name keys with ordinal, case-sensitive matching. Each value is either a set of
        /// region bits or NoFixed alone.
        /// </summary>
        static readonly Dictionary<string, int> Keys = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "$enemy_abomination", 2 },
            { "$enemy_asksvin", 32 },
            { "$enemy_asksvin_hatchling", NoFixed },
            { "$enemy_aspect_bonemass", 64 },
            { "$enemy_aspect_dragon", 64 },
            { "$enemy_aspect_eikthyr", 64 },
            { "$enemy_aspect_fader", 64 },
            { "$enemy_aspect_gdking", 64 },
            { "$enemy_aspect_goblinking", 64 },
            { "$enemy_aspect_seekerqueen", 64 },
            { "$enemy_babyseeker", 512 | 64 },
            { "$enemy_barka", 64 },
            { "$enemy_bat", 4 },
            { "$enemy_bjorn", 8 },
            { "$enemy_blob", 64 | 2 },
            { "$enemy_blobelite", 2 },
            { "$enemy_blobfrost", NoFixed },
            { "$enemy_bloblava", 32 },
            { "$enemy_blobmork", 64 },
            { "$enemy_blobmorkmini", 64 },
            { "$enemy_blobtar", 16 },
            { "$enemy_boar", 1 },
            { "$enemy_boarpiggy", NoFixed },
            { "$enemy_bonemass", 2 },
            { "$enemy_bonemawserpent", 32 },
            { "$enemy_charred_archer", 32 | 16 | 8 | 4 | 2 | 1 },
            { "$enemy_charred_mage", 32 },
            { "$enemy_charred_melee", 32 | 16 | 8 | 4 | 2 | 1 },
            { "$enemy_charred_melee_Dyrnwyn", 32 },
            { "$enemy_charred_melee_Fader", 32 },
            { "$enemy_charred_twitcher", 32 },
            { "$enemy_charred_twitcher_summoned", 32 },
            { "$enemy_chicken", NoFixed },
            { "$enemy_deathsquito", 16 },
            { "$enemy_deer", 9 },
            { "$enemy_dragon", 4 },
            { "$enemy_drake", 4 },
            { "$enemy_draugr", 16 | 8 | 4 | 2 | 1 },
            { "$enemy_draugrelite", 2 | 1 },
            { "$enemy_dvergr", 512 | 32 },
            { "$enemy_dvergr_deepnorth", 64 },
            { "$enemy_dvergr_mage", 512 },
            { "$enemy_eikthyr", 1 },
            { "$enemy_elaking", 512 | 256 | 64 | 32 | 16 | 8 | 4 | 2 | 1 },
            { "$enemy_elakingmole", 64 },
            { "$enemy_fader", 32 },
            { "$enemy_fallenvalkyrie", 32 },
            { "$enemy_fallenwarrior", 64 },
            { "$enemy_fenring", 4 },
            { "$enemy_fenringcultist", 4 },
            { "$enemy_fenringcultist_hildir", 4 },
            { "$enemy_frozenking", 64 },
            { "$enemy_frozenking_p3", 64 },
            { "$enemy_gdking", 8 },
            { "$enemy_ghost", 8 },
            { "$enemy_gjall", 512 },
            { "$enemy_goblin", 16 | 8 | 4 | 1 },
            { "$enemy_goblin_deepnorth", 64 },
            { "$enemy_goblin_hildir", 16 },
            { "$enemy_goblinbrute", 16 },
            { "$enemy_goblinbrute_hildircombined", 16 },
            { "$enemy_goblinking", 16 },
            { "$enemy_goblinshaman", 16 },
            { "$enemy_greydwarf", 64 | 8 | 1 },
            { "$enemy_greydwarfbrute", 9 },
            { "$enemy_greydwarfshaman", 64 | 8 | 1 },
            { "$enemy_greyling", 1 },
            { "$enemy_hare", 512 },
            { "$enemy_hen", NoFixed },
            { "$enemy_jotun_warrior", 512 | 256 | 64 | 32 | 16 | 8 | 4 | 2 | 1 },
            { "$enemy_jotun_witch", 512 | 256 | 64 | 32 | 16 | 8 | 4 | 2 | 1 },
            { "$enemy_kvastur", 2 },
            { "$enemy_leech", 2 },
            { "$enemy_lox", 16 },
            { "$enemy_loxcalf", NoFixed },
            { "$enemy_moose", 64 },
            { "$enemy_moosecalf", NoFixed },
            { "$enemy_morgen", 32 },
            { "$enemy_neck", 1 },
            { "$enemy_root", 64 | 8 },
            { "$enemy_seal", 64 },
            { "$enemy_seal_baby", 64 },
            { "$enemy_seeker", 512 | 16 | 8 | 4 | 2 | 1 },
            { "$enemy_seekerbrute", 512 },
            { "$enemy_seekerqueen", 512 },
            { "$enemy_serpent", 256 },
            { "$enemy_shadowperson", 64 },
            { "$enemy_skeleton", 512 | 64 | 16 | 8 | 4 | 2 | 1 },
            { "$enemy_skeleton_summoned", NoFixed },
            { "$enemy_skeletonfire", 8 },
            { "$enemy_skeletonpoison", 8 },
            { "$enemy_stonegolem", 4 },
            { "$enemy_summonedroot", NoFixed },
            { "$enemy_summonedtroll", NoFixed },
            { "$enemy_surtling", 2 },
            { "$enemy_tick", 512 },
            { "$enemy_troll", 8 },
            { "$enemy_trollfrost", 64 },
            { "$enemy_ulv", 4 },
            { "$enemy_unbjorn", 16 },
            { "$enemy_volture", 32 },
            { "$enemy_wolf", 4 },
            { "$enemy_wolfcub", NoFixed },
            { "$enemy_wraith", 2 },
            { "$enemy_writhan", 2 },
            { "$piece_trainingdummy", NoFixed },
            { "$spiritcaller_bjorn", NoFixed },
            { "$spiritcaller_boar", NoFixed },
            { "$spiritcaller_moose", NoFixed },
            { "$spiritcaller_wolf", NoFixed },
            { "Tendril", 64 }
        };

        /// <summary>
        /// Keyed by prefab names, also ordinal and case-sensitive. Names that differ only by case
        /// or suffix are separate entries and must be listed one by one. NativeRegion also reads
        /// the "Fish1" to "Fish12" entries through For.
        /// </summary>
        static readonly Dictionary<string, int> Prefabs = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "AA_Archaeopteryx", 2 },
            { "AA_BaldEagle", 16 },
            { "AA_BarnOwl", 16 | 8 | 1 },
            { "AA_BroadTailHummingbird", 16 | 8 | 1 },
            { "AA_HarpyEagle", 1 },
            { "AA_Pigeon", 16 | 8 | 1 },
            { "AA_RedCrownedCrane", 16 | 1 },
            { "AA_SecretaryBird", 16 },
            { "AA_Swan", 1 },
            { "AA_WildDuck", 16 | 8 | 1 },
            { "Abomination", 2 },
            { "Animal_Cod_RtD", 256 | 8 },
            { "Animal_Crab_RtD", 256 | 1 },
            { "Animal_Dolphin_RtD", 256 | 1 },
            { "Animal_HumpbackWhale_RtD", 256 },
            { "Animal_Manta_RtD", 256 | 2 },
            { "Animal_Marlin_RtD", 256 | 16 },
            { "Animal_SpermWhale_RtD", 256 },
            { "Animal_Squid_RtD", 256 | 2 },
            { "Animal_Tuna_RtD", 256 | 8 },
            { "Animal_Turtle_RtD", 512 | 256 },
            { "AshLandsFairy_RtD", 32 },
            { "AshLandsHorror_RtD", 32 },
            { "AshLandsPixie_RtD", 32 },
            { "Asksvin", 32 },
            { "Asksvin_hatchling", NoFixed },
            { "Aspect_Bonemass", 64 },
            { "Aspect_Eikthyr", 64 },
            { "Aspect_Elder", 64 },
            { "Aspect_Fader", 64 },
            { "Aspect_Moder", 64 },
            { "Aspect_SeekerQueen", 64 },
            { "Aspect_TentaRoot", 64 },
            { "Aspect_Yagluth", 64 },
            { "Assassin_RtD", 32 },
            { "Barka", 64 },
            { "Bat", 4 },
            { "Beetle1", 1 },
            { "Beetle2", 1 },
            { "Beetle3", 8 },
            { "Beetle4", 16 },
            { "Befouler_RtD", 64 },
            { "Belzor_RtD", 256 },
            { "Berserker_RtD", 32 },
            { "Bjorn", 8 },
            { "Bjorn_sleeping", 8 },
            { "Bjorn_spiritcaller", NoFixed },
            { "BlacKForestTreeEnt_RtD", 8 },
            { "BlacKForestTroll_RtD", 8 },
            { "BlackForestFairy_RtD", 8 },
            { "BlackForestGolem_RtD", 8 },
            { "BlackForestHorror_RtD", 8 },
            { "BlackForestPixie_RtD", 8 },
            { "BlackForestUndead_RtD", 8 },
            { "Blob", 2 },
            { "BlobAspect", 64 },
            { "BlobElite", 2 },
            { "BlobFrost", NoFixed },
            { "BlobLava", 32 },
            { "BlobMork", 64 },
            { "BlobMorkMini", 64 },
            { "BlobTar", 16 },
            { "Boar", 1 },
            { "Boar_piggy", NoFixed },
            { "Boar_spiritcaller", NoFixed },
            { "BogWitchKvastur", 2 },
            { "BoneFish_RtD", 32 },
            { "BoneSquid_RtD", 32 },
            { "Bonemass", 2 },
            { "BonemawSerpent", 32 },
            { "ButterFly1", 1 },
            { "ButterFly2", 1 },
            { "ButterFly3", 8 },
            { "ButterFly4", 8 },
            { "ButterFly5", 16 },
            { "ButterFly6", 16 },
            { "CatFish_RtD", 256 },
            { "Charred_Archer", 32 | 16 | 8 | 4 | 2 | 1 },
            { "Charred_Archer_Fader", 32 },
            { "Charred_Mage", 32 },
            { "Charred_Melee", 32 | 16 | 8 | 4 | 2 | 1 },
            { "Charred_Melee_Dyrnwyn", 32 },
            { "Charred_Melee_Fader", 32 },
            { "Charred_Twitcher", 32 },
            { "Charred_Twitcher_Summoned", 32 },
            { "Chicken", NoFixed },
            { "CinderSky", 32 },
            { "CinderStorm", 32 },
            { "CursedKnight_RtD", 32 },
            { "Davil_RtD", 64 },
            { "Deathsquito", 16 },
            { "DeepNorthFairy_RtD", 64 },
            { "DeepNorthHorror_RtD", 64 },
            { "DeepNorthPixie1_RtD", 64 },
            { "DeepNorthPixie2_RtD", 64 },
            { "DeepNorthPixie3_RtD", 64 },
            { "Deer", 9 },
            { "Demon_RtD", 32 },
            { "Dragon", 4 },
            { "DragonBoar_RtD", 32 },
            { "Draugr", 16 | 8 | 4 | 2 | 1 },
            { "Draugr_Elite", 2 | 1 },
            { "Draugr_Ranged", 2 | 1 },
            { "Dverger", 512 },
            { "DvergerAshlands", 32 },
            { "DvergerDeepNorth", 64 },
            { "DvergerMage", 512 },
            { "Eikthyr", 1 },
            { "Elaking", 512 | 256 | 64 | 32 | 16 | 8 | 4 | 2 | 1 },
            { "ElakingLantern", 64 },
            { "ElakingMole", 64 },
            { "ElfHunterF_RtD", 64 },
            { "ElfHunterM_RtD", 64 },
            { "ElfPriestM_RtD", 64 },
            { "ElfWarriorF_RtD", 64 },
            { "ElfWarriorM_RtD", 64 },
            { "Executioner_RtD", 64 },
            { "Fader", 32 },
            { "FaeWolfIce_RtD", 64 },
            { "FaeWolfLightening_RtD", 64 },
            { "FallenCrusader_RtD", 32 },
            { "FallenValkyrie", 32 },
            { "FallenWarrior", 64 },
            { "FallenWarrior (1)", 64 },
            { "FallenWarrior (2)", 64 },
            { "Fenring", 4 },
            { "Fenring_Cultist", 4 },
            { "Fenring_Cultist_Hildir", 4 },
            { "FireFlies", 8 },
            { "Fish1", 16 | 8 | 1 },
            { "Fish10", 64 },
            { "Fish11", 32 },
            { "Fish12", 512 | 256 },
            { "Fish2", 16 | 8 | 1 },
            { "Fish3", 256 },
            { "Fish5", 8 },
            { "Fish6", 2 },
            { "Fish7", 16 },
            { "Fish8", 256 },
            { "Fish9", 512 },
            { "FrozenKing", 64 },
            { "FrozenKing_p2", 64 },
            { "FrozenKing_p3", 64 },
            { "Ghost", 8 },
            { "Ghost_sleeping", 8 },
            { "Gjall", 512 },
            { "Goblin", 16 | 8 | 4 | 1 },
            { "GoblinArcher", 16 },
            { "GoblinBrute", 16 },
            { "GoblinBruteBros", 16 },
            { "GoblinDeepNorth", 64 },
            { "GoblinKing", 16 },
            { "GoblinShaman", 16 },
            { "GoblinShaman_Hildir", 16 },
            { "Greydwarf", 8 | 1 },
            { "Greydwarf_Elite", 8 | 1 },
            { "Greydwarf_Frozen", 64 },
            { "Greydwarf_Shaman", 8 | 1 },
            { "Greydwarf_Shaman_Frozen", 64 },
            { "Greyling", 1 },
            { "Hare", 512 },
            { "Hatchling", 4 },
            { "Hen", NoFixed },
            { "JotunWarrior", 512 | 256 | 64 | 32 | 16 | 8 | 4 | 2 | 1 },
            { "JotunWarriorDualWield", 64 },
            { "JotunWitch", 512 | 256 | 64 | 32 | 16 | 8 | 4 | 2 | 1 },
            { "LavaRock", 32 },
            { "Leech", 2 },
            { "Lox", 16 },
            { "Lox_Calf", NoFixed },
            { "LuminousLooker_RtD", 64 },
            { "MeadowsFairy_RtD", 1 },
            { "MeadowsHobgoblin_RtD", 1 },
            { "MeadowsHorror_RtD", 1 },
            { "MeadowsKobald_RtD", 1 },
            { "MeadowsSpider_RtD", 1 },
            { "MirLizard_RtD", 256 },
            { "MirRake_RtD", 256 },
            { "Mirmaid_RtD", 512 | 64 },
            { "MistlandsFairy_RtD", 512 },
            { "MistlandsHarpy_RtD", 512 },
            { "MistlandsHorror_RtD", 512 },
            { "MistlandsPixie_RtD", 512 },
            { "MistlandsSpider1_RtD", 512 },
            { "MistlandsWolf_RtD", 512 },
            { "Monster_GreatWhiteShark_RtD", 256 | 2 },
            { "Monster_HammerheadShark_RtD", 256 | 16 },
            { "Monster_Orca_RtD", 256 },
            { "Moose", 64 },
            { "Moose_calf", NoFixed },
            { "Moose_spiritcaller", NoFixed },
            { "Morgen", 32 },
            { "Morgen_NonSleeping", 32 },
            { "MountainFairy_RtD", 4 },
            { "MountainGriffin_RtD", 4 },
            { "MountainHorror_RtD", 4 },
            { "MountainPixie_RtD", 4 },
            { "MountainUndead_RtD", 4 },
            { "MountainWerewolf_RtD", 4 },
            { "MurkPod_RtD", 64 },
            { "Neck", 1 },
            { "NorthernTroll_RtD", 64 },
            { "PlainsChimera_RtD", 16 },
            { "PlainsChomper1_RtD", 16 },
            { "PlainsDragonide_RtD", 16 },
            { "PlainsFairy_RtD", 16 },
            { "PlainsHorror_RtD", 16 },
            { "PlainsOrc_RtD", 16 },
            { "PlainsPixie_RtD", 16 },
            { "Reptile_RtD", 256 },
            { "SA_BlueShark", 1 },
            { "SA_BlueTurtle", 8 },
            { "SA_Crocodile", 8 | 2 },
            { "SA_Dolphin", 256 | 64 },
            { "SA_GreenTurtle", 1 },
            { "SA_HammerHeadShark", 16 },
            { "SA_HumboldtSquid", 256 },
            { "SA_LeatherbackSeaTurtle", 256 },
            { "SA_Orca", 256 | 64 },
            { "SA_RedTurtle", 16 },
            { "SA_RightWhale", 256 | 64 },
            { "SA_TigerShark", 512 },
            { "SA_WhaleShark", 256 },
            { "SA_WhiteShark", 256 | 64 },
            { "SA_YellowTurtle", 512 },
            { "Seagal", 256 | 16 | 8 | 1 },
            { "Seal", 64 },
            { "Seal_Pup", 64 },
            { "Seeker", 512 | 16 | 8 | 4 | 2 | 1 },
            { "SeekerBrood", 512 | 64 },
            { "SeekerBrute", 512 },
            { "SeekerQueen", 512 },
            { "Serpent", 256 },
            { "ShadowPerson", 64 },
            { "Shark_RtD", 512 },
            { "Skeleton", 512 | 16 | 8 | 4 | 2 | 1 },
            { "Skeleton_DeepNorth", 64 },
            { "Skeleton_Friendly", NoFixed },
            { "Skeleton_Hildir", 8 },
            { "Skeleton_Meadows_noarcher", 8 | 1 },
            { "Skeleton_Mountains", 4 },
            { "Skeleton_Poison", 8 },
            { "Skeleton_Swamps", 2 },
            { "Skeleton_aspect", 64 },
            { "Spawner_TrollFrost", 64 },
            { "StoneGolem", 4 },
            { "Surtling", 2 },
            { "SwampChaser_RtD", 2 },
            { "SwampFairy_RtD", 2 },
            { "SwampGhoul_RtD", 2 },
            { "SwampMummy_RtD", 2 },
            { "SwampPixie_RtD", 2 },
            { "SwampRat_RtD", 2 },
            { "SwampVampire_RtD", 2 },
            { "Tendril", 64 },
            { "TentaRoot", 8 },
            { "Tick", 512 },
            { "Troll", 8 },
            { "TrollFrost", 64 },
            { "Troll_Summoned", NoFixed },
            { "Ulv", 4 },
            { "Unbjorn", 16 },
            { "Volture", 32 },
            { "Wizard_RtD", 32 },
            { "Wolf", 4 },
            { "Wolf_cub", NoFixed },
            { "Wolf_spiritcaller", NoFixed },
            { "Wraith", 2 },
            { "Writhan", 2 },
            { "gd_king", 8 },
            { "odin", 16 | 8 | 2 | 1 },
            { "piece_TrainingDummy", NoFixed },
            { "staff_greenroots_tentaroot", NoFixed }
        };
    }

    /// <summary>
    /// Derives trophy region sets from the creatures that drop them. Record must run for every
    /// creature, and each creature's Biomes must be filled, before Apply is called.
    /// </summary>
    public static class TrophyBiomes
    {
        /// <summary>
        /// Scans the prefab's CharacterDrop list and adds, for each drop whose item type is Trophy,
        /// both the item's shared name and its prefab name to creature.Trophies. Storing both names
        /// lets Apply match an items dictionary keyed by either form.
        /// </summary>
        public static void Record(GameObject prefab, TargetInfo creature)
        {
            var drop = prefab.GetComponent<CharacterDrop>();
            // Unity's bool conversion treats a missing or destroyed component as false, so prefabs
            // without drops leave creature untouched.
            if (!drop || drop.m_drops == null)
                return;
            foreach (var item in drop.m_drops)
            {
                // Null entries or entries without a prefab yield null data and are skipped by the
                // check below.
                var data = item != null && item.m_prefab
                    ? item.m_prefab.GetComponent<ItemDrop>()?.m_itemData
                    : null;
                if (data?.m_shared == null || data.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                    continue;
                // The set is created lazily, on the first trophy found. Creatures that drop no
                // trophy keep a null Trophies, which Apply skips.
                creature.Trophies ??= new HashSet<string>(StringComparer.Ordinal);
                if (!string.IsNullOrEmpty(data.m_shared.m_name))
                    creature.Trophies.Add(data.m_shared.m_name);
                // item.m_prefab is known to exist here, because data is only non-null when it
                // does.
                if (!string.IsNullOrEmpty(item.m_prefab.name))
                    creature.Trophies.Add(item.m_prefab.name);
            }
        }

        /// <summary>
        /// Recomputes region sets for every Trophy item in items from the creatures whose Trophies
        /// name them. Both arguments are walked once. The result for a trophy is the Combine of all
        /// of its dropping creatures' Biomes.
        /// </summary>
        public static void Apply(
            Dictionary<string, TargetInfo> items,
            IEnumerable<TargetInfo> creatures)
        {
            // Clearing first makes the result a fresh union instead of adding to values from an
            // earlier run. A trophy that no creature names ends up as 0.
            foreach (var item in items.Values)
                if (item.Item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    item.Biomes = 0;
            // Trophy names that are not keys in items, or that resolve to a non-trophy entry, are
            // ignored.
            foreach (var creature in creatures)
            {
                if (creature.Trophies == null)
                    continue;
                foreach (string name in creature.Trophies)
                {
                    if (!items.TryGetValue(name, out var trophy) ||
                        trophy.Item?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                        continue;
                    // A shared and a prefab name may lead to the same TargetInfo, so it can be
                    // combined twice. Because Combine is idempotent for a repeated input, the
                    // duplicate has no effect.
                    trophy.Biomes = BiomeSupplement.Combine(trophy.Biomes, creature.Biomes);
                }
            }
        }
    }

    /// <summary>
    /// Registry of fishable targets, keyed by the fish name plus aliases (prefab name, item names,
    /// item object names), which all point at one TargetInfo.
    /// </summary>
    public static class FishingCatalog
    {
        /// <summary>
        /// Placeholder bait key that BaitsFor returns for a fish with no known bait. BaitName gives
        /// it its own label, and Allows accepts it as an ordinary bait value.
        /// </summary>
        public const string UnknownBait = "@unknown-bait";

        /// <summary>
        /// Empties the shared dictionary, dropping every alias along with the primary keys.
        /// </summary>
        public static void Reset() { fish.Clear(); }

        /// <summary>
        /// Registers or extends a fish from a prefab with a Fish component. Repeated calls for the
        /// same m_name merge into one TargetInfo: regions accumulate through Combine, aliases are
        /// added only when new, and baits collect into a set. Prefabs without a Fish component or
        /// with an empty m_name are ignored.
        /// </summary>
        public static void Add(GameObject prefab, int biomes)
        {
            if (!prefab) return;
            var component = prefab.GetComponent<Fish>();
            if (!component || string.IsNullOrEmpty(component.m_name)) return;
            // If m_name is already present, even as an alias of another fish, that existing
            // TargetInfo is reused.
            if (!fish.TryGetValue(component.m_name, out var info))
                fish[component.m_name] = info = new TargetInfo
                {
                    Key = component.m_name,
                    Name = TargetCatalog.Localize(component.m_name),
                    Baits = new HashSet<string>(StringComparer.Ordinal)
                };
            // Unions the stored set, the caller's biomes, and the table-derived native set. For
            // example, a stored 0 with biomes 0 and key "$animal_fish12" gives 768.
            info.Biomes = BiomeSupplement.Combine(
                info.Biomes | biomes,
                NativeRegion(prefab.name, component.m_name));
            Alias(prefab.name, info);
            var caught = component.m_pickupItem
                ? component.m_pickupItem.GetComponent<ItemDrop>()
                : null;
            // The prefab's own ItemDrop goes first, so its item data and icon win over the caught
            // item's when both exist.
            Item(prefab.GetComponent<ItemDrop>(), info);
            Item(caught, info);
            // Without a bait list, the Baits set stays empty, which BaitsFor reports as
            // UnknownBait.
            if (component.m_baits == null)
                return;
            foreach (var bait in component.m_baits)
            {
                string name = bait?.m_bait ? bait.m_bait.m_itemData?.m_shared?.m_name : null;
                // Baits with zero or negative chance, or without a resolvable shared name, are not
                // recorded.
                if (!string.IsNullOrEmpty(name) && bait.m_chance > 0f)
                    info.Baits.Add(name);
            }
        }

        /// <summary>
        /// Never overwrites an existing key, so the first fish to claim a name keeps it, and a
        /// later fish cannot take over an earlier fish's alias.
        /// </summary>
        static void Alias(string key, TargetInfo info)
        {
            if (!string.IsNullOrEmpty(key) && !fish.ContainsKey(key))
                fish[key] = info;
        }

        /// <summary>
        /// Adds the item's shared name and object name as aliases and fills Item and Icon if they
        /// are still unset. A null drop or missing shared data does nothing.
        /// </summary>
        static void Item(ItemDrop drop, TargetInfo info)
        {
            var data = drop ? drop.m_itemData : null;
            if (data?.m_shared == null)
                return;
            Alias(data.m_shared.m_name, info);
            if (drop.gameObject)
                Alias(drop.gameObject.name, info);
            // Only the first item seen is stored; later items add aliases only.
            info.Item ??= data;
            // Any exception from GetIcon is swallowed and Icon stays empty, so a later Item call
            // for this fish tries again.
            if (!info.Icon)
                try { info.Icon = data.GetIcon(); } catch { }
        }

        /// <summary>
        /// Starts from the table lookup for the prefab and key, then, for keys of the form
        /// "$animal_fishN" with N from 1 to 12, adds the Prefabs entry for "FishN". For example,
        /// "$animal_fish7" gives For("Fish7", null) = 16.
        /// </summary>
        public static int NativeRegion(string prefab, string key)
        {
            int value = BiomeSupplement.For(prefab, key);
            // Prefabs has no "Fish4" entry, so this key gets region 4 directly instead of through
            // the generic path.
            if (key == "$animal_fish4")
                return BiomeSupplement.Combine(value, 4);
            // A key with no number after the prefix, or with a number outside 1..12, fails these
            // checks and keeps only the table value.
            if (key != null && key.StartsWith("$animal_fish", StringComparison.Ordinal) &&
                int.TryParse(key.Substring("$animal_fish".Length), out int fish) &&
                fish >= 1 && fish <= 12)
                value = BiomeSupplement.Combine(value,
                    BiomeSupplement.For("Fish" + fish, null));
            return value;
        }

        /// <summary>
        /// Returns the registered TargetInfo for any primary key or alias. Otherwise it builds a
        /// new, unregistered TargetInfo when NativeRegion knows the key, or returns null when
        /// NativeRegion gives 0. The built object is not cached, so each call makes a fresh one
        /// with an empty bait set.
        /// </summary>
        public static TargetInfo Resolve(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (fish.TryGetValue(key, out var info)) return info;
            int biomes = NativeRegion(null, key);
            return biomes == 0 ? null : new TargetInfo
            {
                Key = key, Name = TargetCatalog.Localize(key), Biomes = biomes,
                Baits = new HashSet<string>(StringComparer.Ordinal)
            };
        }

        /// <summary>
        /// Gives the bait keys in display order. A null info or null Baits gives an empty array,
        /// and an empty set gives just UnknownBait.
        /// </summary>
        public static string[] BaitsFor(TargetInfo info)
        {
            if (info?.Baits == null)
                return Array.Empty<string>();
            // Sorts by localized display name under the current culture, then by raw key with
            // ordinal order, so two keys that localize to the same text still come out in a fixed
            // order.
            return info.Baits.Count == 0 ? new[] { UnknownBait } :
                info.Baits
                    .OrderBy(BaitName, StringComparer.CurrentCulture)
                    .ThenBy(value => value, StringComparer.Ordinal)
                    .ToArray();
        }

        /// <summary>
        /// A null or empty key stands for "no bait filter" and gets an all-baits label. UnknownBait
        /// gets an unmapped label. Both labels follow Progress.Korean. Any other key goes through
        /// TargetCatalog.Localize.
        /// </summary>
        public static string BaitName(string key)
        {
            if (string.IsNullOrEmpty(key))
                return Progress.Korean ? "전체 미끼" : "All baits";
            return key == UnknownBait ? (Progress.Korean ? "미끼 미확인" : "Unmapped bait") :
                TargetCatalog.Localize(key);
        }

        /// <summary>
        /// Joins the display names of BaitsFor with " · ". A fish with an empty bait set reads as
        /// the unmapped label, and a null info gives an empty string.
        /// </summary>
        public static string Describe(TargetInfo info)
        {
            return string.Join(" · ", BaitsFor(info).Select(BaitName).ToArray());
        }

        /// <summary>
        /// An empty bait filter accepts any kind. A non-empty filter accepts only Pickable or
        /// Pickup targets whose BaitsFor list contains that exact key, so UnknownBait matches fish
        /// with no recorded bait.
        /// </summary>
        public static bool Allows(TargetKind kind, TargetInfo info, string bait)
        {
            // && binds tighter than ||, so the kind check applies only when a bait is given.
            return string.IsNullOrEmpty(bait) ||
                (kind == TargetKind.Pickable || kind == TargetKind.Pickup) &&
                Array.IndexOf(BaitsFor(info), bait) >= 0;
        }

        /// <summary>
        /// Static and shared by every caller. Several keys can refer to the same TargetInfo, so
        /// counting entries does not count fish.
        /// </summary>
        static readonly Dictionary<string, TargetInfo> fish =
            new Dictionary<string, TargetInfo>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Holds a usage count and a set of material names for one category. The class itself never
    /// changes either field.
    /// </summary>
    public sealed class BuildingCategory
    {
        public int Usage;
        /// <summary>
        /// The reference is readonly but the set's contents can change. Names are compared
        /// ordinally, so differently cased names are kept apart.
        /// </summary>
        public readonly HashSet<string> Materials = new HashSet<string>(StringComparer.Ordinal);
    }
}
