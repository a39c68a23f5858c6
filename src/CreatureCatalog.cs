/*
 * Collects creatures into a catalog keyed by Character.m_name, merging the biome bits, prefab
 * names, preview prefab and trophy icon of every prefab that shares that name. Add handles a
 * single prefab and also passes it to FishingCatalog. Enrich walks enabled, loaded zone locations
 * and scans each one. It also gives dungeon rooms the biomes of locations whose dungeon generators
 * share theme bits with the room. Scan recurses into child creatures, fish, creature spawners and
 * spawn-area prefabs. A shared seen map records which biome bits each prefab has already been
 * scanned with, so repeated or cyclic references stop once they add no new bits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoltaTor
{
    public static class CreatureCatalog
    {
        /// <summary>
        /// Every prefab reaches FishingCatalog before the Character check, so non-creature prefabs
        /// are still offered to fishing. Prefabs with the same m_name merge into one entry. The
        /// icon is set only by the first prefab that yields a trophy.
        /// </summary>
        public static void Add(Dictionary<string, TargetInfo> catalog, GameObject prefab, int biomes)
        {
            if (!prefab) return;
            FishingCatalog.Add(prefab, biomes);
            var creature = prefab.GetComponent<Character>();
            if (!creature || string.IsNullOrEmpty(creature.m_name)) return;
            if (!catalog.TryGetValue(creature.m_name, out var info))
                catalog[creature.m_name] = info = new TargetInfo { Key = creature.m_name, Name = TargetCatalog.Localize(creature.m_name) };
            info.CreaturePrefabs ??= new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(prefab.name)) info.CreaturePrefabs.Add(prefab.name);
            // Biome bits only accumulate. For example, stored 1 with incoming 2 gives 3 before
            // BiomeSupplement adds its own bits.
            info.Biomes = BiomeSupplement.Combine(info.Biomes | biomes, BiomeSupplement.For(prefab.name, creature.m_name));
            info.PreviewPrefab = PreviewCandidates.Choose(info.PreviewPrefab, prefab, creature.m_name);
            if (!info.Icon) info.Icon = Trophy(prefab);
            TrophyBiomes.Record(prefab, info);
        }

        /// <summary>
        /// Returns the icon of the first drop whose item type is Trophy and whose GetIcon yields a
        /// sprite, or null if there is none. An exception from GetIcon is swallowed and the next
        /// drop is tried.
        /// </summary>
        private static Sprite Trophy(GameObject prefab)
        {
            var drop = prefab.GetComponent<CharacterDrop>();
            if (!drop || drop.m_drops == null) return null;
            foreach (var candidate in drop.m_drops)
            {
                var item = candidate?.m_prefab ? candidate.m_prefab.GetComponent<ItemDrop>()?.m_itemData : null;
                if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                try
                {
                    var icon = item.GetIcon();
                    if (icon) return icon;
                }
                catch { }
            }
            return null;
        }

        public static void Enrich(Dictionary<string, TargetInfo> catalog)
        {
            var zones = ZoneSystem.instance;
            if (!zones || zones.m_locations == null) return;
            // seen holds the biome bits each prefab has been scanned with. themeBiomes holds, per
            // generator theme mask, the union of biomes of the locations using it.
            var seen = new Dictionary<GameObject, int>();
            var themeBiomes = new Dictionary<int, int>();
            foreach (var location in zones.m_locations)
            {
                if (location == null || !location.m_enable || location.m_biome == Heightmap.Biome.None) continue;
                var prefab = location.m_prefab;
                // Assets that are not loaded are skipped, not loaded here.
                if (!prefab.IsLoaded) continue;
                var root = prefab.Asset;
                if (!root) continue;
                int biome = (int)location.m_biome;
                Scan(catalog, root, biome, seen);
                foreach (var generator in root.GetComponentsInChildren<DungeonGenerator>(true))
                    if (generator)
                    {
                        int themes = (int)generator.m_themes;
                        themeBiomes.TryGetValue(themes, out int known);
                        // For example, theme mask 4 used by locations in biomes 1 and 8 ends up
                        // mapped to 9.
                        themeBiomes[themes] = known | biome;
                    }
            }
            if (!DungeonDB.instance || themeBiomes.Count == 0) return;
            var rooms = DungeonDB.GetRooms();
            if (rooms == null) return;
            foreach (var room in rooms)
            {
                if (room == null || !room.m_enabled) continue;
                var prefab = room.m_prefab;
                if (!prefab.IsLoaded) continue;
                int biomes = 0;
                foreach (var pair in themeBiomes)
                    if ((pair.Key & (int)room.m_theme) != 0) biomes |= pair.Value;
                if (biomes != 0) Scan(catalog, prefab.Asset, biomes, seen);
            }
        }

        /// <summary>
        /// Only bits not yet recorded for this prefab are scanned and passed down. For example,
        /// known 1 with incoming 3 gives added 2, and incoming 1 returns immediately.
        /// </summary>
        private static void Scan(Dictionary<string, TargetInfo> catalog, GameObject prefab, int biomes, Dictionary<GameObject, int> seen)
        {
            if (!prefab) return;
            seen.TryGetValue(prefab, out int known);
            int added = biomes & ~known;
            if (added == 0) return;
            seen[prefab] = known | added;
            // Searches include inactive children, because the true argument is passed to
            // GetComponentsInChildren.
            foreach (var creature in prefab.GetComponentsInChildren<Character>(true))
                if (creature) Add(catalog, creature.gameObject, added);
            foreach (var fish in prefab.GetComponentsInChildren<Fish>(true))
                if (fish) FishingCatalog.Add(fish.gameObject, added);
            foreach (var spawner in prefab.GetComponentsInChildren<CreatureSpawner>(true))
                if (spawner) Scan(catalog, spawner.m_creaturePrefab, added, seen);
            foreach (var area in prefab.GetComponentsInChildren<SpawnArea>(true))
            {
                if (!area || area.m_prefabs == null) continue;
                foreach (var data in area.m_prefabs)
                    if (data != null) Scan(catalog, data.m_prefab, added, seen);
            }
        }
    }
}
