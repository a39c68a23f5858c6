// Stand-in for the SeneaL UI mod: HUD views (SeneaLUI.Hud): creature names and the build menu.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SeneaLUI.Components;
using SeneaLUI.Inv;
using SeneaLUI.Theme;
using TMPro;
using UnityEngine;

namespace SeneaLUI.Hud
{
    public sealed class EnemyHudView : MonoBehaviour
    {
        public sealed class MobEntry { public Character Who; public TMP_Text Name; public RectTransform Root; }
        public readonly Dictionary<Character, MobEntry> _mobs = new Dictionary<Character, MobEntry>();
        public float Range = 40f; public int Limit = 16;

        void Update() => TickMobs(transform, Limit);

        // One name label per live, active character (not the local player) within Range of the local player, at most max.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TickMobs(Transform root, int max)
        {
            Player player = Player.m_localPlayer; var shown = new HashSet<Character>();
            foreach (Character who in Resources.FindObjectsOfTypeAll<Character>())
            {
                if (!who || !who.gameObject.activeInHierarchy || who == player || shown.Count >= max || player && Vector3.Distance(who.transform.position, player.transform.position) > Range) continue;
                shown.Add(who);
                if (!_mobs.TryGetValue(who, out MobEntry entry))
                {
                    RectTransform node = Ui.TL(root, "mob", 0f, 0f, 200f, 40f);
                    _mobs[who] = entry = new MobEntry { Who = who, Root = node, Name = Ui.Label(node, "name", TextStyles.CardName, .5f, 0f, 10f, 200f, TextAlignmentOptions.Center) };
                }
                entry.Name.text = Tips.Loc(who.m_name);
            }
            foreach (Character gone in _mobs.Keys.Where(who => !shown.Contains(who)).ToList())
            {
                if (_mobs[gone].Root) Destroy(_mobs[gone].Root.gameObject);
                _mobs.Remove(gone);
            }
        }
    }

    public sealed class BuildUi { public int Columns = 8, Rows = 4; public float Cell = 70f; }

    public sealed class BuildMenuView : MonoBehaviour
    {
        sealed class Cell2 { public Slot Slot; public Piece Piece; }
        readonly List<Cell2> _cells = new List<Cell2>();
        int _firstRow = -1, scroll; bool _tintDirty = true;
        BuildUi ui; Player player;

        // Stand-in only: shows the player's build menu; Scroll moves it to a row; SlotOf finds a shown piece's slot.
        public void Open(BuildUi ui, Player player) { this.ui = ui; this.player = player; _tintDirty = true; }
        public void Scroll(int row) { scroll = row; _tintDirty = true; }
        public Slot SlotOf(Piece piece) => _cells.FirstOrDefault(c => c.Piece == piece && c.Slot.Root.gameObject.activeSelf)?.Slot;

        void Update() { if (player) Virtualize(ui, player); }

        // Binds a slot to each piece of the player's build table in the shown rows; disabled pieces are dimmed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Virtualize(BuildUi ui, Player player)
        {
            List<Piece> pieces = player.m_buildPieces ? player.m_buildPieces.m_pieces.Select(p => p ? p.GetComponent<Piece>() : null).Where(p => p).ToList() : new List<Piece>();
            int rows = (pieces.Count + ui.Columns - 1) / ui.Columns;
            _firstRow = Math.Max(0, Math.Min(scroll, rows - ui.Rows));
            int start = _firstRow * ui.Columns, count = Math.Max(0, Math.Min(pieces.Count - start, ui.Columns * ui.Rows));
            for (int i = 0; i < Math.Max(count, _cells.Count); i++)
            {
                if (i == _cells.Count) _cells.Add(new Cell2 { Slot = new Slot(transform, "cell" + i, i % ui.Columns * ui.Cell, i / ui.Columns * ui.Cell, (int)ui.Cell - 6, (int)ui.Cell - 16, null, true) });
                Cell2 cell = _cells[i]; cell.Slot.Root.gameObject.SetActive(i < count);
                if (i >= count) { cell.Piece = null; continue; }
                if (cell.Piece != pieces[start + i]) { cell.Piece = pieces[start + i]; _tintDirty = true; }
            }
            if (!_tintDirty) return;
            for (int i = 0; i < count; i++) _cells[i].Slot.SetIcon(_cells[i].Piece.m_icon, !_cells[i].Piece.m_enabled);
            _tintDirty = false;
        }
    }
}
