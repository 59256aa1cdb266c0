// Stand-ins for TextMeshPro (Il2CppTMPro), Unity's UI layout, Unity.Collections, and the IL2CPP
// interop types (Il2CppInterop, Il2CppSystem) through which a mod sees the game's objects.
using System.Linq;
using UnityEngine;

namespace Il2CppTMPro
{
    public class TMP_FontAsset : Object { }

    public enum FontStyles { Normal, Bold }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { TopLeft, Center }

    public class TextMeshProUGUI : Component
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 14f;
        public FontStyles fontStyle;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public TextAlignmentOptions alignment;
        public Color color;
        public bool raycastTarget = true;

        // A plain estimate: the widest line at half the font size a character, 1.2 font sizes a line.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = (text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }
}

namespace UnityEngine.UI
{
    public class LayoutElement : Component
    {
        public float preferredHeight, minHeight;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, Temp, Persistent }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> : Il2CppObjectBase, System.Collections.Generic.IEnumerable<T> where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int i] => _items[i];
        /// <summary>
        /// This stub wraps the given array itself, so later writes to that array show through;
        /// Il2CppInterop copies the items into a new IL2CPP array.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => ((System.Collections.Generic.IEnumerable<T>)_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public sealed class Action<T> : Il2CppObjectBase
    {
        private readonly System.Action<T> _f;
        public Action(System.Action<T> f) => _f = f;
        public void Invoke(T a) => _f(a);
        public static implicit operator Action<T>(System.Action<T> f) => f == null ? null : new(f);
    }

    public sealed class Action<T1, T2> : Il2CppObjectBase
    {
        private readonly System.Action<T1, T2> _f;
        public Action(System.Action<T1, T2> f) => _f = f;
        public void Invoke(T1 a, T2 b) => _f(a, b);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> f) => f == null ? null : new(f);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public sealed class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] => _items[i];
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();
    }
}
