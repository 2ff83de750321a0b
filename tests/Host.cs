using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using LethalDeathCam;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays the engine's and the loader's part for the tests: the plug-in is created once, as the
// loader does, from a config file that sets a few options; each test gets a fresh round, the
// options as the file left them, and the plug-in's log.
public abstract class Host : IDisposable
{
    internal const string ConfigText = "[General]\nDuration = 5\nEndFade = 0.5\n\n[Light]\nLightBrightness = 2\n";
    private static readonly TextWriter console = Console.Out;
    private static readonly (ConfigEntryBase Entry, object Value)[] fileValues = LoadPlugin();

    protected readonly Round round;
    private readonly StringWriter log = new StringWriter();

    protected Host()
    {
        foreach ((ConfigEntryBase entry, object value) in fileValues)
        {
            entry.BoxedValue = value;
        }
        Console.SetOut(log);
        round = Round.Load();
        Run(0.1f);
    }

    protected string Log => log.ToString();

    protected Camera SpectateCamera => round.StartOfRound.spectateCamera;

    // How black the plug-in's fade makes the screen.
    protected static float Black => UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Image>()
        .FirstOrDefault(i => i.name == "Black")?.color.a ?? 0f;

    private static (ConfigEntryBase, object)[] LoadPlugin()
    {
        string config = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, ConfigText);
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
        return typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>()
            .Select(e => (e, e.BoxedValue)).ToArray();
    }

    protected static void Run(float seconds)
    {
        for (int frame = 0; frame < Mathf.RoundToInt(seconds * 60f); frame++)
        {
            EngineHost.RunFrame(1f / 60f);
        }
    }

    // A view still running, and look input fed to the game, would reach into the next test.
    public void Dispose()
    {
        round.HUDManager.FillEndGameStats();
        Round.LookAction.SetValue(Vector2.zero);
        UnityEngine.InputSystem.Mouse.current.delta.SetValue(Vector2.zero);
        Console.SetOut(console);
    }
}
