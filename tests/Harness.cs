using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the plug-in through the example's own loading path and commands, capturing what they print.
public static class Harness
{
    public static readonly string LoadLog = Capture(Example.Load);

    public static string Run(params string[] lines)
    {
        string ignored = LoadLog;
        return Capture(() => { foreach (string line in lines) Example.Execute(line); });
    }

    // Back to the menu with nothing picked, as between two sessions of play.
    public static void Fresh()
    {
        Run("end");
        AudioManager.Played.Clear();
        foreach (Trinket t in GameHost.Picker.selectedTrinkets.ToArray()) GameHost.Picker.DeselectTrinket(t);
        Run("wait 0.1");
    }

    private static string Capture(Action action)
    {
        TextWriter before = Console.Out;
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        try { action(); }
        finally { Console.SetOut(before); }
        return writer.ToString();
    }
}
