// Stand-in for Valheim's game classes (assembly_valheim): characters, profile stats, items, recipes, pieces, stations,
// spawners, world locations, achievements and localization, as plain fields for tests to fill.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public enum PlayerStatType { Deaths, CraftsOrUpgrades, Builds, Jumps, EnemyKills, PlayerKills, ItemsPickedUp, TreeChops, Logins }
public enum RequirementOperator { AtLeast, AtMost, Exactly, NotExactly }
public enum KillModifiers { None, Sneaking, Ranged, Melee, Magic }

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class Character : MonoBehaviour
{
    public string m_name;
    public bool m_tamed;
    public float m_health = 100;
    static readonly List<Character> s_characters = new();
    void Awake() => s_characters.Add(this);
    void OnDestroy() => s_characters.Remove(this);
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public HashSet<string> m_knownRecipes = new(), m_knownMaterial = new();
    public PieceTable m_buildPieces;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
}

public class PlayerProfile
{
    public PlayerStats[] m_playerStats = { new PlayerStats() };
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new();
        public Dictionary<string, float>[] m_enemyStats = { new(), new(), new(), new(), new() };
        public Dictionary<string, float> m_foodEatenStats = new(), m_itemCraftStats = new(), m_itemPickupStats = new(), m_pickableStats = new(),
            m_piecesPlacedStats = new(), m_knownCommands = new(), m_knownWorldKeys = new(), m_knownWorlds = new();
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    void Awake() => instance = this;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1, m_variant;
        public Sprite GetIcon() => m_shared.m_icons[m_variant];
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Armor, Ammo, Tool, Trophy, Fish, Misc }
        public class SharedData
        {
            public string m_name, m_description;
            public ItemType m_itemType;
            public float m_food;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    /// <summary>
    /// The quality argument is ignored in this stub, so the call always returns m_craftingStation;
    /// in Valheim, quality above 1 can make this return a recipe's separate repair station.
    /// </summary>
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
}

public class Piece : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
    public bool m_enabled = true, m_repairPiece, m_removePiece;
    public UsageTagFlags m_usage;
    public Requirement[] m_resources = new Requirement[0];
    [Flags] public enum UsageTagFlags { None = 0, Crafting = 1, Storage = 2, Defense = 4, Comfort = 8, Lighting = 16, Structure = 32, Decoration = 64 }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }
public class CraftingStation : MonoBehaviour { public string m_name; }

public abstract class ItemConverter : MonoBehaviour
{
    public string m_name;
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop m_from, m_to; }
}
public class CookingStation : ItemConverter { }
public class Smelter : ItemConverter { }
public class Fermenter : ItemConverter { }

public class Fish : MonoBehaviour
{
    public string m_name;
    public GameObject m_pickupItem;
    public List<BaitSetting> m_baits = new();
    public class BaitSetting { public ItemDrop m_bait; public float m_chance = 1; }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new();
    public class Drop { public GameObject m_prefab; }
}

public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; }

public class SpawnArea : MonoBehaviour
{
    public List<SpawnData> m_prefabs = new();
    public class SpawnData { public GameObject m_prefab; }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; public bool m_enabled = true, m_devDisabled; public Heightmap.Biome m_biome; }
}

public class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new(); }

public struct SoftReference<T> where T : UnityEngine.Object
{
    public T Asset;
    public SoftReference(T asset) { Asset = asset; }
    public bool IsLoaded => Asset != null;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new();
    void Awake() => instance = this;
    public class ZoneLocation { public bool m_enable = true; public Heightmap.Biome m_biome; public SoftReference<GameObject> m_prefab; }
}

public class Room : MonoBehaviour
{
    [Flags] public enum Theme { None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, DvergerTown = 32 }
}

public class DungeonGenerator : MonoBehaviour { public Room.Theme m_themes; }

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public List<RoomData> m_rooms = new();
    void Awake() => instance = this;
    public static List<RoomData> GetRooms() => instance ? instance.m_rooms : null;
    public class RoomData { public bool m_enabled = true; public SoftReference<GameObject> m_prefab; public Room.Theme m_theme; }
}

public class Achievement : UnityEngine.Object
{
    public string m_id, m_name, m_description;
    public Sprite m_icon, m_iconLocked;
    public bool m_unlocked;
    public List<PlayerStatRequirement> m_statTrigger = new();
    public List<EnemyStatRequirement> m_enemyStatsTriggers = new();
    public List<DictStatRequirement> m_foodEatenTriggers = new(), m_itemCraftTriggers = new(), m_itemPickupTriggers = new(), m_pickableTriggers = new(),
        m_piecePlacedTriggers = new(), m_knownCommandsTriggers = new(), m_knownWorldKeysTriggers = new(), m_knownWorldTriggers = new();
    public List<Achievement> m_otherAchievementTriggers = new();
    public class PlayerStatRequirement { public PlayerStatType m_stat; public float m_amountAboveEquals; }
    public class EnemyStatRequirement { public string m_stat; public float m_amount; public RequirementOperator m_operator; public KillModifiers m_modifier; }
    public class DictStatRequirement { public string m_stat; public float m_amount; public RequirementOperator m_operator; }
}

public class AchievementList : UnityEngine.Object { public List<Achievement> m_achievements = new(); }

public class Achievements : MonoBehaviour
{
    public static Achievements m_instance;
    public List<AchievementList> m_achievementLists = new();
    void Awake() => m_instance = this;
}

public class Localization
{
    public static Localization instance = new Localization();
    public Dictionary<string, string> m_translations = new();
    public string m_language = "English";
    public string GetSelectedLanguage() => m_language;
    public string Localize(string text) => text == null ? null :
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Groups[1].Value);
}
