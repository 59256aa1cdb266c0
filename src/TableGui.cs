using System;
using System.Linq;
using UnityEngine;

namespace ValneTra.ModCheck;

/// The difference, drawn up the way the host sees it: the host's list first, then the player's, and
/// one colour on each cell - red where the difference is that a mod is here at all, orange where a
/// build or a version differs, so the two are told apart without a word of reading.
internal sealed class TableGui
{
    public const float RowHeight = 22f;
    public const int MaxRows = 10;

    private GUIStyle _cell, _dim, _absent, _changed;

    /// How many lines the table needs, so a window can be sized to fit it.
    public static int LinesOf(ModTable t) => 1 + Math.Min(t.Rows.Count, MaxRows) + (t.Rows.Count > MaxRows ? 1 : 0);

    /// <summary>
    /// One header line, up to ten rows, and one line for the note when rows are left over. With 12
    /// rows that is 1 + 10 + 1 = 12 lines, or 264 pixels.
    /// </summary>
    public float Height(ModTable t) => LinesOf(t) * RowHeight;

    /// Draws the table and gives the height it used, so whatever holds it can go on below.
    public float Draw(ModTable t, float x, float y, float w)
    {
        // GUI.skin can only be read while drawing, so the styles are made on the first Draw and
        // not in the constructor.
        if (_cell == null)
        {
            _cell = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = false, clipping = TextClipping.Clip };
            _dim = new GUIStyle(_cell);
            _dim.normal.textColor = new Color(0.65f, 0.65f, 0.65f);
            _absent = new GUIStyle(_cell) { fontStyle = FontStyle.Bold };
            _absent.normal.textColor = new Color(1f, 0.42f, 0.38f);
            _changed = new GUIStyle(_cell);
            _changed.normal.textColor = new Color(1f, 0.78f, 0.4f);
        }
        // The name takes 48% of the width and each side's cell 25%. The host's column starts at
        // 50%, which leaves a 2% gap after the name.
        var nameW = w * 0.48f; var cellW = w * 0.25f;
        var hostX = x + w * 0.5f; var youX = x + w * 0.75f;
        GUI.Label(new Rect(x, y, nameW, RowHeight), "Mod", _dim);
        GUI.Label(new Rect(hostX, y, cellW, RowHeight), t.HostHeader, _dim);
        GUI.Label(new Rect(youX, y, cellW, RowHeight), t.PlayerHeader, _dim);
        y += RowHeight;
        var shown = t.Rows.Count > MaxRows ? MaxRows : t.Rows.Count;
        foreach (var r in t.Rows.Take(shown))
        {
            GUI.Label(new Rect(x, y, nameW, RowHeight), r.Name, _cell);
            GUI.Label(new Rect(hostX, y, cellW, RowHeight), r.Host, StyleOf(r.Host));
            GUI.Label(new Rect(youX, y, cellW, RowHeight), r.Player, StyleOf(r.Player));
            y += RowHeight;
        }
        if (t.Rows.Count > shown)
        {
            GUI.Label(new Rect(x, y, w, RowHeight), $"+{t.Rows.Count - shown} more (see the log)", _dim);
            y += RowHeight;
        }
        return y;
    }

    /// <summary>
    /// Any cell that is not the dash holds a version or a build, so it is orange.
    /// </summary>
    private GUIStyle StyleOf(string cell) => cell == ModTable.Absent ? _absent : _changed;
}
