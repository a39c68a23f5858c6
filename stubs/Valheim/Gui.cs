// Stand-in for Valheim's game classes (assembly_valheim): inventory and achievements panels, enemy HUD, minimap,
// saddle and UI click handler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public AchievementsGui m_achievementsPanel;
    void Awake()
    {
        instance = this;
        if (!m_achievementsPanel) { m_achievementsPanel = new GameObject("Achievements", typeof(RectTransform), typeof(AchievementsGui)).GetComponent<AchievementsGui>(); m_achievementsPanel.transform.SetParent(transform); }
    }
}

public class AchievementsGui : MonoBehaviour
{
    public GameObject m_achievementDetails;
    public Achievement m_selected;
    void Awake()
    {
        if (m_achievementDetails) return;
        m_achievementDetails = new GameObject("AchievementDetails", typeof(RectTransform));
        m_achievementDetails.transform.SetParent(transform);
        m_achievementDetails.SetActive(false);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenAchievementDetails(Achievement achievement, bool clicked) { m_selected = achievement; m_achievementDetails.SetActive(true); }
    public void OnCloseAchievementDetails() => CloseDetails();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseDetails() => m_achievementDetails.SetActive(false);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NavigateDetailsPanel()
    {
        var all = Achievements.m_instance ? Achievements.m_instance.m_achievementLists.SelectMany(list => list.m_achievements).ToList() : new List<Achievement>();
        if (all.Count > 0) m_selected = all[(all.IndexOf(m_selected) + 1) % all.Count];
    }
}

public class Sadle : MonoBehaviour { }

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    void Awake() => instance = this;
    void Update() => UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);
    /// <summary>
    /// The body is empty here, whereas Valheim's EnemyHud updates the enemy health displays in this
    /// method.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, Sadle sadle, float dt) { }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    void Awake() => instance = this;
}

public class UIInputHandler : MonoBehaviour { public Action<UIInputHandler> m_onLeftClick; }
