// Plays the host's part: loads a round, creates the plug-in the way the mod loader does, and
// runs the game's frames while a Bracken kills you and drags your body away. The options come
// from BepInEx/config/LethalDeathCam.cfg in the working folder.
using System;
using System.Linq;
using LethalDeathCam;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private const float FrameTime = 1f / 60f;

    private static void Main()
    {
        Round round = Round.Load();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();

        Run(1f, "You stand inside the facility");
        Console.WriteLine("-- A Bracken kills you and drags your body away");
        round.Bracken.KillAndCarry(round.LocalPlayer);
        round.Bracken.destination = round.Bracken.transform.position + new Vector3(0f, 0f, -5f);
        Run(2.5f, null);
        Console.WriteLine("-- The Bracken lets go");
        round.Bracken.DropBody();
        Run(9f, null);
    }

    private static void Run(float seconds, string title)
    {
        if (title != null)
        {
            Console.WriteLine("-- " + title);
        }
        for (int frame = 0; frame < Mathf.RoundToInt(seconds / FrameTime); frame++)
        {
            EngineHost.RunFrame(FrameTime);
            if (Time.frameCount % 30 == 0)
            {
                Report();
            }
        }
    }

    // The active camera, where the spectator camera is and looks, and how black the screen is.
    private static void Report()
    {
        Camera spectate = StartOfRound.Instance.spectateCamera;
        Vector3 angles = spectate.transform.rotation.eulerAngles;
        Image black = UnityEngine.Object.FindObjectsOfType<Image>().FirstOrDefault(i => i.name == "Black");
        Console.WriteLine($"   t={Time.time:0.0}s screen: {StartOfRound.Instance.activeCamera.name}, spectator camera at "
            + $"{spectate.transform.position} heading {angles.y:0}° pitch {(angles.x > 180f ? angles.x - 360f : angles.x):0}°, black {(black != null ? black.color.a : 0f):0.00}");
    }
}
