// Stand-in for Unity's IMGUI, as text: each GUI pass records what it drew, and the stand-in game
// prints that screen in reading order whenever it changes. A button press typed at the console
// makes the next GUI.Button with that text return true.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class GUI
{
    public static GUISkin skin { get; } = new();

    // Set by the game program for one GUI pass.
    public static string Pressed;

    private static readonly List<(Rect At, string Text)> Drawn = new();

    public static void Label(Rect at, string text, GUIStyle style) => Drawn.Add((at, text));

    public static void Box(Rect at, string text)
    {
        if (!string.IsNullOrEmpty(text)) Drawn.Add((at, "== " + text + " =="));
    }

    public static bool Button(Rect at, string text)
    {
        Drawn.Add((at, "[" + text + "]"));
        if (Pressed != text) return false;
        Pressed = null;
        return true;
    }

    /// What the last pass drew, a line for each row from the top, left to right within it; then
    /// the record is cleared for the next pass.
    public static string TakeScreen()
    {
        var rows = Drawn.GroupBy(d => (int)d.At.y).OrderBy(g => g.Key)
            .Select(g => string.Join("   ", g.OrderBy(d => d.At.x).Select(d => d.Text)));
        var screen = string.Join("\n", rows);
        Drawn.Clear();
        return screen;
    }
}

public sealed class GUISkin
{
    public GUIStyle label { get; } = new();
}

public sealed class GUIStyle
{
    public int fontSize = 14;
    public bool wordWrap;
    public TextClipping clipping;
    public FontStyle fontStyle;
    public GUIStyleState normal = new();

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize; wordWrap = other.wordWrap; clipping = other.clipping; fontStyle = other.fontStyle;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }

    // A plain estimate: a character half the font size wide, a line 1.3 font sizes high.
    public float CalcHeight(GUIContent content, float width)
    {
        var perLine = Math.Max(1, (int)(width / (fontSize * 0.5f)));
        var lines = (content.text ?? "").Split('\n')
            .Sum(l => wordWrap ? Math.Max(1, (l.Length + perLine - 1) / perLine) : 1);
        return lines * fontSize * 1.3f;
    }
}

public sealed class GUIStyleState
{
    public Color textColor;
}

public sealed class GUIContent
{
    public string text;
    public GUIContent(string text) => this.text = text;
}

public enum TextClipping { Overflow, Clip }

public enum FontStyle { Normal, Bold }
