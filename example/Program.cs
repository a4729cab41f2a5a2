// The start: loads the framework plug-in and the mod as the loader does, builds the stand-in game's menu, then
// reads commands from standard input, one a line, and steps the game.
using System;
using System.Globalization;
using BrisaVio;
using TrinketAndBindingFramework;
using UnityEngine;

public static class Example
{
    /// <summary>
    /// Set by the first Load, so a second call neither adds another pair of plug-ins nor rebuilds
    /// the menu.
    /// </summary>
    private static bool _loaded;

    public static void Main()
    {
        Load();
        string line;
        // ReadLine gives null only at the end of input, which ends Main; a blank line is not null
        // and reaches Execute, where the empty case ignores it.
        while ((line = Console.ReadLine()) != null)
        {
            Execute(line);
        }
    }

    // The loader's part: each plug-in on a GameObject of its own, its Awake run by AddComponent.
    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        // The framework's object is made first, so its Awake has run before BrisaVio's starts.
        new GameObject("TrinketAndBindingFramework").AddComponent<FrameworkPlugin>();
        new GameObject("BrisaVio").AddComponent<BrisaVioPlugin>();
        GameHost.BuildMenu();
        EngineLoop.Step();
    }

    public static void Execute(string line)
    {
        // A count of 2 keeps everything after the first space as one argument: "pick No Shops"
        // gives the command "pick" and the argument "No Shops".
        string[] words = line.Trim().Split(new[] { ' ' }, 2);
        string arg = words.Length > 1 ? words[1].Trim() : string.Empty;
        switch (words[0])
        {
            case "": break;
            case "list": List(); break;
            case "pick": Pick(arg, true); break;
            case "unpick": Pick(arg, false); break;
            case "start": GameHost.StartRun(); EngineLoop.Step(); break;
            // The invariant culture makes "1.5" mean one and a half seconds on any machine;
            // float.Parse throws on a missing or malformed number, and Execute lets that reach its
            // caller.
            case "wait": EngineLoop.Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "key": Input.Press(Key(arg)); EngineLoop.Step(); break;
            // "hold W 1" presses W, runs the engine for 1 s with it down, releases it and steps
            // once more; the key name and the seconds are split on a single space.
            case "hold":
                string[] hold = arg.Split(' ');
                Input.Hold(Key(hold[0]), true);
                EngineLoop.Run(float.Parse(hold[1], CultureInfo.InvariantCulture));
                Input.Hold(Key(hold[0]), false);
                EngineLoop.Step();
                break;
            case "level": Say(GameHost.EnterLevel(arg), "level"); EngineLoop.Step(); break;
            // Spawn gives back an object, and only a null result counts as a failure.
            case "spawn": Say(GameHost.Spawn(arg) != null, "prefab"); EngineLoop.Step(); break;
            case "use": Say(GameHost.Use(arg), "item"); EngineLoop.Step(); break;
            case "break": Say(GameHost.Break(arg), "prop"); EngineLoop.Step(); break;
            case "state": Console.WriteLine(GameHost.State()); break;
            // Prints the lines in GUI.Drawn one per line.
            case "screen": foreach (string drawn in GUI.Drawn) Console.WriteLine(drawn); break;
            case "end": GameHost.EndRun(); EngineLoop.Step(); break;
            default: Console.WriteLine("unknown command: " + words[0]); break;
        }
    }

    private static void List()
    {
        foreach (Trinket t in GameHost.Picker.trinkets)
        {
            TrinketRegistry.Entry entry = TrinketRegistry.FindEntryForTrinket(t);
            // Only bindings among the picker's trinkets are printed; one with no framework entry
            // is shown as vanilla.
            if (t.isBinding) Console.WriteLine("binding: " + t.title + " (" + (entry == null ? "vanilla" : entry.id) + ")");
        }
        foreach (string level in GameHost.LevelNames()) Console.WriteLine("level: " + level);
        foreach (string prefab in GameHost.PrefabNames()) Console.WriteLine("prefab: " + prefab);
    }

    // A binding is found by its framework id or by its title, as the player sees it in the picker.
    private static void Pick(string idOrTitle, bool select)
    {
        foreach (Trinket t in GameHost.Picker.trinkets)
        {
            TrinketRegistry.Entry entry = TrinketRegistry.FindEntryForTrinket(t);
            // The id must match exactly, while the title ignores case; the first trinket that
            // matches in either way is the only one picked or unpicked.
            if ((entry != null && entry.id == idOrTitle) || string.Equals(t.title, idOrTitle, StringComparison.OrdinalIgnoreCase))
            {
                if (select) GameHost.Picker.SelectTrinket(t);
                else GameHost.Picker.DeselectTrinket(t);
                EngineLoop.Step();
                return;
            }
        }
        Console.WriteLine("no such binding in the picker: " + idOrTitle);
    }

    private static KeyCode Key(string name)
    {
        // Case is ignored, so "w" and "W" both give KeyCode.W; a name that is not a KeyCode
        // throws.
        return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }

    private static void Say(bool done, string what)
    {
        // Success prints nothing, so commands that work stay silent.
        if (!done) Console.WriteLine("no such " + what + " here");
    }
}
