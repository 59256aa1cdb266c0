// Stand-in for the Unity engine (UnityEngine): the object model, input, time and the few value
// types the mod calls, kept plain. The stand-in game program drives the frame: it sets the key of
// the frame and the GUI event, and reads what OnGUI drew (see Gui.cs).
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine;

public class Object
{
    // Every live object, for Resources.FindObjectsOfTypeAll.
    internal static readonly List<Object> Live = new();

    public string name;

    public Object() => Live.Add(this);

    public static void Destroy(Object o)
    {
        Live.Remove(o);
        if (o is GameObject go) go.transform.SetParent(null, false);
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public class GameObject : Object
{
    private readonly List<Component> _components = new();
    private bool _active = true;

    // Every object here is a UI one, so its transform is a RectTransform from the start.
    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<RectTransform>();
    }

    public Transform transform { get; }
    public bool activeSelf => _active;
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        _components.Add(c);
        return c;
    }

    public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
}

public class Transform : Component
{
    private readonly List<Transform> _children = new();

    public Transform parent { get; private set; }
    public int childCount => _children.Count;
    public Transform GetChild(int i) => _children[i];

    public void SetParent(Transform p, bool worldPositionStays)
    {
        parent?._children.Remove(this);
        parent = p;
        p?._children.Add(this);
    }

    public int GetSiblingIndex() => parent?._children.IndexOf(this) ?? 0;

    public void SetSiblingIndex(int i)
    {
        if (parent == null) return;
        parent._children.Remove(this);
        parent._children.Insert(System.Math.Min(i, parent._children.Count), this);
    }
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta;
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1f, 1f, 1f);
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public static class Mathf
{
    public static float Min(float a, float b) => a < b ? a : b;
}

// One fixed virtual screen.
public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
}

public enum KeyCode { None, Return, Escape, KeypadEnter, F10 }

public static class Input
{
    // The key typed at the console, down for this one frame; set by the game program.
    public static KeyCode Down;
    public static bool GetKeyDown(KeyCode key) => key == Down;
}

public enum EventType { Repaint, KeyDown }

public sealed class Event
{
    public EventType type;
    public KeyCode keyCode;
    // The event of this GUI pass; set by the game program.
    public static Event current;
}
