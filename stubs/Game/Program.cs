// The stand-in game's start program: loads the MelonLoader stand-in over a game folder, then runs
// frames, about 30 a second (the network update, coroutines, OnUpdate, OnGUI), printing the mod's
// screen and the game's popup when they change. It takes one console command a frame.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using Il2Cpp;
using Il2CppGame.Menu;
using Il2CppGame.Networking;
using Il2CppTMPro;
using MelonLoader;
using Unity.Netcode;
using UnityEngine;

namespace Game;

public static class Program
{
    private const string Usage = "host PORT | join ADDR:PORT | leave | press TEXT | key F10|Return|Escape | wait SECONDS | quit";

    private static readonly ConcurrentQueue<string> Commands = new();
    private static float _waitUntil;
    private static bool _quit;

    public static void Log(string text) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [Game] {text}");

    /// dotnet run --project stubs/Game -- --dir GAMEDIR [--no-popup] [host PORT | join ADDR:PORT]
    public static void Main(string[] args)
    {
        var dir = ".";
        var noPopup = false;
        var first = "";
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--dir") dir = args[++i];
            else if (args[i] == "--no-popup") noPopup = true; // A game whose menu has no popup
            else first += args[i] + " ";
        }
        dir = Path.GetFullPath(dir);
        MelonLoaderHost.Load(dir);
        NetworkContent.PlayerName = Path.GetFileName(dir);
        new TMP_FontAsset { name = "Roboto-Medium SDF" };
        if (!noPopup) NetworkMenu.Instance = new NetworkMenu();
        var nm = NetworkManager.Singleton = new NetworkManager();
        var handler = NetworkHandler.Singleton = new NetworkHandler(nm, new ServicesEOS());
        Commands.Enqueue(first);
        new Thread(() => { for (string l; (l = Console.ReadLine()) != null;) Commands.Enqueue(l); }) { IsBackground = true }.Start();

        string screen = "", popup = "";
        while (!_quit)
        {
            Input.Down = KeyCode.None;
            GUI.Pressed = null;
            if (Time.unscaledTime >= _waitUntil && Commands.TryDequeue(out var line))
            {
                try { Run(line.Trim(), nm, handler); }
                catch (Exception e) { Log($"{line}: {e.Message} ({Usage})"); }
            }
            nm.Update();
            handler.StepCoroutines();
            MelonLoaderHost.Update();
            // Only one event reaches OnGUI each frame here, a KeyDown when a key command ran and a
            // Repaint otherwise; Unity's IMGUI sends a Layout event before each event and still
            // repaints in a frame that had a key down.
            Event.current = new Event { type = Input.Down == KeyCode.None ? EventType.Repaint : EventType.KeyDown, keyCode = Input.Down };
            MelonLoaderHost.GUI();
            Print("screen", GUI.TakeScreen(), ref screen);
            Print("popup", NetworkMenu.Instance?.Popup.Describe() ?? "", ref popup);
            Thread.Sleep(33);
        }
        nm.Shutdown();
        nm.Update();
    }

    private static void Run(string line, NetworkManager nm, NetworkHandler handler)
    {
        var arg = line.Contains(' ') ? line[(line.IndexOf(' ') + 1)..].Trim() : "";
        switch (line.Split(' ')[0])
        {
            case "": break;
            case "host": handler.Host(int.Parse(arg)); break;
            case "join": handler.Join(arg[..arg.LastIndexOf(':')], int.Parse(arg[(arg.LastIndexOf(':') + 1)..])); break;
            case "leave": nm.Shutdown(); break;
            case "press":
                if (NetworkMenu.Instance?.Popup.Press(arg) != true) GUI.Pressed = arg;
                break;
            case "key":
                // Escape closes the game's popup without an answer, as its back key does.
                var key = Enum.Parse<KeyCode>(arg);
                if (key == KeyCode.Escape && NetworkMenu.Instance?.Popup.IsShowing == true) NetworkMenu.Instance.Popup.HidePopup();
                else Input.Down = key;
                break;
            case "wait": _waitUntil = Time.unscaledTime + float.Parse(arg, CultureInfo.InvariantCulture); break;
            case "quit": _quit = true; break;
            default: Log($"Unknown command: {line} ({Usage})"); break;
        }
    }

    private static void Print(string what, string now, ref string before)
    {
        if (now == before) return;
        before = now;
        Console.WriteLine(now.Length == 0 ? $"--- {what}: closed ---" : $"--- {what} ---\n{now}\n---");
    }
}
