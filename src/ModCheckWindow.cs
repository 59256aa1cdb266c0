using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValneTra.ModCheck;

/// The difference, put up as IMGUI where we do not have the game's panel (the main menu, say, before
/// the window exists). A stack of notes, so a second one does not take the first away. Nothing here
/// opens a prompt that needs an answer.
internal sealed class ModCheckWindow
{
    /// <summary>
    /// Lines is never null, because both Show overloads hand one in. Draw walks it without a check.
    /// </summary>
    private sealed class Report { public string Title; public List<string> Lines; public ModTable Table; }

    private readonly List<Report> _reports = new();
    private GUIStyle _text, _head;
    private readonly TableGui _table = new();

    private const int MaxReports = 4;

    /// Put a note up, one with the same title replaced and moved to the end, and an old one off the top.
    /// <see cref="string.Join"/> newlines are the caller's work; this is a stack of strings.
    public void Show(string title, List<string> lines) => Add(new Report { Title = title, Lines = lines ?? new List<string>() });

    /// A difference as a table, where there is room to draw it; <see cref="Show(string, List{string})"/>
    /// is the same note in words, for where there is not.
    public void Show(string title, ModTable table) => Add(new Report { Title = title, Lines = new List<string>(), Table = table });

    private void Add(Report r)
    {
        _reports.RemoveAll(x => x.Title == r.Title); _reports.Add(r);
        while (_reports.Count > MaxReports) _reports.RemoveAt(0);
    }

    public void Close() => _reports.Clear();

    public void Draw()
    {
        // With no notes nothing is drawn, and the styles are not made yet.
        if (_reports.Count == 0) return;
        if (_text == null)
        {
            _text = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 15 };
            _head = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
            _head.normal.textColor = new Color(1f, 0.82f, 0.35f);
        }
        // The window is at most 560 wide, or the screen less 16 on each side. It is pinned 16 from
        // the top right corner.
        var w = Mathf.Min(560f, Screen.width - 32f); var x = Screen.width - w - 16f; var y0 = 16f;
        var pad = 12f; var inner = w - pad * 2f;

        // Only as tall as what it has to say, so it does not sit over the middle of the menu.
        var h = 8f;
        // This pass must add exactly what the drawing loop below adds: 30 per title, each line's
        // height plus 2, the table, and 6. Otherwise the box and its contents part ways.
        foreach (var r in _reports)
        {
            h += 30f; // title
            foreach (var line in r.Lines) h += _text.CalcHeight(new GUIContent(line), inner) + 2f;
            if (r.Table != null) h += _table.Height(r.Table);
            h += 6f;
        }
        // Room for the button row, which is drawn 4 below the last note and is 28 tall.
        h += 40f; // button
        GUI.Box(new Rect(x, y0, w, h), "");
        GUI.Box(new Rect(x, y0, w, h), ""); // Twice over the game's own panels, so it reads as a notice
        var y = y0 + 6f;
        foreach (var r in _reports)
        {
            GUI.Label(new Rect(x + pad, y, inner, 26f), r.Title, _head); y += 30f;
            foreach (var line in r.Lines)
            {
                var lh = _text.CalcHeight(new GUIContent(line), inner);
                GUI.Label(new Rect(x + pad, y, inner, lh), line, _text);
                y += lh + 2f;
            }
            if (r.Table != null) y = _table.Draw(r.Table, x + pad, y, inner);
            y += 6f;
        }
        // Closing clears every note, not only the last one.
        if (GUI.Button(new Rect(x + w - 132f, y + 4f, 120f, 28f), "Close (F10)")) Close();
        GUI.Label(new Rect(x + pad, y + 8f, w - 160f, 24f), "The game goes on; the log has the details.", _text);
    }
}
