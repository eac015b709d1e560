// The start: does the host's part. It boots the game stand-in at its main menu, loads the plugins
// through BepInEx's Chainloader, enters a world and plays it for a while.
using System;
using BepInEx.Bootstrap;
using ElderDragons;
using Jotunn.Managers;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        float seconds = 10f;
        bool betterRiding = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--betterriding") betterRiding = true;
            else if (args[i] == "--seconds" && i + 1 < args.Length) seconds = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
        }
        Boot(betterRiding);
        // The self test enters its own world and quits the game; the limit only stops a hang.
        if (ElderDragons.Dev.SelfTest.Active) seconds = 36000f;
        else EnterWorld();
        Engine.Run(seconds);
        return 0;
    }

    /// <summary>The main menu with the plugins loaded and the vanilla prefabs announced.</summary>
    public static void Boot(bool betterRiding)
    {
        Engine.Reset();
        new GameObject("_GameMain").AddComponent<FejdStartup>();
        var plugins = new[] { typeof(Jotunn.Main), typeof(ElementalDragons.ElementalDragonsPlugin), typeof(ElderDragonsPlugin) };
        if (betterRiding) plugins = new[] { plugins[0], plugins[1], BetterRidingPlugin(), plugins[2] };
        Chainloader.Load(plugins);
        PrefabManager.FireVanillaPrefabsAvailable();
    }

    // Better Riding's assembly is loaded only when asked for, as the game loads only the plugins it has.
    static Type BetterRidingPlugin() => typeof(BetterRiding.BetterRidingPlugin);

    /// <summary>Loads a world the menu's way and plays until the local player is there.</summary>
    public static void EnterWorld()
    {
        FejdStartup.instance.TransitionToMainScene();
        for (int i = 0; i < 600 && Player.m_localPlayer == null; i++) Engine.Frame();
    }
}
