using System;
using System.Linq;
using Il2CppGame.Menu;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValneTra.ModCheck;

/// The question in the game's own popup, its table on rows under the message: its panel, its
/// fonts and its two answers, so the mod's notice reads as the game had written it rather than
/// plastered beside it.
internal sealed class ChoicePopup
{
    private const float Width = 470f;
    private const float Padding = 20f;  // the 10px border either side
    private const float FontSize = 12.5f;
    private const string TableFont = "Roboto-Medium SDF"; // the medium the popup's title and options use, not its regular
    private const string ObjectName = "POGModCheck Table";
    private const int Rows = 6;

    private static Il2CppTMPro.TMP_FontAsset _font;
    private NetworkMenuPopup _shownOn;
    private string _question;
    private RectTransform _window;
    private Vector2 _windowSize;
    private GameObject _table, _error;
    private bool _errorWasActive;

    public bool StillOurs
    {
        // The popup is the game's shared one. It is ours only while it shows our exact question. A
        // throw, such as from a destroyed object, counts as not ours.
        get { try { return _shownOn != null && _shownOn.IsShowing && _shownOn.m_messageText.text == _question; } catch { return false; } }
    }

    public bool Replaced
    {
        // Showing, but with another message: the game has put its own text in the same popup.
        get { try { return _shownOn != null && _shownOn.IsShowing && _shownOn.m_messageText.text != _question; } catch { return false; } }
    }

    /// Puts the question and its table up and gives back whether it could, so the caller can
    /// fall back on something else when it could not.
    public bool Show(string question, ModTable table, Action<NetworkMenuPopup.PopupButtonFlag> answer, Action<string> warn)
    {
        // Closing first puts any earlier table and window size back. Otherwise the size saved
        // below would be the one already enlarged.
        Close();
        NetworkMenuPopup popup = null;
        try { popup = NetworkMenu.Instance?.Popup; } catch { }
        if (popup == null) return false;
        popup.ShowPopup(question, "Join", NetworkMenuPopup.PopupButtonFlag.Cancel | NetworkMenuPopup.PopupButtonFlag.Continue,
            (Il2CppSystem.Action<NetworkMenuPopup.PopupButtonFlag>)answer, false, false, "");
        // Stored after ShowPopup, so that StillOurs and Replaced compare against this question.
        _shownOn = popup; _question = question;
        try { Fit(popup, table); }
        catch (Exception e)
        {
            // The game's popup looked different than the one this was built against, so the table
            // does not go in - and the popup's error line carries the first two rows instead.
            warn($"The table did not fit the game's popup ({e.GetType().Name}: {e.Message}); a short line instead.");
            // Undoes whatever part of Fit ran before it threw. Each piece is checked on its own.
            Restore();
            try { popup.m_errorText.text = string.Join("; ", table.Rows.Take(2).Select(r => $"{r.Name}: host {r.Host}, you {r.Player}")); } catch { }
        }
        // True even when the table failed, because the question and its two buttons are up either
        // way.
        return true;
    }

    private void Fit(NetworkMenuPopup popup, ModTable table)
    {
        var text = popup.m_errorText;
        _window = popup.m_window.GetComponent<RectTransform>();
        _windowSize = _window.sizeDelta;
        // The error line's height, or 32 when it has no LayoutElement. The window gives up this
        // much when the line is hidden.
        var errorH = text.GetComponent<LayoutElement>()?.preferredHeight ?? 32f;
        var go = new GameObject(ObjectName);
        go.transform.SetParent(text.transform.parent, false);
        // Placed just after the error line, so the layout puts the table where that line was.
        go.transform.SetSiblingIndex(text.transform.GetSiblingIndex() + 1);
        _table = go;
        var rich = go.AddComponent<TextMeshProUGUI>();
        rich.font = FontOr(text.font);
        rich.fontSize = FontSize; rich.fontStyle = FontStyles.Normal;
        rich.enableWordWrapping = false; rich.overflowMode = TextOverflowModes.Overflow;
        rich.richText = true; rich.alignment = TextAlignmentOptions.TopLeft;
        rich.color = Color.white; rich.raycastTarget = false;
        var content = table.RichText(Rows, Style);
        rich.text = content;
        // The table is as wide as the window is made, never narrower than its own sample, and
        // the window what its table needs and no taller.
        var w = Math.Max(_windowSize.x, Width);
        // Measured at the width less the border. For a 400-wide window this gives w = 470, and the
        // text is laid out in 450.
        var h = rich.GetPreferredValues(content, w - Padding, 0f).y + 6f;
        var le = go.AddComponent<LayoutElement>();
        le.preferredHeight = h; le.minHeight = h;
        _error = text.gameObject;
        // Remembers whether the error line was showing, so Restore puts it back as it was.
        _errorWasActive = _error.activeSelf;
        _error.SetActive(false);
        // A 400×200 window with a 32 error line and a 90 table becomes 470×258.
        _window.sizeDelta = new Vector2(w, _windowSize.y - errorH + h);
    }

    // The medium the game's own popup speaks, not its regular, so the table reads as one with it.
    private static Il2CppTMPro.TMP_FontAsset FontOr(Il2CppTMPro.TMP_FontAsset fallback)
    {
        // The font is cached for every popup. A lookup that finds nothing leaves it null, so it is
        // tried again next time.
        if (_font == null)
        {
            try { _font = Resources.FindObjectsOfTypeAll<Il2CppTMPro.TMP_FontAsset>().FirstOrDefault(f => f != null && f.name == TableFont); }
            catch { }
        }
        return _font ?? fallback;
    }

    // Takes the table out and puts the game's answer back, each step on its own when another cannot.
    private void Restore()
    {
        try { if (_table != null) UnityEngine.Object.Destroy(_table); } catch { }
        try { if (_error != null) _error.SetActive(_errorWasActive); } catch { }
        try { if (_window != null) _window.sizeDelta = _windowSize; } catch { }
        // Cleared, so a second Restore touches nothing.
        _table = null; _error = null; _window = null;
    }

    public void Close()
    {
        Restore();
        _shownOn = null; _question = null;
    }

    public void Hide()
    {
        // The popup is hidden only while it still asks our question. A popup the game has reused
        // for itself is left up.
        try { if (StillOurs) _shownOn.HidePopup(); } catch { }
        Close();
    }

    private static readonly ModTable.RichStyle Style = new();
}
