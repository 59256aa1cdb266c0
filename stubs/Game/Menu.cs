// Stand-in for the game's network menu (Il2CppGame.Menu) and its shared popup: a window of text
// lines and up to three buttons, which the game program prints while it shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppGame.Menu;

public sealed class NetworkMenu
{
    public static NetworkMenu Instance;
    public NetworkMenuPopup Popup { get; } = new();
}

public sealed class NetworkMenuPopup
{
    [Flags]
    public enum PopupButtonFlag { None = 0, Ok = 1, Cancel = 2, Continue = 4 }

    public GameObject m_window;
    public TextMeshProUGUI m_messageText;
    public TextMeshProUGUI m_errorText;

    private readonly List<(PopupButtonFlag Flag, string Text)> _buttons = new();
    private Il2CppSystem.Action<PopupButtonFlag> _callback;

    public NetworkMenuPopup()
    {
        m_window = new GameObject("NetworkMenuPopup");
        ((RectTransform)m_window.transform).sizeDelta = new Vector2(400f, 200f);
        m_messageText = Line("Message", 60f);
        m_errorText = Line("Error", 32f);
        m_window.SetActive(false);
    }

    private TextMeshProUGUI Line(string name, float height)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_window.transform, false);
        go.AddComponent<LayoutElement>().preferredHeight = height;
        return go.AddComponent<TextMeshProUGUI>();
    }

    public bool IsShowing => m_window.activeSelf;

    // The last three are the game's own options, which the stand-in leaves alone.
    public void ShowPopup(string message, string confirmText, PopupButtonFlag buttons, Il2CppSystem.Action<PopupButtonFlag> callback,
        bool showClose, bool showSpinner, string detail)
    {
        m_messageText.text = message;
        m_errorText.text = "";
        m_errorText.gameObject.SetActive(true);
        _buttons.Clear();
        foreach (var f in new[] { PopupButtonFlag.Ok, PopupButtonFlag.Continue, PopupButtonFlag.Cancel })
            if (buttons.HasFlag(f)) _buttons.Add((f, f == PopupButtonFlag.Cancel ? "Cancel" : confirmText));
        _callback = callback;
        m_window.SetActive(true);
    }

    public void HidePopup() => m_window.SetActive(false);

    /// A button pressed at the console: the popup hides and calls back with that button's flag.
    public bool Press(string text)
    {
        var b = _buttons.FirstOrDefault(x => x.Text == text);
        if (!IsShowing || b.Text == null) return false;
        HidePopup();
        _callback?.Invoke(b.Flag);
        return true;
    }

    /// What shows: the window's active lines in their order, rich-text columns as " | ", then the
    /// buttons; "" when hidden.
    public string Describe()
    {
        if (!IsShowing) return "";
        var t = m_window.transform;
        var lines = Enumerable.Range(0, t.childCount).Select(t.GetChild)
            .Where(c => c.gameObject.activeSelf && c.GetComponent<TextMeshProUGUI>()?.text.Length > 0)
            .Select(c => Regex.Replace(Regex.Replace(c.GetComponent<TextMeshProUGUI>().text, "<pos=[^>]*>", " | "), "<[^\u200B>][^>]*>", ""));
        return string.Join("\n", lines.Append(string.Join("   ", _buttons.Select(b => "[" + b.Text + "]"))));
    }
}
