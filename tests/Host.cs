// Test helpers: starts the plug-in as the host does (the stand-in chainloader calls Plugin.Awake) in a
// temporary BepInEx folder, and builds the game scene a test needs on the Valheim stand-in.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SoltaTor.Tests;

public sealed class Host : IDisposable
{
    public static readonly Type[] All = { typeof(SeneaLUI.UiPlugin), typeof(SeneaL.API.ApiPlugin), typeof(Jotunn.Main), typeof(Plugin) };
    public readonly string Root;
    public Player Player;
    public PlayerProfile.PlayerStats Stats => Game.instance.GetPlayerProfile().m_playerStats[0];

    /// <summary>Starts the given plug-ins (all four by default) over a new scene; `before` runs first (config files, ZNet).</summary>
    public Host(Type[] plugins = null, string root = null, Action<string> before = null)
    {
        Frames.Reset();
        BepInEx.Logging.Logger.Lines.Clear();
        Localization.instance = new Localization();
        Root = root ?? Directory.CreateTempSubdirectory("soltator").FullName;
        Paths.BepInExRootPath = Root;
        Directory.CreateDirectory(Paths.ConfigPath);
        before?.Invoke(Paths.ConfigPath);
        Chainloader.Load(plugins ?? All);
    }

    public Plugin Plugin => (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;
    public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines);

    /// <summary>A local player with a profile, an ObjectDB and an Achievements list.</summary>
    public Host Scene()
    {
        new GameObject("game").AddComponent<Game>();
        new GameObject("objectdb").AddComponent<ObjectDB>();
        new GameObject("achievements").AddComponent<Achievements>();
        Player = Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
        Player.m_name = "Player";
        return this;
    }

    public ItemDrop Item(string token, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material, float food = 0)
    {
        var prefab = new GameObject(token.TrimStart('$'));
        prefab.SetActive(false);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_description = token + "_desc";
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_food = food;
        ObjectDB.instance.m_items.Add(prefab);
        return drop;
    }

    public Recipe Recipe(ItemDrop item, CraftingStation station = null)
    {
        var recipe = new Recipe { m_item = item, m_craftingStation = station };
        ObjectDB.instance.m_recipes.Add(recipe);
        Player.m_knownRecipes.Add(item.m_itemData.m_shared.m_name);
        return recipe;
    }

    public void Step(int frames = 1, float seconds = 0.1f) { for (int i = 0; i < frames; i++) Frames.Step(seconds); }

    public void Dispose()
    {
        Chainloader.Unload();
        Frames.Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
