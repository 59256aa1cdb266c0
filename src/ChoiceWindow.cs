using UnityEngine;

namespace ValneTra.ModCheck;

/// The question and its table in the mod's own window, for where the game's popup is not there
/// to hold it.
internal sealed class ChoiceWindow
{
    private readonly TableGui _table = new();
    private string _question;
    private ModTable _tableData;
    private GUIStyle _style;

    public void Show(string question, ModTable table) { _question = question; _tableData = table; }
    public void Close() { _question = null; _tableData = null; }

    /// Draws the question, reads the answer, and reports it: 1 for the first button, 2 for the
    /// second. The first button is the default, so Enter answers it too.
    public int Draw()
    {
        // 0 means no answer this frame. It is also returned when nothing is shown.
        if (_question == null) return 0;
        var e = Event.current;
        // Keys are read before any drawing, so Enter and Escape answer wherever the pointer is.
        // Close makes every later call return 0.
        if (e != null && e.type == EventType.KeyDown)
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) { Close(); return 1; }
            if (e.keyCode == KeyCode.Escape) { Close(); return 2; }
        }
        if (_style == null)
            _style = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 16 };
        var w = Mathf.Min(620f, Screen.width - 32f);
        var pad = 16f; var inner = w - pad * 2f;
        var meas = _style.CalcHeight(new GUIContent(_question), inner);
        var tableH = _tableData != null ? _table.Height(_tableData) + 8f : 0f;
        // 44 is the button row at the bottom. The buttons sit 40 above the lower edge.
        var h = meas + tableH + pad * 2f + 44f;
        var x = (Screen.width - w) / 2f; var y = (Screen.height - h) / 2f;
        GUI.Box(new Rect(x, y, w, h), "POG Mod Check"); // A second time over, so the game's own panel cannot show through it
        GUI.Box(new Rect(x, y, w, h), "");
        GUI.Label(new Rect(x + pad, y + 24f, inner, meas), _question, _style);
        // Under the 24 the box's title takes, the question, and an 8 gap.
        if (_tableData != null) _table.Draw(_tableData, x + pad, y + 24f + meas + 8f, inner);
        if (GUI.Button(new Rect(x + w - 292f, y + h - 40f, 132f, 28f), "Join anyway")) { Close(); return 1; }
        if (GUI.Button(new Rect(x + w - 148f, y + h - 40f, 132f, 28f), "Cancel")) { Close(); return 2; }
        return 0;
    }
}
